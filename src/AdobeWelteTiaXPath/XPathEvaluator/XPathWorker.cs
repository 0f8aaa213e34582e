/*
 * Compiles XPath 2.0 expressions with Wmhelp.XPath2 and runs them on one document at a time,
 * turning each item of the result into an XPathResultNode. A document is parsed from its text into
 * an XPathDocument, and a table of line starts converts the reader's 1-based lines and columns
 * into offsets in that text. Elements take their end from a second pass that maps each element's
 * name offset to its closing '>', built only once an element is hit, while other nodes get a
 * length instead. BuildExpression comes first; BuildDocAndExecute may run on several threads,
 * locking the expression while it evaluates and the shared list while it appends.
 */
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Xml.XPath;
using Wmhelp.XPath2;

namespace Adobe.WelteTia.XPathEvaluator
{
    // compiles XPath 2.0 expressions and runs them over documents
    public class XPathWorker
    {
        private static XPathWorker mWorker = null;

        public static XPathWorker GetInstance()
        {
            // The worker is created on the first call and kept for the life of the program.
            if (mWorker == null)
            {
                mWorker = new XPathWorker();
            }

            return mWorker;
        }

        // a compiled expression
        public class XPathExecutable
        {
            internal XPath2Expression Expression;

            internal XPathExecutable(XPath2Expression expression)
            {
                Expression = expression;
            }
        }

        // null on a syntax error
        public XPathExecutable BuildExpression(string exp, bool logErrors)
        {
            try
            {
                // Only XPath2Exception is caught; any other exception reaches the caller.
                return new XPathExecutable(XPath2Expression.Compile(exp));
            }
            catch (XPath2Exception e)
            {
                if (logErrors)
                    FMInternal.TaskExecuter.LogString(e.Message);
                return null;
            }
        }

        // text is the document's text, or null to read the file at docPath. Throws on a malformed document or an evaluation error.
        public void BuildDocAndExecute(string text, string docPath, XPathExecutable exe, IList<XPathResultNode> results)
        {
            // When text is given, docPath only labels the results.
            if (text == null)
                text = File.ReadAllText(docPath);

            XPathDocument doc;
            using (XmlReader reader = createReader(text))
            {
                // Whitespace-only text is kept as nodes, so such text can be a hit too.
                doc = new XPathDocument(reader, XmlSpace.Preserve);
            }

            List<int> lineStarts = findLineStarts(text);
            Dictionary<int, int> elementEnds = null;
            List<XPathResultNode> found = new List<XPathResultNode>();
            // a compiled expression keeps its running state: one evaluation at a time
            lock (exe)
            {
                object result = doc.CreateNavigator().XPath2Evaluate(exe.Expression);
                // Create wraps atomic results as well as node sets, so a count or a string becomes
                // one item.
                foreach (XPathItem item in XPath2NodeIterator.Create(result))
                {
                    XPathResultNode node = new XPathResultNode();
                    node.DocNameFull = docPath;
                    found.Add(node);
                    // A value has no position, so only Type and Name are set.
                    if (!item.IsNode)
                    {
                        node.Type = XPathResultType.Value;
                        node.Name = item.Value;
                        continue;
                    }

                    XPathNavigator nav = (XPathNavigator)item;
                    IXmlLineInfo lineInfo = (IXmlLineInfo)nav;
                    node.Type = XPathResultType.Node;
                    node.NodeType = nav.NodeType.ToString();
                    node.Name = (nav.NodeType == XPathNodeType.Text) ? nav.Value : nav.Name;
                    node.LineNumber = lineInfo.LineNumber;
                    node.LinePosition = lineInfo.LinePosition;
                    int start = (node.LineNumber > 0) ? lineStarts[node.LineNumber - 1] + node.LinePosition - 1 : 0;
                    switch (nav.NodeType)
                    {
                        case XPathNodeType.Element:
                            // the end: just past the '>' that closes the element
                            if (elementEnds == null)
                                elementEnds = findElementEnds(text, lineStarts);
                            // The key uses the same offset formula as findElementEnds, so the
                            // start computed here finds its entry.
                            int end = elementEnds[start];
                            // BinarySearch gives the line holding end, or else the complement of
                            // the next line's index. With line starts [0, 10, 25] and end 30 it
                            // returns ~3, so line is 2, EndLineNumber is 3 and EndLinePosition is
                            // 30 - 25 + 3 = 8.
                            int line = lineStarts.BinarySearch(end);
                            if (line < 0)
                                line = ~line - 1;
                            node.Length = -1;
                            node.EndLineNumber = line + 1;
                            node.EndLinePosition = end - lineStarts[line] + 3;
                            break;
                        case XPathNodeType.Attribute:
                            // name="value" as written, less the white space around '='
                            int quote = text.IndexOf('=', start) + 1;
                            while (char.IsWhiteSpace(text[quote]))
                                ++quote;
                            // The first non-space character after '=' is the opening quote, and
                            // the same character further on closes the value. For id = "a1", 2 for
                            // the name, 1 for '=' and 4 for the quoted value give 7, the length of
                            // id="a1".
                            node.Length = nav.Name.Length + 1 + text.IndexOf(text[quote], quote + 1) - quote + 1;
                            break;
                        case XPathNodeType.Text:
                            node.EndLineNumber = -1;
                            // This measures the raw text up to the next tag, so "a &amp; b<" has
                            // length 9 even though its value is "a & b".
                            node.Length = text.IndexOf('<', start) - start;
                            break;
                        default:
                            node.EndLineNumber = -1;
                            // Comments, processing instructions and other such nodes take the
                            // length of their value.
                            node.Length = nav.Value.Length;
                            break;
                    }
                }
            }

            // results can be shared with threads running other documents; taking the lock once per
            // document adds all of its hits together and keeps them in result order.
            lock (results)
            {
                foreach (XPathResultNode node in found)
                    results.Add(node);
            }
        }

        private static XmlReader createReader(string text)
        {
            XmlReaderSettings settings = new XmlReaderSettings();
            // DOCTYPE declarations are skipped instead of being rejected as they are by default,
            // and with no resolver nothing outside the text is read.
            settings.DtdProcessing = DtdProcessing.Ignore;
            settings.XmlResolver = null;
            return XmlReader.Create(new StringReader(text), settings);
        }

        // the offset of each line's start; a line ends at CR LF, CR or LF, as XmlReader counts lines
        private static List<int> findLineStarts(string text)
        {
            List<int> lineStarts = new List<int>();
            lineStarts.Add(0);
            for (int i = 0; i < text.Length; i++)
            {
                // "a\r\nb\rc\nd" gives [0, 3, 5, 7]: the CR of a CR LF pair is passed over, so the
                // pair counts as one line end.
                if (text[i] == '\n' || (text[i] == '\r' && (i + 1 == text.Length || text[i + 1] != '\n')))
                    lineStarts.Add(i + 1);
            }
            return lineStarts;
        }

        // for each element, by the offset of its name, the offset of the '>' that closes it
        private static Dictionary<int, int> findElementEnds(string text, List<int> lineStarts)
        {
            Dictionary<int, int> ends = new Dictionary<int, int>();
            // Holds the name offsets of the elements still open; in well-formed XML each end tag
            // closes the one on top.
            Stack<int> openElements = new Stack<int>();
            using (XmlReader reader = createReader(text))
            {
                IXmlLineInfo lineInfo = (IXmlLineInfo)reader;
                while (reader.Read())
                {
                    int offset = lineStarts[lineInfo.LineNumber - 1] + lineInfo.LinePosition - 1;
                    if (reader.NodeType == XmlNodeType.EndElement)
                        ends[openElements.Pop()] = text.IndexOf('>', offset);
                    else if (reader.NodeType == XmlNodeType.Element && !reader.IsEmptyElement)
                        openElements.Push(offset);
                    else if (reader.NodeType == XmlNodeType.Element)
                        ends[offset] = findStartTagEnd(text, offset);
                }
            }
            return ends;
        }

        // the '>' that ends the start tag, passing over quoted attribute values
        private static int findStartTagEnd(string text, int offset)
        {
            char quote = '\0';
            // A '>' inside a quoted value, as in <a t="x>y"/>, does not end the tag. If no '>' is
            // left, the last offset of the text is returned.
            for (int i = offset; i < text.Length; i++)
            {
                char c = text[i];
                if (quote != '\0')
                {
                    if (c == quote)
                        quote = '\0';
                }
                else if (c == '"' || c == '\'')
                    quote = c;
                else if (c == '>')
                    return i;
            }
            return text.Length - 1;
        }
    }
}
