// Stand-in for UnityEngine's Animator: a behaviour the plugin switches on and off; no animation
// is played.
namespace UnityEngine;

public class Animator : Behaviour
{
    public Animator() : base() { }

    public Animator(IntPtr ptr) : base(ptr) { }
}
