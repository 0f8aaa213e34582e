/*
 * Holds the rows of the results list. XPathResultNode is one hit, with its document, its start as
 * line and column, and its extent, while XPathResultViewModel keeps one shared collection of these
 * nodes. XPathWorker fills the nodes, and LineInfo gives the text of the Line Info column.
 */
using System.Collections.ObjectModel;

namespace Adobe.WelteTia.XPathEvaluator
{
    /// <summary>
    /// XPathWorker sets Node for a hit on a node and Value for an atomic result such as a count or
    /// a string.
    /// </summary>
    public enum XPathResultType
    {
        Node,
        Value,
        ErrorNode,
    }

    // one hit of an XPath: lines and columns are 1-based, as XmlReader gives them
    public class XPathResultNode
    {
        public string Name { get; set; }
        public string NodeType { get; set; }
        public string DocNameFull { get; set; }
        public XPathResultType Type { get; set; }
        public int LineNumber { get; set; }
        public int LinePosition { get; set; }
        public int EndLineNumber { get; set; }
        public int EndLinePosition { get; set; }
        /// <summary>
        /// XPathWorker gives elements -1 here and puts their end in EndLineNumber and
        /// EndLinePosition; text and other nodes get EndLineNumber -1 and a real length.
        /// </summary>
        public int Length { get; set; }
        public int LengthErr { get; set; }
        public string AnchorNodeName { get; set; }
        public int StartOffset { get; set; }
        public int EndOffset { get; set; }
        public int DisplayLN { get; set; }
        public int DisplayCN { get; set; }

        // the "Line Info" column
        public string LineInfo
        {
            get
            {
                // DisplayLN 12 and DisplayCN 4 give "12:4"; with DisplayLN 0, a value result,
                // which has no position, shows "0:0".
                if (DisplayLN != 0)
                    return DisplayLN + ":" + DisplayCN;
                return LineNumber + ":" + LinePosition;
            }
        }
    }

    public class XPathResultViewModel
    {
        private static XPathResultViewModel mInstance = new XPathResultViewModel();

        public static XPathResultViewModel Instance
        {
            get { return mInstance; }
        }

        /// <summary>
        /// The collection is never replaced, so anything bound to Results keeps seeing the current
        /// rows.
        /// </summary>
        private ObservableCollection<XPathResultNode> mResults = new ObservableCollection<XPathResultNode>();

        public ObservableCollection<XPathResultNode> Results
        {
            get { return mResults; }
        }
    }
}
