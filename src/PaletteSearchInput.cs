namespace MegabonkLevels
{
    /// <summary>
    /// The palette's search input. Owns the query text and the caret inside it, and stays
    /// free of Unity and IMGUI.
    /// </summary>
    public sealed class PaletteSearchInput
    {
        public const int MaxLength = 128;

        public TextFieldModel Field => _field;
        public string Query => _field.Text;
        public int Caret => _field.Caret;
        public bool Focused { get; private set; }
        public bool CapturesKeyboard { get; private set; }

        private readonly TextFieldModel _field = new(MaxLength);

        /// <summary>Input comes from the Unity shell: a left click, whether the pointer is over the
        /// search box, the Escape press on its frame, the typed text, and whether a Ctrl chord is
        /// on its way.</summary>
        public void Step(bool clicked, bool overSearch, bool escape, string text,
            bool controlHeld = false, CaretKeys keys = default)
        {
            // Capture starts from the focus held before this frame's click. A click that moves
            // focus off the box still captures this frame.
            CapturesKeyboard = Focused;
            if (clicked)
            {
                bool wasFocused = Focused;
                Focused = overSearch;
                // A click that found the text already editing also finds the caret already where
                // it goes; moving it there would hand back the drag selection a double-click just
                // made, so only the click that started the edit places it.
                if (Focused && !wasFocused) _field.Navigate(default(CaretKeys) with { End = true });
            }

            // Capture persists until the frame claims it, so an Escape ordered before the search
            // box still sees the editing state this frame began with.
            CapturesKeyboard |= Focused;
            if (escape) Focused = false;
            // While a Ctrl chord is held, the frame's text is not typed into the query. An Escape
            // above still drops focus.
            if (!Focused || controlHeld) return;

            // When Type reports true, editing ends and this frame's caret keys are not applied.
            if (_field.Type(text)) Focused = false;
            else _field.Navigate(keys);
        }

        public void Reset()
        {
            // Unlike Blur, this drops keyboard capture at once.
            _field.Clear();
            Focused = false;
            CapturesKeyboard = false;
        }

        /// <summary>Drops focus now; keyboard capture holds until the next step.</summary>
        public void Blur()
        {
            Focused = false;
            // Step recomputes capture from Focused at its start, so this true lasts only until
            // then.
            CapturesKeyboard = true;
        }
    }
}
