// Stand-in for BepInEx's BepInPlugin attribute: marks a plugin class with its id, name and version.
namespace BepInEx;

[AttributeUsage(AttributeTargets.Class)]
public class BepInPlugin : Attribute
{
    public BepInPlugin(string GUID, string Name, string Version)
    {
        this.GUID = GUID;
        this.Name = Name;
        this.Version = System.Version.TryParse(Version, out var parsed) ? parsed : null;
    }

    public string GUID { get; }
    public string Name { get; }
    public System.Version Version { get; }
}
