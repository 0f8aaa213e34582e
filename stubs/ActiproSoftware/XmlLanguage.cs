// Stands in for Actipro SyntaxEditor's XML language (ActiproSoftware.Text.Languages.Xml), which no registry serves:
// its parser builds the tree of elements and attributes that the pod's auto-suggest walks.
using System.IO;
using System.Collections.Generic;
using System.Xml;
using ActiproSoftware.Text;
using ActiproSoftware.Text.Parsing;
using ActiproSoftware.Text.Parsing.Implementation;

namespace ActiproSoftware.Text.Languages.Xml
{
    public interface IXmlParseData
    {
        IAstNode Ast { get; }
    }
}

namespace ActiproSoftware.Text.Languages.Xml.Implementation
{
    public class XmlParseData : IXmlParseData
    {
        public XmlParseData(IAstNode ast)
        {
            Ast = ast;
        }

        public IAstNode Ast { get; }
    }

    public class XmlSyntaxLanguage : ISyntaxLanguage
    {
        // The tree: "CompilationUnit" holds a "ProcessingInstruction" for each one before the root element, then the root element.
        // An "Element" holds its name, then "Attributes" (if any), then "Nodes" with its child elements (if any), then "EndTag"
        // unless it is written empty. While the text isn't well-formed XML, the tree holds what was read up to the fault,
        // with each element still open closed by an "EndTag".
        public object Parse(string text)
        {
            XmlReaderSettings settings = new XmlReaderSettings();
            settings.DtdProcessing = DtdProcessing.Ignore;
            settings.XmlResolver = null;

            DefaultAstNode root = new DefaultAstNode();
            root.Value = "CompilationUnit";
            Stack<DefaultAstNode> openElements = new Stack<DefaultAstNode>();
            bool rootElementSeen = false;
            try
            {
                using (XmlReader reader = XmlReader.Create(new StringReader(text), settings))
                {
                    while (reader.Read())
                    {
                        switch (reader.NodeType)
                        {
                            case XmlNodeType.XmlDeclaration:
                            case XmlNodeType.ProcessingInstruction:
                                if (!rootElementSeen)
                                    root.AddChild("ProcessingInstruction");
                                break;
                            case XmlNodeType.Element:
                                DefaultAstNode parent = root;
                                if (openElements.Count != 0)
                                {
                                    DefaultAstNode parentElement = openElements.Peek();
                                    parent = parentElement.Children[parentElement.Children.Count - 1] as DefaultAstNode;
                                    if (parent.Value != "Nodes")
                                        parent = parentElement.AddChild("Nodes");
                                }
                                rootElementSeen = true;
                                DefaultAstNode element = parent.AddChild("Element");
                                element.AddChild(reader.Name);
                                if (reader.MoveToFirstAttribute())
                                {
                                    DefaultAstNode attributes = element.AddChild("Attributes");
                                    do
                                    {
                                        attributes.AddChild(reader.Name);
                                    }
                                    while (reader.MoveToNextAttribute());
                                    reader.MoveToElement();
                                }
                                if (!reader.IsEmptyElement)
                                    openElements.Push(element);
                                break;
                            case XmlNodeType.EndElement:
                                openElements.Pop().AddChild("EndTag");
                                break;
                        }
                    }
                }
            }
            catch (XmlException)
            {
                while (openElements.Count != 0)
                    openElements.Pop().AddChild("EndTag");
            }
            return new XmlParseData(root);
        }
    }
}
