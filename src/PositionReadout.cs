using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace MegabonkLevels;

/// <summary>
/// The pure half of the position readout: the formatting, the cell arithmetic, the below floor threshold and
/// the toggle rule. Kept free of Unity so the test project can cover it without starting the game.
/// </summary>
public static class PositionReadout
{
    const string BelowFloorFlag = "BELOW FLOOR";
    const string MeLabel = "me:";

    /// <summary>The narrowest the id column gets once there is any actor to list.</summary>
    const int MinIdWidth = 3;

    /// <summary>
    /// Whether the block is on screen: the readout is armed and the option is enabled.
    /// </summary>
    public static bool Visible(bool armed, bool enabled) => armed && enabled;

    /// <summary>The key toggles the block only while it is armed, and never while a console is open or a
    /// text field has the focus.</summary>
    public static bool ShouldToggle(bool armed, bool pressed, bool consoleOpen, bool textFocused, bool modConsoleFocused = false) =>
        armed && pressed && !consoleOpen && !textFocused && !modConsoleFocused;

    /// <summary>
    /// The cell under a world position on a width x depth grid of tiles <paramref name="spacing"/> apart,
    /// centred on the origin. <c>not InGrid</c> is not an error: a player who has walked off the edge is
    /// a fact worth recording alongside the coordinates.
    /// </summary>
    public static GridCell CellOf(float x, float z, int width, int depth, float spacing)
    {
        // Shifting by half the grid less half a tile puts cell 0 at the left edge. Width 4,
        // spacing 2: x = -3 gives -1.5 + 1.5 + 0.5 = 0.5, cell 0; x = 3 gives cell 3.
        var cellX = (int)Math.Floor(x / spacing + (width - 1) / 2f + 0.5f);
        // Floor, not a cast, so a position just past the low edge gives -1 rather than truncating
        // up to 0.
        var cellZ = (int)Math.Floor(z / spacing + (depth - 1) / 2f + 0.5f);
        return new GridCell(cellX, cellZ, cellX >= 0 && cellX < width && cellZ >= 0 && cellZ < depth);
    }

    /// <summary>The world position of a cell's centre: <see cref="CellOf"/> inverted, so the build direction
    /// and the teleport direction cannot disagree about where a cell sits.</summary>
    public static (float X, float Z) CellCentre(int cellX, int cellZ, int width, int depth, float spacing) =>
        ((cellX - (width - 1) / 2f) * spacing, (cellZ - (depth - 1) / 2f) * spacing);

    /// <summary>The build's read of a height: nearest multiple of <paramref name="tileHeight"/>, away from
    /// zero rather than .NET's banker's rounding so a mid step lands where a reader expects it to.</summary>
    public static int LevelOf(float y, float tileHeight) => (int)MathF.Round(y / tileHeight, MidpointRounding.AwayFromZero);

    /// <summary>
    /// The whole block as it is drawn. Byte identical from one call to the next while nothing has moved,
    /// so redrawing it does not flicker.
    ///
    /// The columns are padded to the widest value in them, so an actor with a short id or a small
    /// coordinate sits in the same columns as one with a long id or a large one.
    /// </summary>
    public static string Render(float playerX, float playerY, float playerZ, float floorY, IReadOnlyList<ReadoutActor> actors)
    {
        // The label column is never narrower than "me:", so the player line keeps its alignment
        // even with no actors.
        var labelWidth = Math.Max(MeLabel.Length, actors.Count == 0 ? 0 : actors.Max(a => a.Label.Length));
        // Zero when there are no actors, which IdColumn turns into no column at all on the player
        // line.
        var idWidth = actors.Count == 0 ? 0 : Math.Max(MinIdWidth, actors.Max(a => IdText(a.Id).Length));
        // Widths come from the rounded text, not the raw value, so -0.4 and 12.6 measure as "0"
        // and "13".
        var xWidth = ColumnWidth(playerX, actors, a => a.X);
        var yWidth = ColumnWidth(playerY, actors, a => a.Y);
        var zWidth = ColumnWidth(playerZ, actors, a => a.Z);

        var lines = new List<string>(actors.Count + 1) { RenderMe(playerX, playerY, playerZ, floorY, labelWidth, idWidth, xWidth, yWidth, zWidth) };
        foreach (var actor in actors)
        {
            lines.Add(RenderActor(actor, floorY, labelWidth, idWidth, xWidth, yWidth, zWidth));
        }

        // Plain "\n" rather than the platform newline keeps the output byte identical on every
        // system.
        return string.Join("\n", lines);
    }

    /// <summary>
    /// One line of the readout log file: the cell first because it is the grid address, then the height and
    /// the position as it stood.
    /// </summary>
    public static string FormatCellLog(string name, float x, float y, float z, GridCell cell, int level)
    {
        var zone = cell.InGrid ? string.Empty : " outside";
        // Positions are rounded to whole units here as on screen, so a log line matches what the
        // block showed.
        return $"{name} cell ({cell.X},{cell.Z}){zone} h{level} pos ({Whole(x)}, {Whole(y)}, {Whole(z)})";
    }

    static int ColumnWidth(float playerValue, IReadOnlyList<ReadoutActor> actors, Func<ReadoutActor, float> select)
    {
        var width = Whole(playerValue).Length;
        foreach (var actor in actors)
        {
            width = Math.Max(width, Whole(select(actor)).Length);
        }
        return width;
    }

    static string RenderMe(float x, float y, float z, float floorY, int labelWidth, int idWidth, int xWidth, int yWidth, int zWidth)
    {
        var line = MeLabel.PadRight(labelWidth) + " " + IdColumn(string.Empty, idWidth) + Pos(x, y, z, xWidth, yWidth, zWidth);
        // Negative infinity stands for no known floor: the floor figure and the below floor flag
        // are both left off.
        if (float.IsNegativeInfinity(floorY))
        {
            return line;
        }
        line += " floor " + Whole(floorY);
        return KillFloor.ShouldKill(y, floorY) ? line + " " + BelowFloorFlag : line;
    }

    static string RenderActor(ReadoutActor actor, float floorY, int labelWidth, int idWidth, int xWidth, int yWidth, int zWidth)
    {
        var line = actor.Label.PadRight(labelWidth) + " " + IdColumn(IdText(actor.Id), idWidth) + Pos(actor.X, actor.Y, actor.Z, xWidth, yWidth, zWidth);
        // The floor line is only shown on the player row; actors get just the flag.
        if (!float.IsNegativeInfinity(floorY) && KillFloor.ShouldKill(actor.Y, floorY))
        {
            line += " " + BelowFloorFlag;
        }
        // A null type name adds nothing, not even a separator.
        return actor.TypeName == null ? line : line + " " + actor.TypeName;
    }

    /// <summary>
    /// The whole column rather than a space folded into it, so a zero width hands back a string with no
    /// separator at all and the line carries no stray space where there is no id column.
    /// </summary>
    static string IdColumn(string id, int idWidth) => idWidth == 0 ? string.Empty : id.PadRight(idWidth) + " ";

    /// <summary>
    /// The position with each coordinate right aligned to its column width.
    /// </summary>
    static string Pos(float x, float y, float z, int xWidth, int yWidth, int zWidth) =>
        $"pos({Whole(x).PadLeft(xWidth)}, {Whole(y).PadLeft(yWidth)}, {Whole(z).PadLeft(zWidth)})";

    static string IdText(uint id) => id.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Away from zero so 2.5 shows as 3 and -2.5 as -3, matching LevelOf rather than banker's
    /// rounding.
    /// </summary>
    static string Whole(float value) => ((int)MathF.Round(value, MidpointRounding.AwayFromZero)).ToString(CultureInfo.InvariantCulture);
}
