// Stands in for Actipro SyntaxEditor for WPF (ActiproSoftware.Windows.Controls.SyntaxEditor), which no registry serves:
// a code view on WPF's TextBox with only the members that the pod calls. Offsets are character indexes into
// the text with CR LF line ends, the form the editor keeps its text in.
using System;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ActiproSoftware.Text;

namespace ActiproSoftware.Windows.Controls.SyntaxEditor
{
    public enum SelectionModes
    {
        ContinuousStream,
    }

    public interface ITextView
    {
        TextPosition OffsetToPosition(int offset);
        int PositionToOffset(TextPosition position);
    }

    public class SyntaxEditor : TextBox
    {
        public SyntaxEditor()
        {
            Document = new EditorDocument(this);
            Caret = new EditorCaret(this);
            ActiveView = new EditorView(this);
            AcceptsReturn = true;
            AcceptsTab = true;
            TextWrapping = TextWrapping.NoWrap;
            FontFamily = new FontFamily("Consolas, Courier New");
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        }

        public EditorDocument Document { get; private set; }
        public EditorCaret Caret { get; private set; }
        public EditorView ActiveView { get; private set; }

        protected override void OnTextChanged(TextChangedEventArgs e)
        {
            // keep every line end as CR LF, and the caret where it was
            string text = Regex.Replace(Text, "\r\n|\r|\n", "\r\n");
            if (text != Text)
            {
                int caret = Regex.Replace(Text.Substring(0, CaretIndex), "\r\n|\r|\n", "\r\n").Length;
                Text = text;
                CaretIndex = caret;
                return;
            }
            base.OnTextChanged(e);
        }
    }

    public class EditorDocument
    {
        private SyntaxEditor mEditor;
        private string mParsedText;
        private object mParseData;

        public EditorDocument(SyntaxEditor editor)
        {
            mEditor = editor;
        }

        public ISyntaxLanguage Language { get; set; }

        public TextSnapshot CurrentSnapshot { get { return new TextSnapshot(mEditor.Text); } }

        // the language's parse of the current text
        public object ParseData
        {
            get
            {
                if (Language != null && mParsedText != mEditor.Text)
                {
                    mParsedText = mEditor.Text;
                    mParseData = Language.Parse(mParsedText);
                }
                return mParseData;
            }
        }
    }

    public class EditorCaret
    {
        private SyntaxEditor mEditor;

        public EditorCaret(SyntaxEditor editor)
        {
            mEditor = editor;
        }

        public int Offset
        {
            get { return mEditor.CaretIndex; }
            set { mEditor.CaretIndex = value; }
        }

        public TextPosition Position { get { return mEditor.ActiveView.OffsetToPosition(mEditor.CaretIndex); } }
    }

    public class EditorView : ITextView
    {
        private SyntaxEditor mEditor;

        public EditorView(SyntaxEditor editor)
        {
            mEditor = editor;
            Selection = new EditorSelection(editor);
            Scroller = new EditorScroller(editor);
        }

        public EditorSelection Selection { get; private set; }
        public EditorScroller Scroller { get; private set; }

        public int GetCharacterColumn(int offset)
        {
            return OffsetToPosition(offset).Character;
        }

        public TextPosition OffsetToPosition(int offset)
        {
            string text = mEditor.Text;
            offset = Math.Min(Math.Max(offset, 0), text.Length);
            int line = 0;
            int lineStart = 0;
            for (int i = text.IndexOf('\n'); i != -1 && i < offset; i = text.IndexOf('\n', i + 1))
            {
                ++line;
                lineStart = i + 1;
            }
            return new TextPosition(line, offset - lineStart);
        }

        public int PositionToOffset(TextPosition position)
        {
            string text = mEditor.Text;
            int offset = 0;
            for (int line = 0; line < position.Line; ++line)
            {
                offset = text.IndexOf('\n', offset) + 1;
                if (offset == 0)
                    return text.Length;
            }
            return Math.Min(offset + position.Character, text.Length);
        }
    }

    public class EditorSelection
    {
        private SyntaxEditor mEditor;

        public EditorSelection(SyntaxEditor editor)
        {
            mEditor = editor;
        }

        // a negative length selects backwards from offset
        public void SelectRange(int offset, int length, SelectionModes mode)
        {
            // The mode argument is ignored here, unlike Actipro, whose SelectionModes also include
            // a block mode.
            mEditor.Select(Math.Min(offset, offset + length), Math.Abs(length));
        }
    }

    public class EditorScroller
    {
        private SyntaxEditor mEditor;

        public EditorScroller(SyntaxEditor editor)
        {
            mEditor = editor;
        }

        // scrolls the line of the selection's start to the middle of the view
        public void ScrollLineToVisibleMiddle()
        {
            mEditor.UpdateLayout();
            Rect rect = mEditor.GetRectFromCharacterIndex(mEditor.SelectionStart);
            if (!rect.IsEmpty)
                mEditor.ScrollToVerticalOffset(mEditor.VerticalOffset + rect.Top - mEditor.ViewportHeight / 2);
        }
    }
}
