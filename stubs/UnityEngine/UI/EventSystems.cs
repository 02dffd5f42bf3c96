// Stand-in for UnityEngine.EventSystems' EventSystem: the current event system and its selected
// object. No input module runs; clicks reach widgets through the plugin's own screen-rect tests.
namespace UnityEngine.EventSystems;

public class EventSystem : MonoBehaviour
{
    private static readonly List<EventSystem> s_systems = new List<EventSystem>();

    internal GameObject m_selected;

    public EventSystem() : base() { }

    public EventSystem(IntPtr ptr) : base(ptr) { }

    // The first enabled event system, as in Unity.
    public static EventSystem current
    {
        get
        {
            s_systems.RemoveAll(s => s == null);
            return s_systems.Count > 0 ? s_systems[0] : null;
        }
    }

    public void SetSelectedGameObject(GameObject selected) => ((EventSystem)Self).m_selected = selected;

    private void OnEnable()
    {
        var me = (EventSystem)Self;
        if (!s_systems.Contains(me)) s_systems.Add(me);
    }

    private void OnDisable() => s_systems.Remove((EventSystem)Self);
}
