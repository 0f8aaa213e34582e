using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Xml.Serialization;
using Adobe.WelteTia.Utils.Threading;
using Adobe.WelteTia.XPathEvaluator;
using Xunit;

namespace XPathEvaluator.Tests
{
    public class XPathWorkerTests
    {
        // as the editor gives it: CR LF line ends
        private const string Book =
            "<?xml version=\"1.0\"?>\r\n" +
            "<!DOCTYPE book SYSTEM \"book.dtd\">\r\n" +
            "<book id=\"b\">\r\n" +
            "  <title>T &amp; U</title>\r\n" +
            "  <chapter n = \"1\">\r\n" +
            "    <p a=\"x>y\"/>\r\n" +
            "    <p>x</p>\r\n" +
            "  </chapter>\r\n" +
            "</book>";

        /// <summary>
        /// The expression is built without logging, and the results of a single document are
        /// collected into a fresh list.
        /// </summary>
        private static List<XPathResultNode> run(string text, string path, string exp)
        {
            List<XPathResultNode> results = new List<XPathResultNode>();
            XPathWorker.GetInstance().BuildDocAndExecute(text, path, XPathWorker.GetInstance().BuildExpression(exp, false), results);
            return results;
        }

        [Fact]
        public void NodesOfEachKindAndAtomicValues()
        {
            // The results come in document order, not in the order of the union's operands:
            // title's text comes before chapter, and chapter's attribute comes after chapter.
            List<XPathResultNode> results = run(Book, "book.xml", "//chapter | //p[1] | //chapter/@n | //title/text()");
            Assert.Equal(4, results.Count);

            XPathResultNode text = results[0];
            Assert.Equal(("Text", "T & U", "book.xml", XPathResultType.Node), (text.NodeType, text.Name, text.DocNameFull, text.Type));
            // Name holds the decoded text, while Length counts the source form with its entity, 9
            // characters. Column 10 is the 'T' after two spaces and "<title>". A text node has no
            // end, so its EndLineNumber is -1.
            Assert.Equal((4, 10, -1, "T &amp; U".Length), (text.LineNumber, text.LinePosition, text.EndLineNumber, text.Length));

            // an element with an end tag: its end is just past the '>' of "</chapter>" (column 12), plus one
            XPathResultNode chapter = results[1];
            Assert.Equal(("Element", "chapter"), (chapter.NodeType, chapter.Name));
            // Columns point at the element name, not at the '<': in "  <chapter" the 'c' is column
            // 4. Elements get Length -1 and an end position instead.
            Assert.Equal((5, 4, -1, 8, 14), (chapter.LineNumber, chapter.LinePosition, chapter.Length, chapter.EndLineNumber, chapter.EndLinePosition));

            XPathResultNode attribute = results[2];
            Assert.Equal(("Attribute", "n", 5, 12), (attribute.NodeType, attribute.Name, attribute.LineNumber, attribute.LinePosition));
            // Column 12 is the 'n' after "<chapter ". The length is that of n="1", which is 5,
            // although the source writes n = "1" with spaces, so the length is not a span of the
            // source text.
            Assert.Equal("n=\"1\"".Length, attribute.Length);

            // an empty element: its end is past "/>", not the '>' inside the attribute value
            XPathResultNode empty = results[3];
            Assert.Equal(("p", 6, 6, -1), (empty.Name, empty.LineNumber, empty.LinePosition, empty.Length));
            // The '>' of "/>" is column 16, so by the same rule as for chapter the end is 18. The
            // '>' inside the attribute value, at column 12, must not end the tag.
            Assert.Equal((6, 18), (empty.EndLineNumber, empty.EndLinePosition));

            List<XPathResultNode> values = run(Book, "book.xml", "count(//p), string(//title)");
            Assert.Equal(new[] { "2", "T & U" }, values.ConvertAll(v => v.Name));
            Assert.All(values, v => Assert.Equal((XPathResultType.Value, 0), (v.Type, v.LineNumber)));

            // When nothing matches, the list is empty and no error is raised.
            Assert.Empty(run(Book, "book.xml", "//missing"));
        }

        [Fact]
        public void ReadsADocumentThatIsNotOpenFromItsPath()
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml");
            File.WriteAllText(path, "<map>\n<topicref href=\"a.dita\"/>\n</map>");
            try
            {
                // Null text makes the worker read the file at path, and DocNameFull keeps the path
                // as it was given.
                XPathResultNode node = Assert.Single(run(null, path, "//@href"));
                Assert.Equal((path, 2, 11, "href=\"a.dita\"".Length), (node.DocNameFull, node.LineNumber, node.LinePosition, node.Length));
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void MalformedDocumentAndFailedEvaluationThrow()
        {
            // The end tag does not match the open p, and the parse error reaches the caller.
            Assert.ThrowsAny<Exception>(() => run("<book><p></book>", "bad.xml", "//p"));
            // The syntax is valid, but Book has two p elements and + takes a single item, so this
            // fails only when evaluated.
            Assert.ThrowsAny<Exception>(() => run(Book, "book.xml", "//p + 1"));
        }

        [Fact]
        public void BadExpressionGivesNullAndReachesTheLog()
        {
            // The stub's LogString writes to Console, so redirecting Console.Out captures the log.
            TextWriter console = Console.Out;
            StringWriter log = new StringWriter();
            Console.SetOut(log);
            try
            {
                Assert.Null(XPathWorker.GetInstance().BuildExpression("//p[", false));
                // Without logging, the syntax error leaves no output at all.
                Assert.Equal("", log.ToString());
                Assert.Null(XPathWorker.GetInstance().BuildExpression("//p[", true));
                Assert.Contains("syntax error", log.ToString());
            }
            finally
            {
                // Restored in finally, so a failed assert doesn't leave later output going into
                // the StringWriter.
                Console.SetOut(console);
            }
        }

        /// <summary>
        /// Wraps one BuildDocAndExecute call as a request the dispatcher can run. All instances
        /// share the compiled expression and the results list.
        /// </summary>
        private class Request : IRequest
        {
            private string mText;
            private string mPath;
            private XPathWorker.XPathExecutable mExe;
            private List<XPathResultNode> mResults;

            public Request(string text, string path, XPathWorker.XPathExecutable exe, List<XPathResultNode> results)
            {
                mText = text;
                mPath = path;
                mExe = exe;
                mResults = results;
            }

            public void ProcessRequest()
            {
                XPathWorker.GetInstance().BuildDocAndExecute(mText, mPath, mExe, mResults);
            }
        }

        [Fact]
        public void SeveralDocumentsRunOnThreadsIntoOneList()
        {
            // One compiled expression is reused for every document.
            XPathWorker.XPathExecutable exe = XPathWorker.GetInstance().BuildExpression("//p", false);
            List<XPathResultNode> results = new List<XPathResultNode>();
            ThreadedRequestDispatcher dispatcher = new ThreadedRequestDispatcher();
            for (int i = 0; i < 8; i++)
                dispatcher.QueueRequest(new Request(Book, "doc" + i, exe, results));
            dispatcher.Run(true);
            // Eight copies of Book, each with two p elements, give 16 entries in the shared list.
            // Asserting right after Run(true) expects every queued request to have finished by
            // then.
            Assert.Equal(16, results.Count);
            for (int i = 0; i < 8; i++)
                Assert.Equal(2, results.FindAll(r => r.DocNameFull == "doc" + i && r.EndLineNumber > 0).Count);

            // each request runs once: the next run has only its own
            dispatcher.QueueRequest(new Request(Book, "again", exe, results));
            dispatcher.Run(true);
            // 18 is the earlier 16 plus the new document's 2; if the first eight ran again, the
            // count would be 34.
            Assert.Equal(18, results.Count);
        }

        [Fact]
        public void ResultsSerializeAsSaveResultsWritesThem()
        {
            // "//p, count(//p)" gives the two p elements and then the atomic value 2.
            ObservableCollection<XPathResultNode> results = new ObservableCollection<XPathResultNode>(run(Book, "book.xml", "//p, count(//p)"));
            results[0].DisplayLN = 6;
            results[0].DisplayCN = 5;
            XmlSerializer serializer = new XmlSerializer(results.GetType());
            StringWriter writer = new StringWriter();
            serializer.Serialize(writer, results);

            ObservableCollection<XPathResultNode> read = (ObservableCollection<XPathResultNode>)serializer.Deserialize(new StringReader(writer.ToString()));
            // The first p is really at 6:6, but the display values set above make its LineInfo
            // 6:5. The second p, left alone, shows 7:6, and the value shows 0:0.
            Assert.Equal(new[] { "6:5", "7:6", "0:0" }, new[] { read[0].LineInfo, read[1].LineInfo, read[2].LineInfo });
            Assert.Equal(new[] { "p", "p", "2" }, new[] { read[0].Name, read[1].Name, read[2].Name });
            Assert.Equal(XPathResultType.Value, read[2].Type);
        }
    }
}
