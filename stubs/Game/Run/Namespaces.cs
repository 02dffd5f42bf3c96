// Stand-in for namespaces of the game that the plugin imports but takes no type from; each holds
// an internal marker so the namespace exists in the stand-in assembly and the using lines resolve.
namespace Assets.Scripts._Data.Objects { internal static class NamespaceMarker { } }
namespace Assets.Scripts.MapGeneration.ProceduralTiles.HelperObjects { internal static class NamespaceMarker { } }
namespace Assets.Scripts.Inventory__Items__Pickups.Weapons { internal static class NamespaceMarker { } }
namespace Assets.Scripts.Objects.Pickups.Shadyguy { internal static class NamespaceMarker { } }
