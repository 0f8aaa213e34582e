/*
 * A WPF window stands in for the host program: the files named on the command line open as
 * XmlEditor tabs in the left column, and the XPathEvaluator pod fills the right column. Files open
 * through TaskExecuter.GetEditor, which raises TaskExecuter.ShowDocument. ShowDocument answers by
 * adding a tab, and it does the same for any later request from the pod. Switching tabs marks the
 * document active in TaskExecuter and resyncs the pod, edits in the visible tab refresh the pod's
 * parse data, and each caret move sends the element path at the caret to the pod.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Xml;
using ActiproSoftware.Text;
using ActiproSoftware.Windows.Controls.SyntaxEditor;
using Adobe.RES.XmlEditor;
using Adobe.WelteTia.XPathEvaluator;
using FMInternal;

namespace XPathHost
{
    // plays FrameMaker's part: the documents named on the command line, each in an XmlEditor on its own tab, beside the pod
    public class MainWindow : Window
    {
        private TabControl mTabs = new TabControl();
        private XPathEvaluator mPod = XPathEvaluator.GetInstance();

        /// <summary>
        /// WPF needs its UI thread in a single-threaded apartment, and Main is where that is set.
        /// </summary>
        [STAThread]
        public static void Main(string[] args)
        {
            // Run shows the window and blocks until the application shuts down, which by default
            // happens when this window closes.
            new Application().Run(new MainWindow(args));
        }

        public MainWindow(string[] files)
        {
            Title = "XPath Evaluator";
            Width = 1200;
            Height = 750;

            Grid grid = new Grid();
            // Two columns of equal star width split the window in half, and the tab control stays
            // in column 0 by default.
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            grid.Children.Add(mTabs);
            Grid.SetColumn(mPod, 1);
            grid.Children.Add(mPod);
            Content = grid;

            mTabs.SelectionChanged += OnDocumentSwitched;
            // The handler is subscribed before the files are opened because it is what creates
            // each tab, so opening first would show nothing. A path that names no existing file
            // makes GetEditor return null without raising the event, so that file gets no tab.
            TaskExecuter.ShowDocument += ShowDocument;
            foreach (string file in files)
                TaskExecuter.GetEditor(Path.GetFullPath(file), true);
            Closed += (sender, e) => mPod.Shutdown();
        }

        private void ShowDocument(string path, XmlEditor editor)
        {
            foreach (TabItem open in mTabs.Items)
            {
                // A path that is already open only selects its tab, so an editor never gets a
                // second set of handlers.
                if ((string)open.Tag == path)
                {
                    mTabs.SelectedItem = open;
                    return;
                }
            }

            editor.SelectionChanged += (sender, e) => mPod.SetCurrentPath(ElementPathAtCaret(editor));
            TabItem tab = new TabItem();
            tab.Header = Path.GetFileName(path);
            tab.Tag = path;
            tab.Content = editor;
            editor.TextChanged += (sender, e) =>
            {
                // Only the visible document refreshes the pod's parse data as it is typed in; a
                // hidden one is synced when OnDocumentSwitched shows it.
                if (mTabs.SelectedItem == tab)
                    mPod.SyncParseDataToCodeView(editor);
            };
            mTabs.Items.Add(tab);
            // Changing the selection raises SelectionChanged, so OnDocumentSwitched makes the new
            // document active and syncs the pod to it.
            mTabs.SelectedItem = tab;
        }

        private void OnDocumentSwitched(object sender, SelectionChangedEventArgs e)
        {
            TabItem tab = mTabs.SelectedItem as TabItem;
            // SelectionChanged is a routed event that also bubbles up from selectors inside a
            // tab's content, so only the TabControl's own change counts, and an empty selection
            // has nothing to sync.
            if (e.OriginalSource != mTabs || tab == null)
                return;

            string path = (string)tab.Tag;
            XmlEditor editor = (XmlEditor)tab.Content;
            TaskExecuter.SetActiveDocument(path);
            mPod.SyncToCodeView(editor, path);
            mPod.SyncParseDataToCodeView(editor);
            // Map and book files are told apart by extension alone, compared with case:
            // guide.ditamap passes true, while guide.DITAMAP and topic.xml pass false.
            mPod.EnableOnlyDitamapOrBookScope(path.EndsWith(".ditamap") || path.EndsWith(".book"));
        }

        // the elements from the root to the caret: /book/chapter/p
        private static string ElementPathAtCaret(XmlEditor editor)
        {
            // Holds the names of the elements open at the caret: a name is pushed at each start
            // tag and popped at each end tag, and empty elements never open. With the caret in the
            // text of <book><chapter><p>te|xt, book, chapter and p are open, giving
            // /book/chapter/p.
            List<string> elements = new List<string>();
            XmlReaderSettings settings = new XmlReaderSettings();
            // DOCTYPE declarations are skipped rather than rejected (the default settings throw on
            // them), and with no resolver nothing outside the text is loaded.
            settings.DtdProcessing = DtdProcessing.Ignore;
            settings.XmlResolver = null;
            try
            {
                using (XmlReader reader = XmlReader.Create(new StringReader(editor.Text), settings))
                {
                    IXmlLineInfo lineInfo = (IXmlLineInfo)reader;
                    while (reader.Read())
                    {
                        // the offset of the node's '<'
                        int offset = ((ITextView)editor.ActiveView).PositionToOffset(new TextPosition(lineInfo.LineNumber - 1, lineInfo.LinePosition - 2));
                        if (offset >= editor.CaretIndex)
                            break;
                        if (reader.NodeType == XmlNodeType.Element && !reader.IsEmptyElement)
                            elements.Add(reader.Name);
                        else if (reader.NodeType == XmlNodeType.EndElement)
                            elements.RemoveAt(elements.Count - 1);
                    }
                }
            }
            catch (XmlException)
            {
                // the path up to where the text stops being well-formed
            }
            // When no element is open the result is just "/", as when the caret is before the root
            // or past its end tag.
            return "/" + string.Join("/", elements);
        }
    }
}
