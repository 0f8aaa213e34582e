// Stands in for Actipro SyntaxEditor's text and parsing types (ActiproSoftware.Text), which no registry serves:
// only the members that the pod calls.
using System.Collections.Generic;

namespace ActiproSoftware.Text
{
    // the editor's document keeps its line ends as CR LF
    public enum LineTerminator
    {
        CarriageReturnNewline,
    }

    public struct TextPosition
    {
        public TextPosition(int line, int character)
        {
            Line = line;
            Character = character;
        }

        // 0-based
        public int Line { get; }
        public int Character { get; }
        public int DisplayLine { get { return Line + 1; } }
    }

    public class TextSnapshot
    {
        private string mText;

        public TextSnapshot(string text)
        {
            mText = text;
        }

        public string GetText(LineTerminator lineTerminator)
        {
            return mText;
        }
    }

    // a language whose parser makes the document's parse data
    public interface ISyntaxLanguage
    {
        object Parse(string text);
    }
}

namespace ActiproSoftware.Text.Parsing
{
    public interface IAstNode
    {
        string Value { get; }
        IList<IAstNode> Children { get; }
        IAstNode Parent { get; }
        bool HasChildren { get; }
    }
}

namespace ActiproSoftware.Text.Parsing.Implementation
{
    public class DefaultAstNode : IAstNode
    {
        private List<IAstNode> mChildren = new List<IAstNode>();

        public string Value { get; set; }
        public IList<IAstNode> Children { get { return mChildren; } }
        public IAstNode Parent { get; private set; }
        public bool HasChildren { get { return mChildren.Count > 0; } }

        // adds a child node with the given value and returns it
        internal DefaultAstNode AddChild(string value)
        {
            DefaultAstNode child = new DefaultAstNode();
            child.Value = value;
            child.Parent = this;
            mChildren.Add(child);
            return child;
        }
    }
}
