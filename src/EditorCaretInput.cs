/*
 * Reads the caret keys once per frame into a CaretKeys value. Each of the left arrow, right arrow
 * and Delete keys has its own repeater, so a held key yields repeated steps timed apart from the
 * others.
 */
using UnityEngine;

namespace MegabonkLevels
{
    public sealed class EditorCaretInput
    {
        public CaretKeys Read()
        {
            // Unscaled delta time keeps key repeat running while the game's time scale is paused
            // or slowed.
            float dt = Time.unscaledDeltaTime;
            // With Alt held, the arrow steps go to the chord slots instead of the caret moves.
            bool chord = EditorInput.GetKey(KeyCode.LeftAlt) || EditorInput.GetKey(KeyCode.RightAlt);
            // Both arrow repeaters step every frame even while Alt is held, so their timing
            // carries on when Alt is pressed or released mid-hold.
            int left = Repeat(_left, KeyCode.LeftArrow, dt);
            int right = Repeat(_right, KeyCode.RightArrow, dt);
            return new CaretKeys(
                chord ? 0 : left,
                chord ? 0 : right,
                Repeat(_delete, KeyCode.Delete, dt),
                EditorInput.GetKeyDown(KeyCode.Home),
                EditorInput.GetKeyDown(KeyCode.End),
                chord ? left : 0,
                chord ? right : 0);
        }

        private static int Repeat(KeyRepeater repeater, KeyCode key, float dt) =>
            repeater.Step(EditorInput.GetKeyDown(key), EditorInput.GetKey(key), dt);

        private readonly KeyRepeater _left = new KeyRepeater(0.4f, 0.04f);
        private readonly KeyRepeater _right = new KeyRepeater(0.4f, 0.04f);
        private readonly KeyRepeater _delete = new KeyRepeater(0.4f, 0.04f);
    }
}
