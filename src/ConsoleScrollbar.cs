/*
 * Shows the console's scrollbar thumb only for two seconds after the last wheel event and only
 * when there are more lines than the viewport holds. Thumb computes the thumb's size and position
 * from the scroll offset.
 */
namespace MegabonkLevels;

public readonly record struct ScrollbarThumb(float Top, float Height);

public sealed class ConsoleScrollbar
{
    public const double HideAfterSeconds = 2.0;

    double? _lastWheel;

    public void OnWheel(double now)
    {
        _lastWheel = now;
    }

    public void Hide()
    {
        _lastWheel = null;
    }

    public bool Visible(double now, int count, int viewport)
    {
        return count > viewport && _lastWheel is { } last && now - last < HideAfterSeconds;
    }

    public static ScrollbarThumb Thumb(int offset, int count, int viewport, float track, float minHeight)
    {
        if (count <= viewport)
        {
            return new ScrollbarThumb(0f, track);
        }
        // Height follows the visible fraction but is at least minHeight, or the whole track if
        // that is shorter. Offset 0 (newest) puts the thumb at the bottom and the full scroll puts
        // it at the top. Example: track 396, viewport 17 and count 100 give a height of about
        // 67.3.
        float height = System.Math.Clamp(track * viewport / count, System.Math.Min(minHeight, track), track);
        int scrollable = count - viewport;
        float top = (1f - System.Math.Clamp(offset, 0, scrollable) / (float)scrollable) * (track - height);
        return new ScrollbarThumb(top, height);
    }
}
