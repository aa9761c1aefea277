using System.Collections.Generic;
using System.Windows.Forms;

namespace EslServer
{
    /// <summary>
    /// Two-stack history: the current text lives in _Text, older states in undoStack, undone states
    /// in redoStack, so undo and redo each move one entry across.
    /// </summary>
    public class UndoBuffer
    {
        private string _Text;

        private readonly Stack<string> undoStack = new Stack<string>();
        private readonly Stack<string> redoStack = new Stack<string>();

        public UndoBuffer()
        {
        }

        public bool ProcessKeyEvent(ref Message msg, Keys keyData)
        {
            if (keyData == (Keys.Control | Keys.Z))
            {
                if (undoStack.Count > 0)
                {
                    redoStack.Push(_Text); // Store current state for redo
                    _Text = undoStack.Pop();
                    // Emptying the undo stack returns to the oldest state, so the text counts as
                    // unchanged; a redo moves away from it again.
                    Modified = undoStack.Count != 0; // Modified is false if the stack is empty
                    return true;
                }
            }
            else if (keyData == (Keys.Control | Keys.Y))
            {
                if (redoStack.Count > 0)
                {
                    undoStack.Push(_Text); // Store current state for undo
                    _Text = redoStack.Pop();
                    Modified = true;
                    return true;
                }
            }

            return false;
        }

        public string Text
        {
            get => _Text;
            set
            {
                // Every assignment records history, even when the value equals the current text.
                undoStack.Push(Text); // Store current state for undo
                redoStack.Clear(); // Clear redo stack as a new action has occurred
                Modified = true;
                _Text = value;
            }
        }

        public bool Modified { get; set; }

        /// <summary>
        /// _Text is kept; only history and the changed flag reset.
        /// </summary>
        public void EmptyUndoBuffer()
        {
            Modified = false;
            undoStack.Clear();
            redoStack.Clear();
        }
    }
}
