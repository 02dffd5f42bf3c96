/*
 * Maps digit hotkeys and palette labels onto one fixed tool order, decides which tools a map
 * allows, and builds the status text for each tool's hover or selection state. The Tools array
 * drives FromHotkey, ToolLabel, ToolbarText and All, so a tool's position there is both its hotkey
 * and its shown number. IsAvailable depends on IsObjectTool, and the three detail methods only
 * format the state that callers pass in.
 */
namespace MegabonkLevels
{
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// Pure logic for the editor's tool palette: the fixed cycling order, digit
    /// hotkeys, per-tool descriptions, and the contextual detail lines. No Unity
    /// types, no game calls, so the tool list and labels are unit-testable.
    /// </summary>
    public static class EditorTools
    {
        public const EditorTool Default = EditorTool.Select;

        /// <summary>
        /// Position here is the 1-based hotkey and the printed slot number: Raise is digit 1 and
        /// Select is digit 6. Reordering the array renumbers both together.
        /// </summary>
        private static readonly EditorTool[] Tools =
        {
            EditorTool.Raise,
            EditorTool.Lower,
            EditorTool.Slope,
            EditorTool.Remove,
            EditorTool.Place,
            EditorTool.Select,
        };

        private const string CurrentToolColor = "#ffd84d";

        public static EditorTool? FromHotkey(int digit)
        {
            // Zero, negative digits and any digit above the array length give null instead of
            // throwing.
            if (digit < 1 || digit > Tools.Length)
            {
                return null;
            }

            return Tools[digit - 1];
        }

        public static bool IsObjectTool(EditorTool tool)
        {
            return tool == EditorTool.Place || tool == EditorTool.Select;
        }

        /// <summary>
        /// Whether a tool can be used on the loaded map. Tile tools need a tile
        /// grid, which only heightmap maps have.
        /// </summary>
        public static bool IsAvailable(EditorTool tool, bool tileTools)
        {
            // With a tile grid every tool passes. Without one, only Place and Select do.
            return tileTools || IsObjectTool(tool);
        }

        public static string UnavailableMessage(EditorTool tool)
        {
            return $"{tool} is unavailable: this is a terrain map with no tile grid, only objects can be edited";
        }

        public static IReadOnlyList<EditorTool> All => Tools;

        /// <summary>
        /// The label shown inside a palette slot: the 1-indexed digit, a space,
        /// then the tool name. The slot name (WidgetName) stays unprefixed.
        /// </summary>
        public static string ToolLabel(EditorTool tool, EditorTool current)
        {
            // The digit comes from the array position, so a tool missing from Tools would show 0
            // (IndexOf gives -1, plus 1).
            string label = $"{System.Array.IndexOf(Tools, tool) + 1} {tool}";
            // Only the current tool gets brackets and the color tag, for example "[6 Select]"
            // inside the color tag while the others stay plain.
            return tool == current ? $"<color={CurrentToolColor}>[{label}]</color>" : label;
        }

        public static string WidgetName(EditorTool tool)
        {
            return $"Tool:{tool}";
        }

        public static string ToolbarText(EditorTool current)
        {
            // Slots appear in Tools order, separated by three spaces: "1 Raise   2 Lower   3 Slope
            // ...".
            return string.Join("   ", Tools.Select(tool => ToolLabel(tool, current)));
        }

        public static string Description(EditorTool tool)
        {
            switch (tool)
            {
                case EditorTool.Raise:
                    return "Click a tile to raise it one level";
                case EditorTool.Lower:
                    return "Click a tile to lower it one level";
                case EditorTool.Slope:
                    return "Click a tile to cycle its slope: north, east, south, west, flat";
                case EditorTool.Remove:
                    return "Click a tile to remove it";
                case EditorTool.Place:
                    return "Pick an item in the palette, then click the map to place it";
                case EditorTool.Select:
                    return "Click an object to select it; drag to move, R rotate, Del remove";
                default:
                    // An enum value with no case here gets an empty description.
                    return "";
            }
        }

        public static string TileDetail((int col, int row, TileState tile)? target)
        {
            if (target == null)
            {
                return "target none";
            }

            // Column 3, row 7 at height 2 with slope North gives "target (3,7) level 2 slope
            // North".
            return $"target ({target.Value.col},{target.Value.row}) level {target.Value.tile.Height} slope {target.Value.tile.Slope}";
        }

        public static string PlaceDetail((int cx, int cz)? cell, string? selectedItem)
        {
            // The cell is formatted once, so the four item/cell combinations below differ only in
            // wording.
            string? target = cell == null ? null : $"({cell.Value.cx},{cell.Value.cz})";
            if (selectedItem == null)
            {
                // No item chosen yet, so the hint asks for one and still shows the cell if there
                // is one, e.g. "place (4,5) - pick an item in the palette".
                return target == null ? "place - pick an item in the palette" : "place " + target + " - pick an item in the palette";
            }

            // Item and cell both present gives "place Crate at (4,5)".
            return target == null ? "place " + selectedItem + " - target none" : "place " + selectedItem + " at " + target;
        }

        public static string SelectDetail(string? selectedObject, string? hoveredObject, (int cx, int cz)? cell)
        {
            // A selection wins over hover: the hovered object is ignored, and a second line shows
            // the cell or "target none".
            if (selectedObject != null)
            {
                string target = cell == null ? "target none" : $"target ({cell.Value.cx},{cell.Value.cz})";
                return "selected " + selectedObject + " - drag to move, R rotate, Del remove" + "\n" + target;
            }

            return hoveredObject == null ? "click an object to select it" : "click to select " + hoveredObject;
        }
    }
}
