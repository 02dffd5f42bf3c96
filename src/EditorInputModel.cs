/*
 * The placeholder shows only while the text is null or empty.
 */
namespace MegabonkLevels
{
    public static class EditorInputModel
    {
        public static bool PlaceholderVisible(string text)
        {
            return string.IsNullOrEmpty(text);
        }
    }
}
