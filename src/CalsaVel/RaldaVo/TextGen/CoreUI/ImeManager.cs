using System;

namespace CalsaVel.RaldaVo.TextGen.CoreUI
{
    /// <summary>
    /// Keeps track of which editor takes text input and where its caret is in the input method's
    /// composition. One editor takes input at a time. Under X11 with Mono no composition ever
    /// arrives (composed characters come as plain key presses), so nothing here talks to an input
    /// method; the state is what one would be told.
    /// </summary>
    public sealed class ImeManager
    {
        private static readonly ImeManager instance = new ImeManager();

        private Editor inputEditor;
        private int compositionCursor;

        private ImeManager()
        {
        }

        public static ImeManager Instance
        {
            get { return instance; }
        }

        /// <summary>
        /// The editor taking text input, or null.
        /// </summary>
        public Editor InputEditor
        {
            get { return inputEditor; }
        }

        /// <summary>
        /// The caret's offset in the composition, as last given to Seek; 0 when input begins.
        /// </summary>
        public int CompositionCursor
        {
            get { return compositionCursor; }
        }

        /// <summary>
        /// The editor starts taking input; an editor that was taking it stops.
        /// </summary>
        public void BeginInput(Editor editor)
        {
            if (editor == null)
            {
                throw new ArgumentNullException("editor");
            }

            EndInput();
            inputEditor = editor;
        }

        /// <summary>
        /// Input stops; nothing happens when no editor is taking it.
        /// </summary>
        public void EndInput()
        {
            inputEditor = null;
            compositionCursor = 0;
        }

        /// <summary>
        /// Moves the caret to the offset in the composition. complete says the caret has left the
        /// composition, which ends it: the offset goes back to 0. Ignored when no editor is taking
        /// input.
        /// </summary>
        public void Seek(int offset, bool complete)
        {
            if (inputEditor == null)
            {
                return;
            }

            compositionCursor = complete ? 0 : Math.Max(0, offset);
        }
    }
}
