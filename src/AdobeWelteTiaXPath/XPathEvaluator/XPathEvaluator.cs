/*
 * Implements the XPath evaluation pane, which holds an autocompleting expression box, a query
 * history list and a sortable list of result nodes. A query runs inline for a single document, or
 * through a threaded dispatcher of XPathRequest items when there are several. After a run, each
 * result gets editor offsets and a display line and column, and the active document's first hit is
 * selected. Selecting a result, double-clicking it or pressing Enter on it moves the editor
 * selection or caret to the node; the offsets come from the node's line information plus scans of
 * the document text for attribute names and end tags. History and autosuggest options are read at
 * start; history is saved on Shutdown and the options when the checkbox unloads.
 */
namespace Adobe.WelteTia.XPathEvaluator
{
    using System;
    using System.Windows;
    using System.Windows.Input;
    using System.Windows.Media;
    using System.Windows.Shapes;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Data;
    using System.Windows.Documents;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Text;
    using System.Xml;
    using System.Xml.XPath;
    using System.Xml.Serialization;
    using System.IO;
    using System.Collections.Specialized;
    using Adobe.RES.XmlEditor;
    using Adobe.WelteTia.Utils;
    using Utils.Threading;
    using ActiproSoftware.Text;
    using ActiproSoftware.Windows.Controls.SyntaxEditor;
    using FrameworkElement = System.Windows.FrameworkElement;

    public partial class XPathEvaluator : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Shared instance returned by GetInstance; XPathRequest reaches the pane's addResults and
        /// flushLog through it.
        /// </summary>
        private static XPathEvaluator xpEval = null;
        
        /// <summary>
        /// Creates the instance on the first call and returns that same instance on every later
        /// call.
        /// </summary>
        public static XPathEvaluator GetInstance()
        {
            if(xpEval == null)
            {
                xpEval = new XPathEvaluator();
            }

            return xpEval;
        }

        /// <summary>
        /// Result collection bound to listView; EvaluateXPathForMultipleFiles clears and refills
        /// it, and sorting, selection, counting and saving all read from it.
        /// </summary>
        private XPathResultViewModel    _xPathResultModel = XPathResultViewModel.Instance;
        /// <summary>
        /// Query history bound to queryHistory, built with the value 15 and persisted through
        /// DeserializeHistory and SerializeHistory.
        /// </summary>
        private XPathHistoryViewModel   _xPathHistoryModel;
        /// <summary>
        /// Set when Return in the history box has just copied a query into actbox; the next Enter
        /// that actbox_KeyDown handles with the popup closed only clears it and does not run the
        /// query.
        /// </summary>
        private bool                    DontEvaluateXPath;
        /// <summary>
        /// Persisted autosuggest options: index 0 follows the auto prompt checkbox and index 1 the
        /// append axes checkbox, the same order used when loading and saving AutoSuggest.xml.
        /// </summary>
        private List<Boolean>           _customizeAutosuggest = new List<Boolean>(2);
        /// <summary>
        /// When false, the next history selection change leaves actbox alone;
        /// queryHistory_SelectionChanged sets it back to true after every change.
        /// </summary>
        private bool                    ChangeFocus = true;

        /// <summary>
        /// Header and arrow adorner of the column the results are currently sorted by; both stay
        /// null until a header is first clicked.
        /// </summary>
        GridViewColumnHeader            _CurSortCol;
        SortAdorner                     _CurAdorner;
        /// <summary>
        /// Editor handed in by SyncToCodeView or SyncParseDataToCodeView, used when selecting or
        /// jumping to a result of the active document.
        /// </summary>
        XmlEditor                       xEditor = null;
        private ThreadedRequestDispatcher   mDispatcher = new ThreadedRequestDispatcher();
        
        /// <summary>
        /// Last item handled by OnListViewItemSelected, so selecting it again does not move the
        /// editor selection again; listView_KeyUp also acts on this item.
        /// </summary>
        private ListViewItem                currentlySelectedListViewItem;
        string                              docPath = null;
        int                                 currentVersion;

        public XPathEvaluator()
        {
            this.InitializeComponent();
            // Registered with handledEventsToo set to true, so selections are seen even after the
            // list has marked the event handled; the handler then keeps only ListViewItem sources.
            this.AddHandler(ListBoxItem.SelectedEvent, new RoutedEventHandler(OnListViewItemSelected), true);
            // Catches column resizing from the header thumbs, also with handledEventsToo, so the
            // minimum width can be enforced.
            listView.AddHandler(Thumb.DragDeltaEvent, new DragDeltaEventHandler(Thumb_DragDelta), true);
            listView.Items.Clear();
            listView.DataContext = _xPathResultModel;
            currentlySelectedListViewItem = null;
            _xPathHistoryModel = new XPathHistoryViewModel(15);
            queryHistory.DataContext = _xPathHistoryModel;
            // The saved queries are loaded before the callback is attached, so collection changes
            // made while loading are not forwarded to HistoryChangedEvent subscribers.
            this._xPathHistoryModel.DeserializeHistory();
            this._xPathHistoryModel.CollectionChanged+=HistoryChangedCallback;
            
            // If the append axes checkbox's Initialized handler has already filled the list from
            // the settings file, the list is kept as read; otherwise it starts from the
            // checkboxes' current states.
            if (_customizeAutosuggest.Count == 0)
            {
                _customizeAutosuggest.Add(AutoPromptChkBox.IsChecked.Value);
                _customizeAutosuggest.Add(AppendAxesChBox.IsChecked.Value);
            }

            SetEvaluatorSkinColor(214, 214, 214);
            currentVersion = 2;
            docPath = null;
            actbox.Focus();
        }

        /// <summary>
        /// Subscribers are kept in a static list, so they need no reference to a pane instance;
        /// HistoryChangedCallback is the only place that invokes them.
        /// </summary>
        private static IList<EventHandler<NotifyCollectionChangedEventArgs>> mHistroyChangeEvent = new List<EventHandler<NotifyCollectionChangedEventArgs>>();
        public static event EventHandler<NotifyCollectionChangedEventArgs> HistoryChangedEvent
        {
            add
            {
                mHistroyChangeEvent.Add(value);
            }
            remove
            {
                mHistroyChangeEvent.Remove(value);
            }
        }
        
        /// <summary>
        /// Reads the saved history into a new, separate model (built with 15, as in the
        /// constructor) and returns its list, without touching the pane's own history.
        /// </summary>
        public static List<string> GetHistory()
        {
            XPathHistoryViewModel hist = new XPathHistoryViewModel(15);
            hist.DeserializeHistory();
            return hist.GetList();
        }

        // Called on the UI thread
        public static void HistoryChangedCallback(Object sender, NotifyCollectionChangedEventArgs e)
        {
            // Each subscriber gets the same sender and arguments, in the order they subscribed.
            foreach (EventHandler<NotifyCollectionChangedEventArgs> del in mHistroyChangeEvent)
            {
                del.Invoke(sender, e);
            }
        }

        public void Shutdown()
        {
            // SerializeHistory is called only here in the pane, so history changes made after the
            // last Shutdown call are not written.
            this._xPathHistoryModel.SerializeHistory();
        }

        public void SyncToCodeView(XmlEditor xmlEditor, string docPath)
        {
            // Only records the editor and path; nothing is evaluated or recomputed until a later
            // call uses xEditor.
            xEditor = xmlEditor;
            this.docPath = docPath;
        }
        
        public void SyncParseDataToCodeView(XmlEditor xmlEditor)
        {
            xEditor = xmlEditor;
            // actbox._acm.expactbox is an autoCompleteBox object created by new operator. It should have same
            // lifecycle as the application, that means it should exist till user exits the Frame application
            // it may be recreated. If user create new files in Frame, or switch to different documents, we
            // will loose autoComplete functionality after the first file is closed. To workaround, clear
            // the oldContext whenever switching files in the Frame application.
            actbox._acm.clearOldContext(xmlEditor);
            actbox._acm.newContextReq = true;
        }

        public void SetEvaluatorSkinColor(int r, int g, int b)
        {
            // Alpha is always 255, so the color is fully opaque; the casts wrap values outside 0
            // to 255, so 300 becomes 44.
            SolidColorBrush brush = new SolidColorBrush(Color.FromArgb(255, (byte)r, (byte)g, (byte)b));
            parentPanel.Background = brush;
        }

        public bool EvaluateXPathForMultipleFiles(IList<XmlEditor> xmlEditors,
                                                    IList<string> paths,
                                                    string exp,
                                                    bool keepHistory = true)
        {
             // An empty expression or an empty path list returns false before the results are
             // cleared, and a build failure returns false after clearing them; once the build
             // succeeds the method returns true, even if every document fails and only log lines
             // are written.
             if(string.IsNullOrEmpty(exp))
                return false;

            if(paths.Count == 0)
                return false;

            _xPathResultModel.Results.Clear();
            // The expression is compiled once here and reused for every document.
            XPathWorker.XPathExecutable exe = XPathWorker.GetInstance().BuildExpression(exp, true);
            if(exe == null)
                return false;

            // With several documents, the compiled expression goes into a static property shared
            // by all queued requests, and each request gets the editor text at the same index, or
            // null when there are fewer editors than paths.
            if(paths.Count > 1)
            {
                XPathRequest.XPathExe = exe;
                for(int i = 0; i < paths.Count; i++)
                {
                    mDispatcher.QueueRequest(new XPathRequest(((i < xmlEditors.Count) ? xmlEditors[i].Document.CurrentSnapshot.GetText(LineTerminator.CarriageReturnNewline) : null), paths[i]));
                }
                // FlushOutput then moves any results and log text still held by XPathRequest into
                // the pane and the log pod.
                mDispatcher.Run(true);
                XPathRequest.FlushOutput();
            }
            else
            {
                // Editor text is used only when exactly one editor was passed; any other count
                // gives null. Exceptions from building or evaluating the document are logged with
                // its path and do not stop the steps below.
                string text = ((xmlEditors.Count == 1) ? xmlEditors[0].Document.CurrentSnapshot.GetText(LineTerminator.CarriageReturnNewline) : null);
                try
                {
                    XPathWorker.GetInstance().BuildDocAndExecute(text, paths[0], exe, _xPathResultModel.Results);
                }
                catch(Exception e)
                {
                    flushLog(makeLog(paths[0], e.Message));
                }
            }
            // Offsets and display positions come first, then selection of the active document's
            // first hit, then the count; history is updated only when there is at least one hit,
            // so a query with no hits is not recorded.
            this.updateLineNumAndCol(_xPathResultModel.Results);
            MakeSelectionInXpathPod();
            this.updateResultCount();
            if(keepHistory && _xPathResultModel.Results.Count!=0)
            {
                this.UpdateQueryHisotry(exp);
            }
            return true;
        }

        // get a string to log before logging the string
        internal string makeLog(string docpath, string msg)
        {
            // For example, path a.xml and message bad give CR LF followed by "a.xml: bad", so each
            // entry starts on a new log line.
            return "\r\n" + docpath + ": " + msg;
        }
        
        // log a string to Log pod
        private void flushLog(string str)
        {
            // Null or empty text, such as an unset message log, writes nothing.
            if(!string.IsNullOrEmpty(str))
                FMInternal.TaskExecuter.LogString(str);
        }

        /// <summary>
        /// Fills offsets and display positions only for results whose StartOffset is still 0, which
        /// keeps values computed earlier; a node whose start resolves to 0 is recomputed on each
        /// call.
        /// </summary>
        private void updateLineNumAndCol(IList<XPathResultNode> results)
        {
            // Per-call caches keyed by DocNameFull, so an editor that was found, and its text, are
            // reused for later hits in the same document.
            Dictionary<string, XmlEditor> editorForDocCache = new Dictionary<string, XmlEditor>();
            Dictionary<string, string> strForDocCache = new Dictionary<string, string>();
            foreach (XPathResultNode node in results)
            {
                if (node.StartOffset == 0)
                {
                    XmlEditor editor = null;
                    if (editorForDocCache.ContainsKey(node.DocNameFull))
                        editor = editorForDocCache[node.DocNameFull];
                    else
                    {
                        // GetEditor is called with false; results whose document yields no editor
                        // are skipped and keep offset 0.
                        editor = FMInternal.TaskExecuter.GetEditor(node.DocNameFull, false);
                        if (editor == null)
                            continue;
                        editorForDocCache.Add(node.DocNameFull, editor);
                    }
                    
                    string editorXML;
                    if (strForDocCache.ContainsKey(node.DocNameFull))
                        editorXML = strForDocCache[node.DocNameFull];
                    else
                    {
                        editorXML = editor.Document.CurrentSnapshot.GetText(LineTerminator.CarriageReturnNewline);
                        if (editorXML == null)
                            continue;
                        strForDocCache.Add(node.DocNameFull, editorXML);
                    }

                    // The start must be set first, because updateDisplayLineAndCol and
                    // getEndOffset both read node.StartOffset.
                    node.StartOffset = getStartOffset(node, editor, editorXML);
                    updateDisplayLineAndCol(node, editor);
                    
                    node.EndOffset = getEndOffset(node, editor, editorXML);
                }
            }
        }

        // Called on UI thread
        private void addResults(IList<XPathResultNode> results)
        {
            if(results != null)
            {
                foreach(XPathResultNode node in results)
                {
                    // Appends in the given order after any results already present;
                    // XPathRequest.FlushResults passes its shared list here.
                    _xPathResultModel.Results.Add(node);
                }
            }
        }

        // Called on UI thread
        private void MakeSelectionInXpathPod()
        {
            string name = FMInternal.TaskExecuter.GetActiveDocStringProp("Name");
            string label = FMInternal.TaskExecuter.GetActiveDocStringProp("Label");
            
            int index = findResultForDoc(name, label);

            // When no result belongs to the active document, the list selection is left unchanged.
            if(index != -1)
            {
                // When the item's container exists, selecting it raises the Selected event handled
                // by OnListViewItemSelected, which can then move the editor selection.
                listView.SelectedIndex = index;
                listView.ScrollIntoView(listView.SelectedItem);
            }
        }

        /// <summary>
        /// Matches DocNameFull against the name, or against the label when the name is null
        /// (untitled documents), and returns the index of the first match; returns -1 when nothing
        /// matches or the list is empty.
        /// </summary>
        private int findResultForDoc(string name, string label)
        {
            int index = -1;
            int i = 0;
            foreach(XPathResultNode node in _xPathResultModel.Results)
            {
                if((name != null && node.DocNameFull == name) || (name == null && node.DocNameFull == label))
                {
                    index = i;
                    break;
                }
                i = i + 1;
            }
            return index;
        }

        // Called on UI thread
        private void UpdateQueryHisotry(string exp)
        {
            XPathHistoryNode  histNode = new XPathHistoryNode();
            histNode.Query= exp;

            this._xPathHistoryModel.AddQuery(histNode);

            queryHistory.SelectedIndex = 0;
            
            actbox.CaretIndex = actbox.Text.Length;
        }
        
        public void SetCurrentPath(string path)
        {
            this._xPathHistoryModel.CurrXPath = path;
            currXPath_.Text = this._xPathHistoryModel.CurrXPath;
        }
        
        private void updateResultCount()
        {
            if(_xPathResultModel != null && _xPathResultModel.Results != null)
            {
                ResultsCountTextBox.Text = _xPathResultModel.Results.Count.ToString();
            }
            else
                ResultsCountTextBox.Text= "0";
        }

        private void OnBtnClickRunXPath(object sender, RoutedEventArgs e)
        {
            OnRunXPath();
        }

        public void EnableOnlyDitamapOrBookScope(bool bEnable)
        {
            scopeCbBox.EnableOnlyDitamapOrBookScope(bEnable);
        }

        public XPathRunScope GetRunScope()
        {
            return scopeCbBox.SelectedIndex;
        }

        public string GetXPathExpression()
        {
            return actbox.Text;
        }

        private void OnRunXPath()
        {
            // Both the Run button and Enter in actbox end here, and the host's TaskExecuter starts
            // the actual evaluation.
            FMInternal.TaskExecuter.RunXPath();
        }

        // If autosuggest > 1st level axis = child, first hit return is to dismiss the dropdown list
        // second return is to run the xpath expression.
        // in all the other cases, first return is to run the expression as it was the case in xpath evaluator 1.0
        private void actbox_KeyDown(object sender, KeyEventArgs e)
        {   
            if ((e.Key == Key.Return) || (e.Key == Key.Enter))
            {
                if (!actbox._acm._popup.IsOpen)
                {
                    // When the autocomplete manager reports that its popup has just closed, this
                    // Enter only clears that flag and does not run the query.
                    if (actbox._acm.popupJustClosed)
                    {
                        actbox._acm.popupJustClosed = false;
                        return;
                    }
                    
                    // DontEvaluateXPath is set by Return in the history box and suppresses exactly
                    // one run.
                    if(!DontEvaluateXPath)
                    {
                        OnRunXPath();
                        return;
                    }
                    else
                    {
                        DontEvaluateXPath = false;
                        return;
                    }

                }
                else if (actbox._acm._popup.IsOpen)
                {
                    // Looks at the text before the caret; after an axis such as /a/child:: the
                    // popup stays open for the node name, otherwise Enter closes it, and this key
                    // never runs the query.
                    string tempString = actbox.Text.Substring(0, actbox.CaretIndex);
                    if (tempString == null || !tempString.EndsWith("::"))
                    {
                        actbox._acm._popup.IsOpen = false;
                    }
                }
            }
        }

        private void OnBtnClickLoadResult(object sender, RoutedEventArgs e)
        {
        }

        // Call back when button 'save result' is clicked. Here comes the save result function
        private void OnBtnClickSaveResult(object sender, RoutedEventArgs e)
        {
            StringWriter resultWriter = null;
            StringBuilder resultBuilder = null;

            try
            {
                if (_xPathResultModel.Results == null)
                    return;

                // The serializer is built from the runtime type of the collection, and the results
                // are first serialized into a string held in memory.
                XmlSerializer serializer = new XmlSerializer(_xPathResultModel.Results.GetType());
                resultBuilder = new StringBuilder();
                resultWriter = new StringWriter(resultBuilder);
                serializer.Serialize(resultWriter, this._xPathResultModel.Results);
                resultWriter.Close();
                resultWriter = null;
                // A null path means none was chosen, and nothing is written.
                string resultFilePath = FMInternal.TaskExecuter.GetXPathResultsSavePath();
                if(resultFilePath == null)
                    return;
                // For example, out becomes out.xml, while a path already ending in xml is kept as
                // given.
                if(!resultFilePath.EndsWith("xml"))
                    resultFilePath += ".xml";
                // The serialized text is reloaded into an XmlDocument and saved from there; any
                // failure, including a bad path, is written to the log.
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(resultBuilder.ToString());
                doc.Save(resultFilePath);
            }
            catch(Exception ex)
            {
                // Closes the writer when serialization failed before it was closed.
                flushLog("\r\n" + ex.Message);
                if (resultWriter != null)
                { 
                    resultWriter.Close();
                    return;
                }
            }
        }

        public String GetCurrentOffset(XmlEditor xmlEditor)
        {
            // Diagnostic string made of the caret offset, line:character, then list height:actual
            // width:width, e.g. "42, 3:7, NaN:300:NaN" when the list has no explicit size.
            return xmlEditor.Caret.Offset.ToString() + ", " + xmlEditor.Caret.Position.Line.ToString() + ':' + xmlEditor.Caret.Position.Character.ToString() + ", " + listView.Height.ToString() + ':' + listView.ActualWidth.ToString() + ':' + listView.Width.ToString();
        }
        
        /// <summary>
        /// make column width at least 100 when a column is resized
        /// </summary>
        private void Thumb_DragDelta(object sender, DragDeltaEventArgs e)
        {
            Thumb thumb = e.OriginalSource as Thumb;
            GridViewColumnHeader header = thumb.TemplatedParent as GridViewColumnHeader;
            // not what we are interested in
            if (header == null)
                return;
            // column width is less than 100
            if (header.Column.ActualWidth < 100)
            {
                // set back to 100
                header.Column.Width = 100;
                return;
            }

        }

        private void OnListViewItemSelected(object sender, RoutedEventArgs e)
        {
            // Other sources of the Selected event are ignored; only ListViewItem sources are
            // handled.
            ListViewItem item = e.OriginalSource as ListViewItem;
            if (item == null) return;
            if (item != currentlySelectedListViewItem)
            {
                currentlySelectedListViewItem = item;
                XPathResultNode node = item.DataContext as XPathResultNode;
                if (node != null)
                {
                    string activeDoc = FMInternal.TaskExecuter.GetActiveDocStringProp("Name");
                    // check Name first. We need to take care about the Untitled files
                    if (activeDoc == null)
                        activeDoc = FMInternal.TaskExecuter.GetActiveDocStringProp("Label");
                    
                    // The editor selection changes only for results of the active document;
                    // results from other documents are reached by double-click or Enter, which can
                    // fetch their editor.
                    if (node.DocNameFull == activeDoc)
                    {
                        selectNodeInEditor(node, xEditor);
                    }
                }
            }
        }

        private void selectNodeInEditor(XPathResultNode node, XmlEditor xEditor)
        {
            // The range starts at EndOffset and has the negative length StartOffset - EndOffset,
            // so it runs back to StartOffset; e.g. start 120 and end 150 give SelectRange(150,
            // -30).
            xEditor.ActiveView.Selection.SelectRange(node.EndOffset,
                                    node.StartOffset - node.EndOffset, SelectionModes.ContinuousStream);

            xEditor.ActiveView.Scroller.ScrollLineToVisibleMiddle();
        }

        private void updateDisplayLineAndCol(XPathResultNode node, XmlEditor xEditor)
        {
            // DisplayLN is the view's display line at the start offset; the 0-based character
            // column is shifted to 1-based, so column 0 shows as 1.
            TextPosition pos = ((ITextView)xEditor.ActiveView).OffsetToPosition(node.StartOffset);
            node.DisplayLN = pos.DisplayLine;
            node.DisplayCN = xEditor.ActiveView.GetCharacterColumn(node.StartOffset) + 1;
        }

        /// <summary>
        /// Finds the last occurrence of "&lt;/" plus nodeName between startOffset and endOffset
        /// that is followed only by whitespace and '&gt;', and sets length to the tag's full
        /// length. If there is none, it falls back to the first "/&gt;" in the range with length 2,
        /// and returns -1 when that is missing too.
        /// </summary>
        private int getEndTagOffsetAndLength(string rtbText, int startOffset, int endOffset, string nodeName, ref int length)
        {
            string lookFor = "</" + nodeName;
            int pos = endOffset;
            int myPos;
            do
            {
                // set to default in the do loop - do not delete!
                length = 0;
              
                // Searches backwards from pos down to startOffset; a hit such as </item2 when
                // looking for item is followed by a name character instead of '>', so the loop
                // searches again before that hit.
                pos = rtbText.LastIndexOf(lookFor, pos, pos - startOffset);
                if (pos == -1)
                    break;
                myPos = pos + lookFor.Length;
                while (Char.IsWhiteSpace(rtbText[myPos]))
                {
                    ++length;
                    ++myPos;
                }
            }
            while (rtbText[myPos] != '>');

            // Example: "</item  >" for item gives 2 whitespace, plus 1 for '>', plus 6 for
            // "</item", so length is 9 and pos + length lands just past '>'.
            ++length;// for '>' character

            if (pos == -1) // ugh. now try with the XML
            {
                // No matching end tag was found, so the node is treated as self-closing and "/>"
                // is searched forward from startOffset.
                pos = rtbText.IndexOf("/>", startOffset, endOffset - startOffset);
                length = 2;
            }
            else
            {
                length += lookFor.Length;
            }
            return pos;
        }

        /// <summary>
        /// Converts the node's line and position into an editor offset and, for attributes and text
        /// nodes, refines it by scanning the document text; a refined value of 0 or less falls back
        /// to the plain line offset.
        /// </summary>
        private int getStartOffset(XPathResultNode node, XmlEditor xEditor, string xmlStr)
        {
            int startOffset = getOffset(node.LineNumber, node.LinePosition, xEditor);
            int startOffsetOfText = 0;
            if (node.NodeType == "Attribute")
            {
                startOffsetOfText = startOffset;
                int padding = 0;
                int myPos = startOffsetOfText;
                do
                {
                    padding = 0;
                    // The attribute name is accepted only when optional whitespace and '=' follow
                    // it, so in idref="1" id="2" the id inside idref is passed over.
                    startOffsetOfText = xmlStr.IndexOf(node.Name, myPos);
                    if (startOffsetOfText == -1)
                        break;
                    myPos = startOffsetOfText + node.Name.Length;
                    while (Char.IsWhiteSpace(xmlStr[myPos]))
                    {
                        ++padding;
                        ++myPos;
                    }
                }
                while (xmlStr[myPos] != '=');
                // Whitespace on both sides of '=' is counted; id = "x" gives padding 2, which is
                // stored in LengthErr and added to the end offset by getEndOffset.
                if (startOffsetOfText != -1)
                {
                    ++myPos; // for '=' character
                    while (Char.IsWhiteSpace(xmlStr[myPos]))
                    {
                        ++padding;
                        ++myPos;
                    }
                }
                
                node.LengthErr = padding;
            }
           
            if (node.NodeType == "Text")
            {
                // Without end line info, the text starts right after the first '>' at or after the
                // node's start; with it, the text starts just past the end tag of AnchorNodeName
                // found inside the range.
                if (node.EndLineNumber == -1)
                    startOffsetOfText = xmlStr.IndexOf('>', startOffset) + 1;
                else
                {
                    int endOffset = getOffset(node.EndLineNumber, node.EndLinePosition, xEditor);
                    // An end position that is not known (getOffset gave 0) widens the search to
                    // the end of the document.
                    if (endOffset == 0)
                        endOffset = xmlStr.Length;

                    int length = 0;
                    // get the actual end tag offset and length
                    string nodeName = node.AnchorNodeName;
                    int pos = getEndTagOffsetAndLength(xmlStr, startOffset, endOffset, nodeName, ref length);

                    if (pos != -1)
                    {
                        startOffsetOfText = length + pos;
                    }
                }
            }


            if (startOffsetOfText <= 0)
                startOffsetOfText = startOffset;

            return startOffsetOfText;
        }

        private int getOffset(int lineNo, int colNo, XmlEditor editor)
        {
            if (lineNo <= 0 || colNo <= 1)
                return 0;

            return ((ITextView)editor.ActiveView).PositionToOffset(new TextPosition(lineNo - 1, colNo - 2));
        }

        /// <summary>
        /// Non-element nodes end at StartOffset plus Length plus the padding counted in
        /// getStartOffset; elements end just past their end tag, or past "/&gt;" when self-closing,
        /// and at the search end when neither is found.
        /// </summary>
        private int getEndOffset(XPathResultNode node, XmlEditor xEditor, string rtbText)
        {
            int startOffset = node.StartOffset;
            if (node.NodeType != "Element")
                return startOffset + node.Length + node.LengthErr;
            
            int endOffset;
            // With Length equal to -1, the end comes from EndLineNumber and EndLinePosition; any
            // other Length searches up to the end of the text.
            if(node.Length == -1)
                endOffset = getOffset(node.EndLineNumber, node.EndLinePosition, xEditor);
            else
                endOffset = rtbText.Length;

            // get the actual end tag offset and length
            string tag = node.Name;
            int length=-1;

            // An end before the start, such as 0 from missing line info, is replaced by
            // StartOffset + 1 so the search range is never negative.
            if (endOffset < startOffset)
                endOffset = startOffset + 1;
            
            int pos = getEndTagOffsetAndLength(rtbText, startOffset, endOffset, tag, ref length);
            
            if (pos != -1)
            {
                pos += length;
            }

            if (pos == -1)
                pos = endOffset;
            
            return pos;
        }

        // common function to handle both doubleclick and Enter keys
        private void processDoubleClickOnItem(ListViewItem item)
        {
            // Error results cannot be jumped to, so nothing happens for them.
            XPathResultNode node = item.DataContext as XPathResultNode;
            if (node == null || node.Type == XPathResultType.ErrorNode)
                return;

            string path = FMInternal.TaskExecuter.GetActiveDocPath();
            XmlEditor editor = null;
            // For a result in another document, GetEditor is called with true, and the offsets
            // still at 0 for every result of that document are computed now that an editor may
            // exist.
            if (path != node.DocNameFull)
            {
                editor = FMInternal.TaskExecuter.GetEditor(node.DocNameFull, true);
                IList<XPathResultNode> list = new List<XPathResultNode>();
                foreach (XPathResultNode n in _xPathResultModel.Results)
                {
                    if (node.DocNameFull == n.DocNameFull)
                        list.Add(n);
                }
                this.updateLineNumAndCol(list);
            }
            else
                editor = xEditor;

            if(editor != null) {
                // just keep the caret in the right place
                editor.Caret.Offset= getOffset(node.LineNumber, node.LinePosition, editor) + 1; // bug in textlayer - off by 1 char
                Keyboard.Focus (editor);
            }
        }

        // called when a list item is double clicked
        private void OnLVItemDoubleClick(object sender, MouseButtonEventArgs e)
        {
            ListViewItem item = sender as ListViewItem;
            // Double clicking on the header of an item will not result in a selection being made, should bail out in such case
            if (item == null || !item.IsSelected)
                return;

            processDoubleClickOnItem(item);
            e.Handled = true;
        }

        // called when an item is selected and Enter/Return key is pressed
        private void listView_KeyUp(object sender, KeyEventArgs e)
        {
            Key key = e.Key;
            // don't react on any key other than enter. selectedItem won't be null in this case
            if(currentlySelectedListViewItem != null && (key == Key.Enter || key == Key.Return))
            {
                processDoubleClickOnItem(currentlySelectedListViewItem);
                e.Handled = true;
            }
        }
        
        /// <summary>
        /// Sorts by the clicked column; clicking the current sort column again flips between
        /// ascending and descending, and a newly clicked column starts ascending.
        /// </summary>
        private void lvHeader_Click(object sender, RoutedEventArgs e)
        {
            // implement sorting of results
            GridViewColumnHeader header = e.OriginalSource as GridViewColumnHeader;
            if(header == null)
                return;

            GridViewColumn col = header.Column;
            if(col == null)
                return;

            // one way to get header name
            string name = (col.DisplayMemberBinding as Binding).Path.Path;

            if(_CurSortCol != null)
            {
                // The previous arrow and sort rules are removed before the new ones are added.
                AdornerLayer.GetAdornerLayer(_CurSortCol).Remove(_CurAdorner);
                listView.Items.SortDescriptions.Clear();
            }

            ListSortDirection newDir = ListSortDirection.Ascending;
            if (_CurSortCol == header)
            {
                if (_CurAdorner == null || _CurAdorner.Direction == newDir)
                    newDir = ListSortDirection.Descending;

            }

            _CurSortCol = header;
            _CurAdorner = new SortAdorner(_CurSortCol, newDir);
            AdornerLayer.GetAdornerLayer(_CurSortCol).Add(_CurAdorner);
            if(name != "LineInfo")
                listView.Items.SortDescriptions.Add(new SortDescription(name, newDir));
            listView.Items.SortDescriptions.Add(new SortDescription("LineNumber", newDir));
            listView.Items.SortDescriptions.Add(new SortDescription("LinePosition", newDir));
        }
        
        private void lvItems_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
        }
        
        private void xpathVersionBtn__Click(object sender, RoutedEventArgs e)
        {
        }

        private void actbox_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
        }
        
        private void actbox_SourceUpdated(object sender, DataTransferEventArgs e)
        {
            actbox.Text = sender.ToString();
        }
        
        private void appendAxesChBox_Click(object sender, RoutedEventArgs e)
        {
            // Keeps the persisted list in step with the checkbox so the choice is written out on
            // unload.
            actbox.AutoCompleteManager.AppendAxes = (bool)AppendAxesChBox.IsChecked;
            _customizeAutosuggest[1] = AppendAxesChBox.IsChecked.Value;
        }

        private void autoPromptChkBox_Click(object sender, RoutedEventArgs e)
        {
            actbox.AutoCompleteManager.AutoPrompt = (bool)AutoPromptChkBox.IsChecked;
            _customizeAutosuggest[0] = AutoPromptChkBox.IsChecked.Value;
        }

        private void CustomizeAutoPromptBtn_MouseEnter(object sender, MouseEventArgs e)
        {
            // The customize popup stays open while the pointer is over the button and may close
            // once the pointer leaves it.
            CustomizeAutoPromptPopup.StaysOpen = true;
        }
       
        private void CustomizeAutoPromptBtn_MouseLeave(object sender, MouseEventArgs e)
        {
            CustomizeAutoPromptPopup.StaysOpen = false;
        }

        private void queryHistory_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Keyboard navigation in the history list sets ChangeFocus to false, so that selection
            // change neither replaces the actbox text nor takes focus; a null selection clears the
            // expression box.
            if(ChangeFocus)
            {
                if (queryHistory.SelectedItem != null)
                {
                    string text = ((XPathHistoryNode)queryHistory.SelectedItem).Query;
                    actbox.Text = string.Copy(text);
                    actbox.CaretIndex = text.Length;
                }
                else
                {
                    actbox.Text = "";
                    actbox.CaretIndex = 0;
                }
                actbox.Focus();
            }

            ChangeFocus = true;
        }

        private void AppendAxesChBox_Initialized(object sender, EventArgs e)
        {
            // Builds a per-major-version settings path under the roaming application data folder;
            // with major version 12 the file is ...\12\AutoSuggest.xml.
            String settingsFolder = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            settingsFolder += "\\Adobe\\WelteTia";

            int majorVer = FMInternal.TaskExecuter.GetActiveSessionIntProp("VersionMajor");

            settingsFolder = String.Format("{0}\\{1}\\", settingsFolder, majorVer);
            settingsFolder += "AutoSuggest.xml";
            
            StreamReader sr = null;
            XmlNodeReader nodeReader = null;
            try
            {
                sr = new StreamReader(settingsFolder);
                string str = sr.ReadToEnd();
                sr.Close();
                sr = null;
                XmlDocument doc = new XmlDocument();
                // External resources are not resolved while the settings XML is loaded.
                doc.XmlResolver = null;
                doc.LoadXml(str);
                nodeReader = new XmlNodeReader(doc.DocumentElement);
                XmlSerializer serializer = new XmlSerializer(typeof(List<Boolean>));
                // Replaces the list created by the field initializer, so the constructor's Count
                // check finds it already filled.
                _customizeAutosuggest = (List<Boolean>)serializer.Deserialize(nodeReader);
                nodeReader.Close();
                nodeReader = null;

                // Index 0 restores auto prompt and index 1 append axes; a list with fewer entries
                // throws here and ends up in the defaults below.
                AutoPromptChkBox.IsChecked = _customizeAutosuggest[0];
                AppendAxesChBox.IsChecked = _customizeAutosuggest[1];
                actbox.AutoCompleteManager.AutoPrompt = (bool)AutoPromptChkBox.IsChecked;
                actbox.AutoCompleteManager.AppendAxes = (bool)AppendAxesChBox.IsChecked;
            }
            catch
            {
                if (sr != null)
                {
                    sr.Close();
                }

                if (nodeReader != null)
                {
                    nodeReader.Close();
                }

                // Any failure, such as a missing file, XML that does not parse or a short list,
                // turns both options on.
                AutoPromptChkBox.IsChecked = true;
                AppendAxesChBox.IsChecked = true;
                actbox.AutoCompleteManager.AutoPrompt = true;
                actbox.AutoCompleteManager.AppendAxes = true;
            }
        }

        private void AppendAxesChBox_Unloaded(object sender, RoutedEventArgs e)
        {
            // Writes _customizeAutosuggest to the same path AppendAxesChBox_Initialized reads;
            // errors are swallowed, so the options are then simply not saved.
            String settingsFolder = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            settingsFolder += "\\Adobe\\WelteTia";

            int majorVer = FMInternal.TaskExecuter.GetActiveSessionIntProp("VersionMajor");

            settingsFolder = String.Format("{0}\\{1}\\", settingsFolder, majorVer);
            settingsFolder += "AutoSuggest.xml";

            StringWriter resultWriter = null;

            try
            {
                XmlSerializer serializer = new XmlSerializer(typeof(List<Boolean>));
                StringBuilder resultBuilder = new StringBuilder();
                resultWriter = new StringWriter(resultBuilder);
                serializer.Serialize(resultWriter, this._customizeAutosuggest);
                resultWriter.Close();
                resultWriter = null;
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(resultBuilder.ToString());
                doc.Save(settingsFolder);
            }
            catch
            {
                if (resultWriter != null)
                {
                    resultWriter.Close();
                    return;
                }
            }
        }

        private void queryHistory_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Navigation keys make the following selection change skip copying into actbox; Return
            // with the dropdown closed does the copy and focusing itself.
            switch(e.Key)
            {
                case Key.PageUp:
	            case Key.PageDown:
                case Key.Up:
                case Key.Down:
                    ChangeFocus = false;
                    break;
                case Key.Return:
                    if (!queryHistory.IsDropDownOpen)
                    {
                        if (queryHistory.SelectedItem != null)
                        {
                            string text = ((XPathHistoryNode)queryHistory.SelectedItem).Query;
                            actbox.Text = string.Copy(text);
                            actbox.CaretIndex = text.Length;
                            actbox.Focus();
                            // Consumed by actbox_KeyDown on its next Enter.
                            this.DontEvaluateXPath = true;
                        }
                    }
                    break;
                case Key.Right:
                    break;
            }
        }
    }
}
