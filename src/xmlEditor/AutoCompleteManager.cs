/*
 * Provides XPath completion for a WPF TextBox. The text up to the caret is split into tokens and
 * checked for constructs the completer does not follow. It is then replayed delimiter by delimiter
 * to rebuild a stack of candidate schema node sets and a group of axis flags. After each replayed
 * step, ProcessListForPopup asks XPathStateData for the names reachable from the top node set and
 * installs them, with the XPath axes, as a new SimpleStaticDataProvider. TextChanged filters that
 * provider with the partial name after the last delimiter and shows the result in a drop-shadowed
 * popup at the caret. Keyboard and mouse handlers move the selection, and UpdateText splices the
 * chosen name into the text.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shapes;
using Microsoft.Windows.Themes;
using ActiproSoftware.Text.Parsing;
using ActiproSoftware.Text.Parsing.Implementation;
using FMInternal;
using Adobe.RES.XmlEditor;
using Adobe.WelteTia.XPathEvaluator.data.ValidXPathState;


namespace Adobe.WelteTia.XPathEvaluator
{
    /// <summary>
    /// Holds all parsing state in instance fields shared by the handlers below, so one instance
    /// serves one text box and every rebuild starts by clearing that state through clearOldContext.
    /// </summary>
    public class AutoCompleteManager
    {
        /// <summary>
        /// Win32 non-client button-down messages, sent for presses on a window's title bar or
        /// border; the hook procedures below close the popup when they arrive.
        /// </summary>
        private const int WM_NCLBUTTONDOWN = 0xA1;
        private const int WM_NCRBUTTONDOWN = 0xA4;

        /// <summary>
        /// Width of the shadow strip: reserved as the chrome's right and bottom margin, and added
        /// back when the popup is placed above the text box so that the shadow area overlaps the
        /// text box's top edge.
        /// </summary>
        private const int POPUP_SHADOW_DEPTH = 5;

        /// <summary>
        /// Height of one list row, measured once in Initialize from a temporary item; ShowPopup
        /// multiplies it by the row count to size the popup.
        /// </summary>
        private double _itemHeight;
        /// <summary>
        /// When true, ShowPopup keeps the popup's current Height instead of deriving one from the
        /// number of items.
        /// </summary>
        private bool _manualResized;

        /// <summary>
        /// Whole text-box text recorded each time PopulatePopupList shows a list.
        /// </summary>
        private string _textBeforeChangedByCode;
        /// <summary>
        /// Set by UpdateText while it rewrites the text, so TextBox_TextChanged ignores those edits
        /// instead of rebuilding the context from a half-written string.
        /// </summary>
        private bool _textChangedByCode;
        /// <summary>
        /// The text box being completed; left null by the parameterless constructor, in which case
        /// no handler is ever attached.
        /// </summary>
        private TextBox _textBox;
        /// <summary>
        /// Created in Initialize and null before it, which is why Disabled and clearOldContext test
        /// it before use.
        /// </summary>
        public System.Windows.Controls.Primitives.Popup _popup;
        private SystemDropShadowChrome _chrome;
        /// <summary>
        /// These template parts are looked up in GetInnerElementReferences; PreviewKeyDown reads
        /// the scroll bar's Value and ViewportSize for paging, and PopulatePopupList scrolls the
        /// viewer back to the top.
        /// </summary>
        private System.Windows.Controls.ListBox _listBox;
        private System.Windows.Controls.Primitives.ScrollBar _scrollBar;
        private System.Windows.Controls.Primitives.ResizeGrip _resizeGrip;
        private System.Windows.Controls.ScrollViewer _scrollViewer;


        #region Constructors, Private fields

        /// <summary>
        /// Provider filtered by TextBox_TextChanged. ProcessListForPopup replaces it on every
        /// replayed step, but TextChanged does nothing until a first provider has been assigned
        /// from outside.
        /// </summary>
        private IAutoCompleteDataProvider _dataProvider;
        private bool _disabled;

        private bool _asynchronous;
        private bool _autoAppend;
        /// <summary>
        /// True when the last key pressed in the text box was Delete or Backspace.
        /// </summary>
        private bool _supressAutoAppend;

        /// <summary>
        /// When false, PopulatePopupList closes the popup instead of showing candidates.
        /// </summary>
        private bool _autoPrompt;

        /// <summary>
        /// Passed to the provider's GetItems together with the filter text.
        /// </summary>
        private bool _appendAxes;

        /// <summary>
        /// Which side of the text box the popup was last placed on; the PopupOnTop setter adjusts
        /// the scroll bar margin when this changes.
        /// </summary>
        bool _popupOnTop = true;

        /// <summary>
        /// Stack of node sets, one per replayed step, interleaved with one-node marker sets whose
        /// node Value is "[" or "(". A marker is recognized by being a set of size one with that
        /// Value. The bottom level holds the document root pushed for the leading slash.
        /// </summary>
        private Stack<HashSet<IAstNode>> contextStack;
        /// <summary>
        /// Nodes collected for the step being replayed; pushInStack pushes a copy of them, so
        /// emptying this list later leaves the pushed level intact.
        /// </summary>
        private List<IAstNode> contextNodeList;
        /// <summary>
        /// Snapshot of contextNodeList taken at the start of each XPathAutoPrompt call;
        /// clearHashSets empties it at the end of ProcessListForPopup.
        /// </summary>
        private HashSet<IAstNode> prevContextNodeList;
        /// <summary>
        /// Last result of findAllDescendantsWrapper kept by the parent, ancestor and default
        /// branches of ProcessListForPopup; clearOldContext empties it.
        /// </summary>
        private HashSet<IAstNode> allDescendantsList = null;
        /// <summary>
        /// Tokens of the prefix being replayed. secondLastToken and handleAxis index it from the
        /// end, so XPathAutoPrompt must set it before any handler runs.
        /// </summary>
        private string[] tokenList;
        /// <summary>
        /// Name whose tree nodes were last added to the context by a name lookup.
        /// </summary>
        private string selfNodeName;
        /// <summary>
        /// Screen X of the caret, computed at the end of ProcessListForPopup and used by ShowPopup
        /// as the popup's HorizontalOffset.
        /// </summary>
        private double popupHorizOffset;
        /// <summary>
        /// Result of the last trigger test in XPathAutoPromptProcessing.
        /// </summary>
        private bool refreshAutoPrompt;
        /// <summary>
        /// allDescendants is raised when "//" is replayed. ProcessListForPopup copies it into
        /// prevAllDescendants and clears it, so the next step knows the previous one was a
        /// descendant step. handleAxis raises the show* flags from the axis named before "::", and
        /// each is reset by the ProcessListForPopup branch that consumes it.
        /// </summary>
        private bool prevAllDescendants, allDescendants,
            allDescendantAttrs, showOnlyChildren, showOnlyParent, showAncestors, showSelf, showFollowing,
            showOnlySelf, showFollowingSibling, showPrecedingSibling, showPreceding, showOnlyAttributes, showDescendants;
        /// <summary>
        /// Tree nodes for every name offered in the last list. A following "*" step uses them as
        /// its context, since a wildcard stands for any of those names.
        /// </summary>
        private List<IAstNode> prevPopupList = new List<IAstNode>();
        /// <summary>
        /// Set when inserting an axis produced no candidates and the popup was closed.
        /// </summary>
        public bool popupJustClosed;

        /// <summary>
        /// Set when TextBox_TextChanged cannot rebuild a context, meaning the expression is outside
        /// what the completer follows.
        /// </summary>
        public bool newContextReq;

        /// <summary>
        /// Guards against attaching twice, because Loaded fires again whenever the text box
        /// re-enters the visual tree.
        /// </summary>
        private bool attached;
        /// <summary>
        /// Dictionary loaded from the component XAML and merged into the text box resources;
        /// Initialize reads the list box styles and item template from it.
        /// </summary>
        public ResourceDictionary myResourceDictionary;
        public ResourceDictionary myNewResourceDictionary;


        #endregion

        #region Public methods

        #region Constructors

        /// <summary>
        /// Leaves the manager unattached: there is no text box and no handler is registered.
        /// </summary>
        public AutoCompleteManager()
        {
        }

        public AutoCompleteManager(TextBox textBox)
        {
            _textBox = textBox;
            // Attachment waits for Loaded because Initialize needs the text box inside a window:
            // it opens a popup and reads the window's HwndSource.
            _textBox.Loaded += textbox_Loaded;
        }


        void textbox_Loaded(object sender, RoutedEventArgs e)
        {
            if (!attached)
            {
                AttachTextBox();
                attached = true;
            }
        }

        /// <summary>
        /// Loads the XAML dictionary and then builds the popup. Clearing MergedDictionaries first
        /// drops any dictionaries already merged into the text box, so this one is the only merged
        /// dictionary afterwards.
        /// </summary>
        void AttachTextBox()
        {
            myResourceDictionary = new ResourceDictionary();
            if (!(myResourceDictionary["AcTb_ListBoxStyle"] is Style))
            {
                // get the resource
                Uri resourceLocater = new Uri("/XPathEvaluator;component/Dictionary1.xaml", UriKind.Relative);
                // Setting Source loads the XAML compiled into the XPathEvaluator assembly and
                // fills the dictionary with its styles and templates.
                myResourceDictionary.Source = resourceLocater;
                _textBox.Resources.MergedDictionaries.Clear();
                _textBox.Resources.MergedDictionaries.Add(myResourceDictionary);
            }
            try
            {
                // This is the text box itself; its IsLoaded decides whether Initialize runs now or
                // on the next Loaded event.
                TextBox OwnerWindow = _textBox;
                if (OwnerWindow.IsLoaded)
                {
                    // If window has been loaded then the Initialize method can be called.
                    Initialize();
                }
                else
                {
                    // Pospone Initialize method call until window has been rendered for the first time.
                    OwnerWindow.Loaded += new RoutedEventHandler(OwnerWindow_Loaded);
                }
            }
            catch (NullReferenceException)
            {
                // This exception is simple to be thrown if the TextBox is not loaded
            }
        }
        /// <summary>
        /// Closes the popup when the window moves, because the popup sits at fixed screen offsets
        /// and would otherwise stay where it was.
        /// </summary>
        private void OwnerWindow_LocationChanged(object sender, EventArgs e)
        {
            this._popup.IsOpen = false;
        }
        /// <summary>
        /// Deferred Initialize for a text box that was not yet loaded when AttachTextBox ran.
        /// </summary>
        private void OwnerWindow_Loaded(object sender, RoutedEventArgs e)
        {
            Initialize();
        }

        private void popUp_PreviewLostKeyboardFocus(object sender, MouseButtonEventHandler value)
        {
        }
        /// <summary>
        /// Builds the popup, measures one row, collects template parts and hooks events. The order
        /// matters: the template parts can only be found after the list box has been laid out
        /// inside an opened popup, and the event hookup needs the text box to be in a window.
        /// </summary>
        void Initialize()
        {
            #region 1. Initialize elements for popup

            _listBox = new ListBox();
            // Placeholder row used only to measure the height of one item; it is removed again
            // once _itemHeight has been read.
            ListBoxItem li = new ListBoxItem { Content = new itemAndImage("TEMP_ITEM_FOR_MEASUREMENT", "Icons/attribute.png") };
            _listBox.Items.Add(li);
            // Keeps keyboard focus in the text box, whose PreviewKeyDown handler drives list
            // navigation.
            _listBox.Focusable = false;
            //style
            _listBox.Style = myResourceDictionary["AcTb_ListBoxStyle"] as Style;
            _listBox.ItemTemplate = (DataTemplate)myResourceDictionary["ListBoxItemDT"];
            _listBox.ItemContainerStyle = myResourceDictionary["AcTb_ListBoxItemStyle"] as Style;

            _chrome = new SystemDropShadowChrome();
            // The chrome draws its shadow in this margin, so the list itself ends
            // POPUP_SHADOW_DEPTH short of the popup's right and bottom edges.
            _chrome.Margin = new Thickness(0, 0, POPUP_SHADOW_DEPTH, POPUP_SHADOW_DEPTH);
            _chrome.Child = _listBox;

            _popup = new System.Windows.Controls.Primitives.Popup();
            _popup.SnapsToDevicePixels = true;
            _popup.AllowsTransparency = true;
            // Opens far below the primary screen so the measurement row is laid out without being
            // seen; ShowPopup sets the real offset later.
            _popup.VerticalOffset = SystemParameters.PrimaryScreenHeight + 100;

            _popup.Child = _chrome;
            _popup.Width = 220;
            _popup.IsOpen = true;
            // With StaysOpen false, WPF closes the popup when the mouse is pressed outside it.
            _popup.StaysOpen = false;

            #endregion

            #region 2. Initialize other elements
            // Read after the popup was opened, since the row's ActualHeight comes from the layout
            // done for the open popup.
            _itemHeight = li.ActualHeight;
            _listBox.Items.Clear();

            // Only now, with the list box laid out, has its template been applied so that named
            // parts can be found.
            GetInnerElementReferences();

            SetupEventHandlers();

            #endregion
        }
        void GetInnerElementReferences()
        {
            // Expects the list box template to contain an element named Border whose child is the
            // ScrollViewer, and the viewer's template to define ResizeGrip and
            // PART_VerticalScrollBar; a missing name leaves a null that throws on later use.
            _scrollViewer = ((_listBox.Template.FindName("Border", _listBox) as Border).Child) as ScrollViewer;
            _resizeGrip = _scrollViewer.Template.FindName("ResizeGrip", _scrollViewer) as ResizeGrip;
            _scrollBar = _scrollViewer.Template.FindName("PART_VerticalScrollBar", _scrollViewer) as ScrollBar;
        }
        /// <summary>
        /// Reshapes the resize grip's triangle to the system vertical scroll bar width w: the
        /// figure's start point gets X = w, the first polyline point gets Y = w and the second
        /// becomes (w, w). The geometry is cloned with CloneCurrentValue because a Freezable taken
        /// from a template may be frozen; the edited clone is assigned back to the path. Assumes
        /// one figure whose first segment is a PolyLineSegment with at least two points.
        /// </summary>
        void UpdateGripVisual()
        {
            // Update the triangle to match the SystemParameters
            double VerticalScrollBarWidth = System.Windows.SystemParameters.VerticalScrollBarWidth;
            Path prl_RG_TRIANGLE = _resizeGrip.Template.FindName("RG_TRIANGLE", _resizeGrip) as Path;
            PathGeometry prl_geom = prl_RG_TRIANGLE.Data as PathGeometry;
            prl_geom = prl_geom.CloneCurrentValue();
            PathFigure pf = prl_geom.Figures[0];
            Point pt = pf.StartPoint;
            pt.X = VerticalScrollBarWidth;
            pf.StartPoint = pt;
            PolyLineSegment ps = pf.Segments[0] as PolyLineSegment;
            pt = ps.Points[0];
            pt.Y = VerticalScrollBarWidth;
            ps.Points[0] = pt;
            pt = ps.Points[1];
            pt.X = pt.Y = VerticalScrollBarWidth;
            ps.Points[1] = pt;
            prl_RG_TRIANGLE.Data = prl_geom;
        }
        /// <summary>
        /// Window hook that closes the popup on a non-client left press. It returns zero without
        /// setting handled, so the window still processes the message as usual.
        /// </summary>
        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            switch (msg)
            {
                case WM_NCLBUTTONDOWN:
                    {
                        this._popup.IsOpen = false;
                        break;
                    }
            }
            return IntPtr.Zero;
        }

        /// <summary>
        /// Must run once the text box is shown in a window, otherwise FromVisual returns null and
        /// reading Handle throws. Text and key events drive parsing and navigation; the three list
        /// box mouse handlers give hover-to-select and click-to-insert.
        /// </summary>
        void SetupEventHandlers()
        {
            HwndSource hwndSource2 = (HwndSource)PresentationSource.FromVisual(_textBox);
            IntPtr h = hwndSource2.Handle;

            _textBox.TextChanged += new TextChangedEventHandler(TextBox_TextChanged);
            _textBox.PreviewKeyDown += new KeyEventHandler(TextBox_PreviewKeyDown);

            _listBox.PreviewMouseLeftButtonDown += new MouseButtonEventHandler(ListBox_PreviewMouseLeftButtonDown);
            _listBox.MouseLeftButtonUp += new MouseButtonEventHandler(ListBox_MouseLeftButtonUp);
            _listBox.PreviewMouseMove += new MouseEventHandler(ListBox_PreviewMouseMove);
        }

        /// <summary>
        /// Returns the index of the last delimiter among / [ ] ( ) space and |, or -1 when there is
        /// none. For "::" it returns the index of the second colon, so in every case the text after
        /// the delimiter starts at the returned index plus one. Example: "/a/b[c" gives 4, the
        /// bracket; "/child::x" gives 7, the second colon.
        /// </summary>
        int findLastIndexOfLastDelimiter(string text)
        {
            int lastDelimIndex, currentIndex;
            lastDelimIndex = currentIndex = -1;

            lastDelimIndex = text.LastIndexOf('/');

            currentIndex = text.LastIndexOf('[');
            if (lastDelimIndex < currentIndex)
                lastDelimIndex = currentIndex;

            currentIndex = text.LastIndexOf(']');
            if (lastDelimIndex < currentIndex)
                lastDelimIndex = currentIndex;

            currentIndex = text.LastIndexOf('(');
            if (lastDelimIndex < currentIndex)
                lastDelimIndex = currentIndex;

            currentIndex = text.LastIndexOf(')');
            if (lastDelimIndex < currentIndex)
                lastDelimIndex = currentIndex;

            currentIndex = text.LastIndexOf(' ');
            if (lastDelimIndex < currentIndex)
                lastDelimIndex = currentIndex;

            currentIndex = text.LastIndexOf("::");
            // The pair is treated as one delimiter ending at its second colon; the "|" test below
            // compares against this adjusted index.
            if (lastDelimIndex < currentIndex)
                lastDelimIndex = currentIndex + 1;

            currentIndex = text.LastIndexOf("|");
            if (lastDelimIndex < currentIndex)
                lastDelimIndex = currentIndex;

            return lastDelimIndex;
        }

        /// <summary>
        /// Tests the same delimiters in the same order as findLastIndexOfLastDelimiter, and
        /// whenever one lies past the running maximum, the old maximum becomes the second-last.
        /// Example: "/a/attribute::" finds the slash at 2 and then "::" at 12, so the result is 2
        /// and the step name starts at 3. The result stays -1 when nothing after the slash search
        /// moves the maximum.
        /// </summary>
        int findIndexOfSecondLastDelimiter(string text)
        {
            int cIndex, secondLastDelimIndex, lastDelimIndex;
            secondLastDelimIndex = lastDelimIndex = cIndex = -1;

            lastDelimIndex = text.LastIndexOf('/');

            cIndex = text.LastIndexOf('[');
            if (lastDelimIndex < cIndex)
            {
                secondLastDelimIndex = lastDelimIndex;
                lastDelimIndex = cIndex;
            }

            cIndex = text.LastIndexOf(']');
            if (lastDelimIndex < cIndex)
            {
                secondLastDelimIndex = lastDelimIndex;
                lastDelimIndex = cIndex;
            }
            cIndex = text.LastIndexOf('(');
            if (lastDelimIndex < cIndex)
            {
                secondLastDelimIndex = lastDelimIndex;
                lastDelimIndex = cIndex;
            }

            cIndex = text.LastIndexOf(')');
            if (lastDelimIndex < cIndex)
            {
                secondLastDelimIndex = lastDelimIndex;
                lastDelimIndex = cIndex;
            }

            cIndex = text.LastIndexOf(' ');
            if (lastDelimIndex < cIndex)
            {
                secondLastDelimIndex = lastDelimIndex;
                lastDelimIndex = cIndex;
            }
            cIndex = text.LastIndexOf("::");
            if (lastDelimIndex < cIndex)
            {
                secondLastDelimIndex = lastDelimIndex;
                lastDelimIndex = cIndex + 1;
            }

            cIndex = text.LastIndexOf("|");
            if (lastDelimIndex < cIndex)
            {
                secondLastDelimIndex = lastDelimIndex;
                lastDelimIndex = cIndex;
            }

            return secondLastDelimIndex;
        }


        /// <summary>
        /// Parses the input text and extracts the part of the xpath up until the last delimiter
        /// </summary>
        /// <param name="text"></param>
        string ParseInputText(string text)
        {
            // Input is empty, nothing to do here.
            if (string.IsNullOrEmpty(text))
                return text;

            // The text after the last delimiter is the partial name being typed. Example: "/a/b[c"
            // yields "c"; "/a/" yields an empty string, which the data provider then receives as
            // the filter.
            int lastDelimIndex = findLastIndexOfLastDelimiter(text);

            // Without any delimiter, the whole text is the partial name.
            if (lastDelimIndex == -1)
                return text;

            return text.Substring(lastDelimIndex + 1);
        }
        #endregion
        #endregion

        #region Private and UI handler methods
        
        /// <summary>
        /// Classification of the token just before the delimiter being replayed, as returned by
        /// secondLastToken; the handlers switch on it to decide how the previous step shapes the
        /// new context.
        /// </summary>
        enum tokens {
            forwardSlash,
            openBracket,
            closeBracket,
            doubleColon,
            openParenthesis,
            closeParenthesis,
            space,
            asterisk,
            doubleDot,
            dot,
            and,
            or,
            intersect,
            except,
            plus,
            minus,
            multiply,
            none            
        }

        /// <summary>
        /// Decides whether the trailing one or two characters end a step that needs a new list:
        /// true for "::" and for any of / ( ) space | [ ] * + -, false otherwise. A single ':'
        /// counts only when the character before it is also ':'. Example: "b/" gives true, "a:"
        /// gives false.
        /// </summary>
        private bool RefreshAutoPrompt(string triggerTest)
        {
            char lastChar = triggerTest[triggerTest.Length - 1];

            switch (lastChar)
            {
                case ':':
                    if (triggerTest.Length < 2)
                        return false;
                    {
                        char secondLastChar = triggerTest[triggerTest.Length - 2];
                        return secondLastChar == ':' ? true : false;
                    }
                case '/':
                case '(':
                case ')':
                case ' ':
                case '|':
                case '[':
                case ']':
                case '*':
                case '+':
                case '-':
                    return true;
                default:
                    break;
            }

            return false;
        }

        /// <summary>
        /// Classifies the token before the last one in tokenList. The last token is the delimiter
        /// being replayed, so this is what preceded it. It needs at least two tokens; with fewer
        /// the index is out of range and the exception reaches the catch in XPathAutoPrompt. Word
        /// tokens are compared without case, '|' and "or" both map to or, and anything else, such
        /// as an element name, maps to none.
        /// </summary>
        private tokens secondLastToken()
        {
            string lastElemName = tokenList[tokenList.Length-2];

            if(lastElemName == "/")
                 return tokens.forwardSlash;

            if(lastElemName == "]")
                 return tokens.closeBracket;

            if(string.Compare(lastElemName, "[", true) == 0)
                return tokens.openBracket;

            if(lastElemName == "(")
                 return tokens.openParenthesis;

            if(lastElemName == ")")
                 return tokens.closeParenthesis;

            if(string.Compare(lastElemName, ".",  true) == 0)
                return tokens.dot;

            if(string.Compare(lastElemName, "..",  true) == 0)
                return tokens.doubleDot;

            if(string.Compare(lastElemName, "*",  true) == 0)
                return tokens.asterisk;

            if(string.Compare(lastElemName, "and",  true) == 0)
                return tokens.and;

            if(string.Compare(lastElemName, "|",  true) == 0 || string.Compare(lastElemName, "or",  true) == 0)
                return tokens.or;

            if(lastElemName == "+")
                return tokens.plus;

            if(lastElemName == "-")
                return tokens.minus;

            if(string.Compare(lastElemName, "intersect", true) == 0)
                return tokens.intersect;

            if(string.Compare(lastElemName, "except", true) == 0)
                return tokens.except;

            if(string.Compare(lastElemName, " ", true) == 0)
                return tokens.space;

            return tokens.none;
        }

        /// <summary>
        /// Pushes a copy of contextNodeList as the next level. A missing or empty list pushes
        /// nothing, so a step that found no nodes leaves the previous level on top.
        /// </summary>
        private void pushInStack()
        {
            if (contextNodeList == null || contextNodeList.Count == 0)
                return;

            HashSet<IAstNode> newStackElement = new HashSet<IAstNode>(contextNodeList);
                    contextStack.Push(newStackElement);
        }

        /// <summary>
        /// Adds the node that stands for the parent of elemName and reports whether anything was
        /// added. The compilation unit maps to the dummy ancestor node; a node without a parent
        /// adds nothing and returns false; an "Attributes" node adds its direct parent; any other
        /// node adds its grandparent when it has one and its parent otherwise. The ".." cases use
        /// this to move the context up.
        /// </summary>
        private bool addParentToContextNodeList(IAstNode elemName)
        {            
            if (elemName.Value == "CompilationUnit")
            {
                contextNodeList.Add(XPathStateData.findDummyAncestorNode());
                return true;
            }
            if (elemName.Parent == null)
                return false;
            if (elemName.Value == "Attributes")
            {
                contextNodeList.Add((elemName.Parent));
                return true;
            }
            if (elemName.Parent.Parent != null)
                contextNodeList.Add((elemName.Parent.Parent));
            else
                contextNodeList.Add((elemName.Parent));

            return true;
        }

        /// <summary>
        /// Updates the context for a prefix ending in '/'. A second slash ("//") only raises the
        /// descendant flags and leaves the stack alone. The leading slash creates the stack with
        /// the document root. Otherwise the token before the slash decides the new level: a name's
        /// tree nodes, parents for "..", the nodes behind the last list for "*", and a ')' is
        /// rejected. Returns false when the step cannot be followed.
        /// </summary>
        bool handleForwardSlash(char secondLastChar, bool unitLength)
        {
            if (!unitLength)
            {
                switch (secondLastChar)
                {
                    case '/':
                        // In ProcessListForPopup's default branch, allDescendants makes the next
                        // list contain every descendant name of the top level, attributes
                        // included.
                        allDescendants = allDescendantAttrs = true;
                        return true;
                }
            }
            // The stack is null only after clearOldContext, so this is the leading slash of an
            // absolute path.
            if (contextStack == null)
            {
                contextStack = new Stack<HashSet<IAstNode>>();
                contextNodeList = new List<IAstNode>();
                contextNodeList.Add(XPathStateData.findDocumentRootNode());
                pushInStack();
            }
            else
            { 
                bool pushElementInStack = true;

                tokens secLastToken = secondLastToken();
                switch(secLastToken)
                {
                    // A slash right after ')' is a step the completer does not follow, so the
                    // rebuild stops.
                    case tokens.closeParenthesis:
                        return false;
                    // After ']', handleCloseBracket has already popped back to the level before
                    // the predicate; after these tokens the top level stays the context and
                    // nothing new is pushed.
                    case tokens.closeBracket:
                    case tokens.dot:
                    case tokens.or:
                    case tokens.plus:
                    case tokens.minus:
                        pushElementInStack = false;
                        break;
                    case tokens.doubleDot:
                        // last top element not picked, use the hash saved for the prev one here
                        HashSet<IAstNode> hashSetDotDot = contextStack.Peek();
                        // When the step before ".." was a descendant step, the context may be any
                        // descendant of the top nodes, so parents of every descendant are added as
                        // well as parents of the top nodes; attribute containers are skipped.
                        if (prevAllDescendants)
                        {
                            foreach (IAstNode elemName in hashSetDotDot)
                            {
                                if (elemName.Value == "Attributes")
                                    continue;
                                HashSet<IAstNode> allDescs = XPathStateData.findAllDescendantsWrapper(elemName);
                                if (allDescs != null)
                                    foreach (IAstNode elemChild in allDescs)
                                    {
                                        if (elemChild.Value == "Attributes")
                                           continue;
                                        addParentToContextNodeList(elemChild);
                                    }
                                addParentToContextNodeList(elemName);

                                if (allDescs != null)
                                {
                                    allDescs.Clear();
                                    allDescs.TrimExcess();
                                }
                            }
                        }
                        else
                        {                        
                            foreach (IAstNode elemName in hashSetDotDot)
                            {
                                if(addParentToContextNodeList(elemName))
                                    pushElementInStack = true;
                            }
                        }
                        break;
                    // A wildcard step stands for any name offered in the last list, so those
                    // names' nodes become the context, leaving out attribute containers; with an
                    // empty previous list the dummy ancestor node is used instead.
                    case tokens.asterisk:
                        foreach (IAstNode listElem in prevPopupList)
                        {
                            if (listElem.Value == "Attributes")
                                continue;
                            contextNodeList.Add(listElem);
                        }
                        if(prevPopupList.Count == 0)
                            contextNodeList.Add(XPathStateData.findDummyAncestorNode());
                        break;
                    // A slash right after '[' or a space inside an open predicate starts an
                    // absolute path, so the document root becomes the context. Outside a predicate
                    // nothing is added, and the push below does nothing because the list is empty.
                    case tokens.openBracket:
                    case tokens.space:
                         if (unbalancedSymbolInContextStack("["))
                            // end of the list and unbalanced [
                            contextNodeList.Add(XPathStateData.findDocumentRootNode());
                        break;
                    // A plain name: its tree nodes become the context and it becomes selfNodeName.
                    // An unknown name returns false, which stops the whole rebuild in
                    // BuildNewContext.
                    case tokens.none:
                        List<IAstNode> treeNodesForName = XPathStateData.findTreeNodeWrapper(tokenList[tokenList.Length - 2]);
                        // found the name
                        if (treeNodesForName == null || treeNodesForName.Count == 0)
                            return false;

                        foreach (IAstNode elem in treeNodesForName)
                        {
                            contextNodeList.Add(elem);
                        }
                        selfNodeName = tokenList[tokenList.Length - 2];
                        break;
                    default:
                        break;
                }

                if (pushElementInStack)
                    pushInStack();
            }
            return true;
        }


        /// <summary>
        /// Pushes a one-node set whose Value is the symbol, marking where a predicate or group
        /// opened; the close handlers and popContextStackUntil pop back to this marker.
        /// </summary>
        void addSymbolElementToContextStack(string symbol)
        {
            DefaultAstNode newElem = new DefaultAstNode();
            HashSet<IAstNode> newStackElement = new HashSet<IAstNode>();
            newElem.Value = symbol;
            newStackElement.Add(newElem);
            contextStack.Push(newStackElement);

        }
        /// <summary>
        /// Opens a predicate: pushes the context the predicate applies to, then a "[" marker above
        /// it. The token before '[' picks that context: a name's tree nodes, the immediate children
        /// of the top level after "*", or nothing new after ']' or a space. A ')' before '['
        /// returns false.
        /// </summary>
        bool handleOpenBracket()
        {
            bool pushElementInStack = true;
            tokens secLastToken = secondLastToken();
            switch (secLastToken)
            {
                // "/[" raises the descendant flag. No nodes are added, so the push below does
                // nothing and only the marker is pushed.
                case tokens.forwardSlash:
                    allDescendants = true;
                    break;
                case tokens.closeBracket:                
                case tokens.space:
                    pushElementInStack = false;
                    break;
                // A wildcard before '[' stands for every child of the top level, so those children
                // become the predicate's context; attribute containers are skipped.
                case tokens.asterisk:
                    HashSet<IAstNode> hsetAsterisk = contextStack.Peek();
                    foreach (IAstNode asteriskElem in hsetAsterisk)
                    {
                        if (asteriskElem.Value == "Attributes")
                            continue;
                        HashSet<IAstNode> immChildren = XPathStateData.findImmediateChildren(asteriskElem);
                        if (immChildren != null)
                            foreach (IAstNode child in immChildren)
                            {
                                contextNodeList.Add(child);
                            }
                        if (immChildren != null)
                        {
                            immChildren.Clear();
                            immChildren.TrimExcess();
                        }
                    }
                    break;
                // An or token is looked up by its literal text, the same way as a name.
                case tokens.or:
                case tokens.none: //(not keyword)
                    List<IAstNode> treeNodesForName = XPathStateData.findTreeNodeWrapper(tokenList[tokenList.Length - 2]);
                    // found the name
                    if (treeNodesForName == null || treeNodesForName.Count == 0)
                        return false;

                    foreach (IAstNode elem in treeNodesForName)
                    {
                        contextNodeList.Add(elem);
                    }
                    selfNodeName = tokenList[tokenList.Length - 2];
                    break;
                // These leave the node list empty, so only the marker is pushed.
                case tokens.openBracket:
                case tokens.doubleColon:
                case tokens.openParenthesis:
                    break;               
                case tokens.closeParenthesis:
                    /* syntax error */
                    return false;
                default:
                    break;
            }
            if (pushElementInStack)
                pushInStack();

            addSymbolElementToContextStack("[");

            return true;
        }

        /// <summary>
        /// Opens a parenthesised group by pushing a "(" marker; ')' or '*' right before '(' return
        /// false. disableAutoPrompt has already rejected a '(' that follows a non-delimiter token,
        /// so here the token before it is a delimiter.
        /// </summary>
        bool handleOpenParenthesis()
        {
            bool pushElementInStack = true;
            tokens secLastToken = secondLastToken();
            switch (secLastToken)
            {
                case tokens.forwardSlash:
                case tokens.closeBracket:
                case tokens.space:
                case tokens.or:
                case tokens.plus:
                case tokens.minus:
                    pushElementInStack = false;
                    break;
                case tokens.intersect:
                case tokens.except:
                case tokens.multiply:
                    break;
               case tokens.openBracket:
               case tokens.doubleColon:
                case tokens.openParenthesis:
                    break;
                case tokens.none: 
                    break;
                case tokens.closeParenthesis:
                case tokens.asterisk:
                    return false;
                default:
                    break;
            }

            if (pushElementInStack)
                pushInStack();

            addSymbolElementToContextStack("(");

            return true;
        }

        /// <summary>
        /// Walks the stack from top to bottom, the order in which a Stack enumerates, and assigns
        /// selfNodeName from every one-node set that is not a bracket or parenthesis marker. The
        /// last assignment therefore comes from the lowest such level.
        /// </summary>
        private void updateSelfNodeName()
        {
            foreach (HashSet<IAstNode> hashSet in contextStack)
            {
                if (hashSet.Count == 1)
                    foreach (IAstNode elemName in hashSet)
                    {
                        if (elemName.Value != "[" && elemName.Value != "]" && elemName.Value != "(" && elemName.Value != ")")
                            selfNodeName = elemName.Value;
                        break;
                    }
            }

        }

        /// <summary>
        /// Closes a predicate by popping levels until the "[" marker has been popped too, which
        /// leaves the level pushed before the '[' on top. Returns false if the stack runs out
        /// first, which happens for a ']' without a matching '['. Each popped set was created by
        /// pushInStack or addSymbolElementToContextStack, so emptying it affects nothing else.
        /// </summary>
        bool handleCloseBracket()
        {
            HashSet<IAstNode> topElem;
            while (contextStack.Count != 0)
            {
                topElem = contextStack.Pop();
                // A set with more than one node cannot be a marker, so it is discarded without
                // inspection.
                if (topElem.Count > 1)
                {
                    topElem.Clear();
                    topElem.TrimExcess();
                    continue;
                }

                // A one-node set that is not "[" is discarded as well, so a ']' also closes any
                // "(" still open inside the predicate.
                foreach (IAstNode elemName in topElem)
                {
                    if (elemName.Value == "[")
                    {
                        topElem.Clear();
                        topElem.TrimExcess();

                        // no self node name updation needed, can be handled by the parse function itself
                        return true;
                    }
                }
                if (topElem != null)
                {
                    topElem.Clear();
                    topElem.TrimExcess();
                }
            }
            // this will happen when there are unbalanced ]
            // never go here!!! - invalid xpath
            return false;
        }       

        /// <summary>
        /// Same unwinding as handleCloseBracket, stopping after the "(" marker; returns false for a
        /// ')' without a matching '('.
        /// </summary>
        bool handleCloseParenthesis()
        {
            HashSet<IAstNode> topElem;
            while (contextStack.Count != 0)
            {
                topElem = contextStack.Pop();
                if (topElem.Count > 1)
                {
                    topElem.Clear();
                    topElem.TrimExcess();
                    continue;
                }

                foreach (IAstNode elemName in topElem)
                {
                    if (elemName.Value == "(")
                    {
                        topElem.Clear();
                        topElem.TrimExcess();

                        return true;
                    }
                }
                if (topElem != null)
                {
                    topElem.Clear();
                    topElem.TrimExcess();
                }
            }
            // never go here!!! - invalid xpath
            return false;
        }

        /// <summary>
        /// Operators after which a space starts a new operand: and, or (including '|'), intersect,
        /// except, + and -.
        /// </summary>
        bool matchesKeywordList(tokens delim)
        {
            switch (delim)
            {                
                case tokens.and:
                case tokens.or:
                case tokens.intersect:
                case tokens.except:
                case tokens.plus:
                case tokens.minus:
                    return true;

                default: return false;
            }
        }

        /// <summary>
        /// Reports whether a marker for symbol is still on the stack, meaning it was opened and not
        /// yet closed. Only sets of size one are inspected, and only their single node is compared,
        /// case-sensitively.
        /// </summary>
        bool unbalancedSymbolInContextStack(string symbol)
        {
            foreach (HashSet<IAstNode> hashSet in contextStack)
            {
                if (hashSet.Count <= 1)
                    foreach (IAstNode elemName in hashSet)
                    {
                        if (string.Compare(elemName.Value, symbol) == 0)
                            return true;
                        break;
                    }
            }
            return false;
        }

        /// <summary>
        /// Unwinds the stack after an operator that ends an operand. For "Root" it pops down to the
        /// bottom level, the document root pushed for the leading slash. Otherwise it pops until
        /// the one-node set whose Value equals symbol and pushes that marker back, so the group
        /// stays open and the next operand starts right above it. If the symbol is not found, the
        /// stack ends up empty.
        /// </summary>
        void popContextStackUntil(string symbol)
        {
            HashSet<IAstNode> topElem;
            if (symbol == "Root")
            {
                // Needs at least one level: on an empty stack Pop throws, and the catch in
                // XPathAutoPrompt turns that into a failed step.
                while (contextStack.Count != 1)
                {
                    topElem = contextStack.Pop();

                    if (topElem != null)
                    {
                        topElem.Clear();
                        topElem.TrimExcess();
                    }
                }
                return;
            }

            // find "symbol" in context statck 
            while (contextStack.Count != 0)
            {
                topElem = contextStack.Pop();
                if (topElem.Count > 1)
                {
                    topElem.Clear();
                    topElem.TrimExcess();
                    continue;
                }

                foreach (IAstNode elemName in topElem)
                {
                    if (string.Compare(elemName.Value, symbol, false) == 0)
                    {
                        // put it back and return
                        contextStack.Push(topElem);
                        return;
                    }
                }
                if (topElem != null)
                {
                    topElem.Clear();
                    topElem.TrimExcess();
                }
            }

        }

        /// <summary>
        /// Handles a prefix ending in a space. After an operator such as "and" or "+", the next
        /// operand starts afresh, so the stack is unwound to the nearest open '(' if one exists
        /// anywhere on the stack, otherwise to the nearest open '[', otherwise to the root. Any
        /// other space ends a step, and the token before it shapes the new level much as in
        /// handleForwardSlash.
        /// </summary>
        bool handleSpace()
        {
            bool pushElementInStack = true;

            if (matchesKeywordList(secondLastToken()))
            {
               // Analyze all the stack - 
               // continue popping the stack until we hit parenthesis '('
               // or square braces '['
                if (unbalancedSymbolInContextStack("("))
                    popContextStackUntil("(");
                else if (unbalancedSymbolInContextStack("["))
                    popContextStackUntil("[");
                else
                    popContextStackUntil("Root");
            }
            else
            {
                tokens secLastToken = secondLastToken();
                switch (secLastToken)
                {
                    // "/ " and two spaces change no nodes: the descendant flag is restored from
                    // the previous step and no level is pushed.
                    case tokens.forwardSlash:                   
                    case tokens.space:
                        allDescendants = prevAllDescendants;
                        pushElementInStack = false;
                        break;
                    case tokens.closeBracket:
                        pushElementInStack = false;
                        break;
                    // After ')' or '.', the top level already is the context.
                    case tokens.closeParenthesis:
                    case tokens.dot:
                        pushElementInStack = false;
                        break;
                    case tokens.doubleDot:
                        // Same parent lookup as in the ".." case of handleForwardSlash.
                        HashSet<IAstNode> hashSetDotDot = contextStack.Peek();
                        if (prevAllDescendants)
                        {
                           
                            foreach (IAstNode elemName in hashSetDotDot)
                            {
                                if (elemName.Value == "Attributes")
                                     continue;
                                HashSet<IAstNode> allDescs = XPathStateData.findAllDescendantsWrapper(elemName);
                                if (allDescs != null)
                                    foreach (IAstNode elemChild in allDescs)
                                    {
                                        if (elemChild.Value == "Attributes")
                                            continue;
                                        addParentToContextNodeList(elemChild);
                                    }
                                addParentToContextNodeList(elemName);

                                if (allDescs != null)
                                {
                                    allDescs.Clear();
                                    allDescs.TrimExcess();
                                }
                            }
                        }
                        else
                        {
                            // last top element not picked, use the hash saved for the prev one here
                            foreach (IAstNode elemName in hashSetDotDot)
                            {
                                if (addParentToContextNodeList(elemName))
                                    pushElementInStack = true;
                            }
                        }
                        break;
                    // Same wildcard handling as in handleForwardSlash: the nodes behind the last
                    // list, or the dummy ancestor when it was empty.
                    case tokens.asterisk:
                        foreach (IAstNode listElem in prevPopupList)
                        {
                            if (listElem.Value == "Attributes")
                                continue;
                            contextNodeList.Add(listElem);
                        }
                        if (prevPopupList.Count == 0)
                            contextNodeList.Add(XPathStateData.findDummyAncestorNode());
                        break;
                    case tokens.openBracket:
                        // A space right after '[' inside an open predicate makes the document root
                        // the context.
                        if (unbalancedSymbolInContextStack("["))
                            // end of the list and unbalanced [
                            contextNodeList.Add(XPathStateData.findDocumentRootNode());
                        break;
                    // An unknown name returns false and stops the rebuild.
                    case tokens.none:
                        List<IAstNode> treeNodesForName = XPathStateData.findTreeNodeWrapper(tokenList[tokenList.Length - 2]);
                        // found the name
                        if (treeNodesForName == null || treeNodesForName.Count == 0)
                            return false;

                        foreach (IAstNode elem in treeNodesForName)
                        {
                            contextNodeList.Add(elem);
                        }
                        selfNodeName = tokenList[tokenList.Length - 2];
                        break;                  
                    case tokens.doubleColon:
                    case tokens.openParenthesis:
                        break;
                    default:
                        break;
                }

                    if (pushElementInStack)
                        pushInStack();
            }
            return true;
        }

        /// <summary>
        /// Called for a prefix ending in "::". ':' is split into its own token, so the last two
        /// tokens are the colons and the third from the end is the axis name. '-' is not a split
        /// point, so "descendant-or-self" arrives as one token. Example: "/a/child::" gives
        /// "child". Each recognised axis raises the flags ProcessListForPopup checks; the
        /// "-or-self" forms also raise showSelf. An unrecognised name changes nothing.
        /// </summary>
        void handleAxis() 
        {
            switch(tokenList[tokenList.Length - 3])
            {
                case "child":
                    showOnlyChildren = true;
                    break;
                case "parent": // must also show children
                    showOnlyParent = true;
                    break;
                case "descendant":
                    showDescendants = true;
                    break;
                case "descendant-or-self":
                    showDescendants = true;
                    showSelf = true;
                    break;
                case "ancestor":
                    showAncestors = true;
                    break;
                case "ancestor-or-self":
                    showAncestors = true;
                    showSelf = true;
                    break;
                case "following":
                    showFollowing = true;
                    break;
                case "following-sibling":
                    showFollowingSibling = true;
                    break;
                case "preceding":
                    showPreceding = true;
                    break;
                case "preceding-sibling":
                    showPrecedingSibling = true;
                    break;
                case "self":
                    showOnlySelf = true;
                    break;
                case "attribute":
                    showOnlyAttributes = true;
                    break;               
                default:
                    break;
            }
        }


        /// <summary>
        /// A '|' starts a new path of the union, so the stack is unwound the same way handleSpace
        /// unwinds after an operator.
        /// </summary>
        void handleOrOperator()
        {
            // Analyze all the stack -
            // continue popping the stack until we hit parenthesis '('
            // or square braces '['
            if (unbalancedSymbolInContextStack("("))
                popContextStackUntil("(");
            else if (unbalancedSymbolInContextStack("["))
                popContextStackUntil("[");
            else
                popContextStackUntil("Root");
        }       

        /// <summary>
        /// Empties the snapshot taken at the start of XPathAutoPrompt; the field keeps the emptied
        /// set.
        /// </summary>
        private void clearHashSets()
        {
            if (prevContextNodeList != null)
            {
                prevContextNodeList.Clear();
                prevContextNodeList.TrimExcess();
            }
        }

        /// <summary>
        /// Returns a copy of the first level, counted from the top, that is not a "[", "]", "(" or
        /// ")" marker: the node set the next step applies to. A level with several nodes, or with
        /// none, is taken as it is. When the stack holds only markers, the result is an empty set.
        /// </summary>
        private HashSet<IAstNode> findValidTopElementInStack()
        {
            HashSet<IAstNode> topElem = new HashSet<IAstNode>();
            bool complete = false;
            foreach (HashSet<IAstNode> hashSet in contextStack)
            {
                if (hashSet.Count == 1)
                {
                    foreach (IAstNode elemName in hashSet)
                    {
                        switch (elemName.Value)
                        {
                            case "[":
                            case "]":
                            case "(":
                            case ")":
                                continue; 
                        }
                        complete = true;
                        topElem = new HashSet<IAstNode>(hashSet);
                    }
                }
                else
                {
                    complete = true;
                    topElem = new HashSet<IAstNode>(hashSet);
                }

                if (complete) break;
            }
            return topElem;
        }

        /// <summary>
        /// Builds the candidate list for the step just replayed. The top non-marker level is
        /// expanded by the first raised flag in a fixed order: self, child, parent, ancestor,
        /// following, following-sibling, preceding, preceding-sibling, and otherwise the default
        /// child listing. The branch taken clears the flags it consumed. The names found are
        /// resolved back to tree nodes for a later "*" step, merged with the axes, tagged with an
        /// icon and installed as the new DataProvider.
        /// </summary>
        private void ProcessListForPopup(char lastChar, char secondLastChar)
        {
            HashSet<string> descendants = new HashSet<string>();
            HashSet<string> popUpList = new HashSet<string>();
            HashSet<string> fullList = new HashSet<string>();
            HashSet<itemAndImage> finalList = new HashSet<itemAndImage>();

                HashSet<IAstNode> hashSet = findValidTopElementInStack();
                HashSet<IAstNode> allDescs = new HashSet<IAstNode>();
                if (hashSet != null)
                {
                    // After a descendant step the context covers every descendant of the top nodes
                    // plus the nodes themselves; allDescs is that widened set, used by the self,
                    // following and preceding branches and by showSelf.
                    if (prevAllDescendants)
                    {
                        foreach (IAstNode elemName in hashSet)
                        {
                            HashSet<IAstNode> allDescsHashSet = XPathStateData.findAllDescendantsWrapper(elemName);
                            if (allDescsHashSet != null)
                                foreach (IAstNode elem in allDescsHashSet)
                                {
                                    allDescs.Add(elem);
                                }
                            allDescs.Add(elemName);
                        }
                    }
                    else
                        allDescs = hashSet;

                    // self:: offers the element names of the context itself; names starting with
                    // '@' are attributes and are left out.
                    if (showOnlySelf)
                    {
                        descendants = XPathStateData.findElemDisplayNames(allDescs);
                        foreach (string str in descendants)
                        {
                            if (!str.StartsWith("@"))
                                popUpList.Add(str);
                        }
                        showOnlySelf = false;
                        if (descendants != null)
                        {
                            descendants.Clear();
                            descendants.TrimExcess();
                        }
                }
                else if (showOnlyChildren)
                    {
                        // child:: offers element children only. After a descendant step the
                        // children of any descendant qualify, so all descendant names are offered
                        // instead.
                        foreach (IAstNode elemName in hashSet)
                        {
                            if (!prevAllDescendants)
                            {
                                descendants = XPathStateData.findImmediateChildrenNames(elemName);
                                if(descendants != null)
                                     foreach (string str in descendants)
                                     {
                                         if (str[0] != '@')
                                             popUpList.Add(str);
                                     }
                            }
                    else
                            {
                                HashSet<IAstNode> allDescendants = XPathStateData.findAllDescendantsWrapper(elemName);
                                descendants = XPathStateData.findElemDisplayNames(allDescendants);
                        if (descendants != null)
                            foreach (string str in descendants)
                            {
                                if (str[0] != '@')
                                    popUpList.Add(str);
                            }
                            }

                            if (descendants != null)
                            {
                                descendants.Clear();
                                descendants.TrimExcess();
                            }
                        }
                        showOnlyChildren = false;
                    }
                    else if (showOnlyParent)
                    {
                        // parent:: offers the name of each node's parent, read as the Value of the
                        // parent's first child. After a descendant step, the grandparents of every
                        // non-attribute descendant are added as well.
                        foreach (IAstNode elemName in hashSet)
                        {
                            IAstNode parentNode = XPathStateData.findParent(elemName);

                            if (parentNode != null)
                                popUpList.Add(parentNode.Children[0].Value);

                            if (allDescendants || prevAllDescendants)
                            {
                                allDescendantsList = XPathStateData.findAllDescendantsWrapper(elemName);
                                if (allDescendantsList != null)
                                    foreach (IAstNode desc in allDescendantsList)
                                    {
                                        if(desc.Value == "Attributes")
                                            continue;
                                        if(desc.Parent != null && desc.Parent.Parent != null)
                                            popUpList.Add(desc.Parent.Parent.Children[0].Value);
                                }
                            }
                        }
                        // Moves the descendant flag into prevAllDescendants so the next step knows
                        // whether this one was a descendant step.
                        prevAllDescendants = allDescendants;
                        allDescendants = false;
                        showOnlyParent = false;
                    }
                    else if (showAncestors)
                    {
                        // ancestor:: offers the element names of each node's ancestors, or after a
                        // descendant step the ancestors of every descendant. The "-or-self" form
                        // also offers the context's own names, except the dummy ancestor.
                        HashSet<string> displayNames = new HashSet<string>();
                        HashSet<IAstNode> temp = new HashSet<IAstNode>();
                        foreach (IAstNode elemName in hashSet)
                        {
                            temp = new HashSet<IAstNode>();
                            if (!prevAllDescendants)
                            {
                                temp = XPathStateData.findAncestorsWrapper(elemName);
                                descendants = XPathStateData.findElemDisplayNames(temp);
                                foreach (string str in descendants)
                                {
                                    if (!str.StartsWith("@"))
                                        popUpList.Add(str);
                                }
                                continue;
                            }
                            allDescendantsList = XPathStateData.findAllDescendantsWrapper(elemName);
                            if (allDescendantsList != null)
                                foreach (IAstNode desc in allDescendantsList)
                                {
                                    HashSet<IAstNode> allDescAncestors = XPathStateData.findAncestorsWrapper(desc);
                                    foreach (IAstNode ancestor in allDescAncestors)
                                    {
                                        temp.Add(ancestor);
                                    }
                                }
                            descendants = XPathStateData.findElemDisplayNames(temp);
                            foreach (string str in descendants)
                            {
                                if(!str.StartsWith("@"))
                                    popUpList.Add(str);
                            }
                        }

                        if (showSelf)
                        {
                            displayNames = XPathStateData.findElemDisplayNames(allDescs);
                            if (displayNames != null)
                            {
                                foreach (string str in displayNames)
                                {
                                    if(str != "DummyAncestor")
                                        if(!str.StartsWith("@"))
                                            popUpList.Add(str);
                                }
                            }
                        }

                        if (displayNames != null)
                        {
                            displayNames.Clear();
                            displayNames.TrimExcess();
                        }

                        prevAllDescendants = allDescendants;
                        allDescendants = false;
                        showAncestors = false;
                        showSelf = false;
                    }
                    else if (showFollowing)
                    {
                        // following::, following-sibling::, preceding:: and preceding-sibling::
                        // each collect their nodes for every node in allDescs and offer the
                        // element names found.
                        HashSet<IAstNode> temp = new HashSet<IAstNode>();
                        foreach (IAstNode elemName in allDescs)
                        {
                            HashSet<IAstNode> allFollowingNodes = XPathStateData.findFollowingNodesWrapper(elemName);
                            if (allFollowingNodes != null)
                                foreach (IAstNode fNode in allFollowingNodes)
                                {
                                    temp.Add(fNode);
                                }
                        }

                        descendants = XPathStateData.findElemDisplayNames(temp);
                        if (descendants != null)
                            foreach (string str in descendants)
                            {
                                if(!str.StartsWith("@"))
                                    popUpList.Add(str);
                            }

                        if (descendants != null)
                        {
                            descendants.Clear();
                            descendants.TrimExcess();
                        }

                        showFollowing = false;
                    }
                    else if (showFollowingSibling)
                    {
                        HashSet<IAstNode> temp = new HashSet<IAstNode>();
                        foreach (IAstNode elemName in allDescs)
                        {
                            HashSet<IAstNode> allFollowingSiblingNodes = XPathStateData.findFollowingSiblingNodes((elemName));
                            if (allFollowingSiblingNodes != null)
                                foreach (IAstNode fNode in allFollowingSiblingNodes)
                                {
                                    temp.Add(fNode);
                                }
                        }

                        descendants = XPathStateData.findElemDisplayNames(temp);
                        if (descendants != null)
                            foreach (string str in descendants)
                            {
                                if(!str.StartsWith("@"))
                                popUpList.Add(str);
                            }

                        if (descendants != null)
                        {
                            descendants.Clear();
                            descendants.TrimExcess();
                        }
                        showFollowingSibling = false;
                    }
                    else if (showPreceding)
                    {
                        HashSet<IAstNode> temp = new HashSet<IAstNode>();
                        foreach (IAstNode elemName in allDescs)
                        {
                            HashSet<IAstNode> allPrecedingNodes = XPathStateData.findPrecedingNodesWrapper(elemName);
                            if (allPrecedingNodes != null)
                                foreach (IAstNode fNode in allPrecedingNodes)
                                {
                                    temp.Add(fNode);
                                }
                        }

                        descendants = XPathStateData.findElemDisplayNames(temp);
                        if (descendants != null)
                            foreach (string str in descendants)
                            {
                                if(!str.StartsWith("@"))
                                popUpList.Add(str);
                            }

                        if (descendants != null)
                        {
                            descendants.Clear();
                            descendants.TrimExcess();
                        }

                        showPreceding = false;
                    }
                    else if (showPrecedingSibling)
                    {
                        HashSet<IAstNode> temp = new HashSet<IAstNode>();
                        foreach (IAstNode elemName in allDescs)
                        {
                            HashSet<IAstNode> allPrecedingSiblingNodes = XPathStateData.findPrecedingSiblingNodes((elemName));
                            if (allPrecedingSiblingNodes != null)
                                foreach (IAstNode fNode in allPrecedingSiblingNodes)
                                {
                                    temp.Add(fNode);
                                }
                        }

                        descendants = XPathStateData.findElemDisplayNames(temp);
                        if (descendants != null)
                            foreach (string str in descendants)
                            {
                                if(!str.StartsWith("@"))
                                popUpList.Add(str);
                            }

                        if (descendants != null)
                        {
                            descendants.Clear();
                            descendants.TrimExcess();
                        }

                        showPrecedingSibling = false;
                    }
                    else
                    {
                        // No axis flag is raised: this branch lists children. Right after "//",
                        // every descendant name is listed, attributes included. attribute:: keeps
                        // only '@' names, taken from the immediate children or, after a descendant
                        // step, from all descendants. descendant:: lists all descendant element
                        // names. Otherwise the immediate child names are offered, attributes
                        // included.
                        HashSet<string> currentLevel = new HashSet<string>();

                        foreach (IAstNode elemName in hashSet)
                        {
                            // The dummy ancestor node contributes no names of its own.
                            if(elemName.Value == "DummyAncestor")
                                continue;

                            // At the compilation unit, the root element name from the DTD is the
                            // only element that can follow.
                            if (string.Compare(elemName.Value, "CompilationUnit", false) == 0 && !showOnlyAttributes)
                            {
                                string dtdRoot = XPathStateData.findDtdRootName();
                                popUpList.Add(dtdRoot);
                            }

                            if (allDescendants)
                            {
                                allDescendantsList = XPathStateData.findAllDescendantsWrapper(elemName);

                                descendants = XPathStateData.findElemDisplayNames(allDescendantsList);
                                if (descendants != null)
                                    foreach (string desc in descendants)
                                    {
                                        popUpList.Add(desc);
                                    }
                            }
                            else if (!prevAllDescendants)
                            {
                                if (showOnlyAttributes)
                                {
                                    descendants = XPathStateData.findImmediateChildrenNames(elemName);
                                    if (descendants != null)
                                        foreach (string desc in descendants)
                                        {
                                            if (desc.StartsWith("@"))
                                                popUpList.Add(desc);
                                        }
                                }
                                else if (!showDescendants)
                                {
                                    descendants = XPathStateData.findImmediateChildrenNames(elemName);
                                    if (descendants != null)
                                        foreach (string desc in descendants)
                                        {
                                            popUpList.Add(desc);
                                        }
                                }
                                else
                                {
                                    allDescendantsList = XPathStateData.findAllDescendantsWrapper(elemName);
                                    descendants = XPathStateData.findElemDisplayNames(allDescendantsList);
                                    if (descendants != null)
                                        foreach (string desc in descendants)
                                        {
                                            if(!desc.StartsWith("@"))
                                            popUpList.Add(desc);
                                        }
                                }
                            }
                            else
                            {
                                if (showOnlyAttributes)
                                {
                                    allDescendantsList = XPathStateData.findAllDescendantsWrapper(elemName);
                                    descendants = XPathStateData.findElemDisplayNames(allDescendantsList);
                                    if (descendants != null)
                                        foreach (string desc in descendants)
                                        {
                                            if (desc.StartsWith("@"))
                                                popUpList.Add(desc);
                                        }
                                }
                                else if (!showDescendants)
                                {
                                    descendants = XPathStateData.findImmediateChildrenNames(elemName);
                                    if (descendants != null)
                                        foreach (string desc in descendants)
                                        {
                                            popUpList.Add(desc);
                                        }
                                }
                                else
                                {
                                    allDescendantsList = XPathStateData.findAllDescendantsWrapper(elemName);
                                    descendants = XPathStateData.findElemDisplayNames(allDescendantsList);
                                    if (descendants != null)
                                        foreach (string desc in descendants)
                                        {
                                            if (!desc.StartsWith("@"))
                                                popUpList.Add(desc);
                                        }
                                }
                            }
                        }

                        // Raised by descendant-or-self, which also offers the context's own
                        // element names.
                        if (showSelf)
                        {
                            currentLevel = XPathStateData.findElemDisplayNames(allDescs);
                            if (currentLevel != null)
                            {
                                foreach (string str in currentLevel)
                                {
                                    if(str != "DummyAncestor") {
                                        if(!str.StartsWith("@"))
                                            popUpList.Add(str);
                                            }
                                }
                            }
                        }

                        if (currentLevel != null)
                        {
                            currentLevel.Clear();
                            currentLevel.TrimExcess();
                        }

                        // The descendant and axis flags are reset here, so a raised axis affects
                        // only the list built right after it.
                        prevAllDescendants = allDescendants;
                        allDescendants = false;
                        showSelf = false;
                        showOnlyAttributes = false;
                        showDescendants = false;
                    }
                }

            // Rebuilt on every call, so a later "*" step sees only the names of this list.
            prevPopupList.Clear();
            if (popUpList != null && popUpList.Count != 0)
            {
                List<IAstNode> temp = new List<IAstNode>();
                foreach (string str in popUpList)
                {
                    // Each offered name may match several tree nodes; all of them are kept.
                    temp = XPathStateData.findTreeNodeWrapper(str);
                    foreach (IAstNode node in temp)
                    {
                        prevPopupList.Add(node);
                    }
                    fullList.Add(str);
                }
            }

            // After "::" an axis name cannot follow, so the axes are added only when the prefix
            // does not end in "::".
            if (!(lastChar == ':' && secondLastChar == lastChar))
            {
                HashSet<String> validXPathAxes = XPathStateData.validXPathAxes();
                foreach (String axis in validXPathAxes)
                {
                    fullList.Add(axis);
                }
            }

            // A leading '@' marks an attribute, a trailing "::" an axis, and anything else an
            // element. The first character is indexed, so every name must be non-empty.
            foreach (string str in fullList)
            {
                if (str[0] == '@')
                    finalList.Add(new itemAndImage(str, "Icons\\attribute.png"));
                else if (str.EndsWith("::"))
                    finalList.Add(new itemAndImage(str, "Icons\\axis.png"));
                else
                    finalList.Add(new itemAndImage(str, "Icons\\element.png"));
            }

            // Replacing the provider here is what lets TextBox_TextChanged filter this list once
            // the rebuild has finished.
            DataProvider = new SimpleStaticDataProvider(finalList);
            // The caret position is taken now so that ShowPopup places the list at the current
            // caret.
            calculatePopupHorizOffset();

            if (descendants != null)
            {
                descendants.Clear();
                descendants.TrimExcess();
            }
            if (popUpList != null)
            {
                popUpList.Clear();
                popUpList.TrimExcess();
            }

            clearHashSets();
        }
        /// <summary>
        /// Replays one prefix that ends in a delimiter. It tokenizes the prefix into tokenList and
        /// moves the previous step's nodes into prevContextNodeList. The handler for the last
        /// character then updates the stack and flags, and the candidate list is rebuilt. Any
        /// exception becomes a false return, for example an index out of range on a prefix too
        /// short for secondLastToken.
        /// </summary>
        private bool XPathAutoPrompt(string parseString)
        {
            try
            {
                // Splits before and after each of / ( ) : | + [ ] ? \ and space, keeping these
                // characters as tokens and dropping empty pieces. Example: "/a/child::b" gives /,
                // a, /, child, :, :, b. '*', '-', '.' and letters are not split points, so ".."
                // stays a single token.
                tokenList = Regex.Split(parseString, @"(?=[/():\|+\[\]?\\ ])|(?<=[/():\|+\[\]?\\ ])").Where(s => !String.IsNullOrEmpty(s)).ToArray<string>();

                // The handlers fill contextNodeList only with nodes for this step.
                if (this.contextNodeList != null && this.contextNodeList.Count != 0)
                {
                    this.prevContextNodeList = new HashSet<IAstNode>(this.contextNodeList);
                    this.contextNodeList.Clear();
                }
                int strlength = parseString.Length;
                // A one-character prefix has no second-last character. The last one is reused, and
                // unitLength tells handleForwardSlash not to read it as "//".
                bool unitLength = false;
                char lastChar = parseString[strlength - 1];
                char secondLastChar;

                if (strlength > 1)
                    secondLastChar = parseString[parseString.Length - 2];
                else
                {
                    secondLastChar = lastChar;
                    unitLength = true;
                }

                 switch (lastChar)
                 {
                     case '/':
                         if (!handleForwardSlash(secondLastChar, unitLength))
                             return false;
                         break;
                     case '[':
                         if (!handleOpenBracket())
                             return false;
                         break;
                     case ']':
                         if (!handleCloseBracket())
                             return false;
                         break;
                     case '(':
                         if (!handleOpenParenthesis())
                             return false;
                         break;
                     case ')':
                         if (!handleCloseParenthesis())
                             return false;
                         break;
                     case ' ':
                         if (!handleSpace())
                             return false;
                         break;
                     // A single ':' is not a step, so the method returns before the list is
                     // rebuilt; "::" ends an axis.
                     case ':':
                         if (secondLastChar == lastChar)
                             handleAxis();
                         else
                             return true;
                         break;
                     case '|':
                         handleOrOperator();
                         break;
                     // Other characters need no change to the stack, but the list is still
                     // rebuilt.
                     case '\\':
                     default:
                         break;
                }

                ProcessListForPopup(lastChar, secondLastChar);                

                return true;
            }
            catch
            {
                return false;
            }

        }

        /// <summary>
        /// Checks a whole expression. Rejected input clears the context and returns false.
        /// Otherwise the trailing one or two characters decide whether the list needs refreshing;
        /// only then is the full string passed to XPathAutoPrompt. Returns true without further
        /// work when the end is not a trigger.
        /// </summary>
        private bool XPathAutoPromptProcessing(string parseString)
        {
            string[] tList = Regex.Split(parseString, @"(?=[/():\|+\[\]?\\ ])|(?<=[/():\|+\[\]?\\ ])").Where(s => !String.IsNullOrEmpty(s)).ToArray<string>();

            if (disableAutoPrompt(tList))
            {
                clearOldContext(null);
                return false;
            }
            
            // Takes the last two characters, or the only one, because RefreshAutoPrompt looks back
            // one character to recognise "::".
            int unitLength = 0;
            if (parseString.Length > 1)
                unitLength = 2;
            else
                unitLength = 1;

            refreshAutoPrompt = RefreshAutoPrompt(parseString.Substring(parseString.Length - unitLength));
            if (!refreshAutoPrompt)
                return true;
            
            return XPathAutoPrompt(parseString);
        }

        /// <summary>
        /// Drops the parsing state so the next replay starts from an empty stack. The stack and
        /// node lists become null or empty, the descendant, child and parent flags are cleared, and
        /// the popup is closed. The remaining axis flags are left to ProcessListForPopup, which
        /// resets each one when it consumes it. When an editor is given, XPathStateData's document
        /// tree is refreshed from it.
        /// </summary>
        public void clearOldContext(XmlEditor xmlEditor)
        {
            if (contextStack != null)
            {
                contextStack.Clear();
                contextStack.TrimExcess();
                contextStack = null;
            }

            if (contextNodeList != null)
            {
                contextNodeList.Clear();
                contextNodeList.TrimExcess();
                contextNodeList = null;
            }

            if (prevContextNodeList != null)
            {
                prevContextNodeList.Clear();
                prevContextNodeList.TrimExcess();
                prevContextNodeList = null;
            }

            if (allDescendantsList != null)
            {
                allDescendantsList.Clear();
                allDescendantsList.TrimExcess();
            }

            if (prevPopupList != null)
            {
                prevPopupList.Clear();
                prevPopupList.TrimExcess();
            }

            prevAllDescendants = allDescendants = allDescendantAttrs = false;
            showOnlyChildren = showOnlyParent = false;
            if (_popup != null)
            {
                _popup.IsOpen = false;
            }

            if(xmlEditor != null)
                XPathStateData.updateDocumentTree(xmlEditor);
        }


        /// <summary>
        /// True for tokens that end a step: / [ ] ( ) space and |, and ':' when the previous
        /// delimiter seen was also ':', that is, the second colon of "::". '+' and '?' are split
        /// into tokens but are not delimiters here.
        /// </summary>
        bool isDelimiter(string str, string str2)
        {
            switch (str)
            {
                case "/":
                case "[":
                case "]":
                case "(":
                case ")":
                case " ":
                case "|":
                    return true;
                case ":":
                    if(str2 != null && str2 == ":")
                        return true;
                        break;
                default:
                    return false;
            }
            return false;
        }

        /// <summary>
        /// ( ) ] and space may repeat three or more times in a row; for any other token,
        /// BuildNewContext treats a third consecutive copy as invalid.
        /// </summary>
        bool invalidRepetition(string token)
        {
            switch(token)
            {
                case "(":
                case ")":
                case "]":
                case " ":
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Word operators that count as element names right after '/', '[' or '(' and are rejected
        /// as operators anywhere else.
        /// </summary>
        bool operatorsThatCanBeElemNames(string str)
        {
            switch (str)
            {
                case "idiv":
                case "div":
                case "mod":
                case "eq":
                case "ne":
                case "gt":
                case "lt":
                case "ge":
                case "le":
                    return true;
            }
            return false;
        }
        /// <summary>
        /// Symbol operators the completer does not follow. They match only whole tokens: '-' and
        /// '*' are not split points, so "a-b" stays a single name token.
        /// </summary>
        bool operatorsThatCannotBeElemNames(string str)
        {
            switch (str)
            {
                case "+":
                case "-":
                case "*":
                case "<<":
                case ">>":
                    return true;
            }
            return false;
        }
        bool isNonSupportedOperator(string prevStr, string curStr)
        {
            if(operatorsThatCannotBeElemNames(curStr))
            {
                if(curStr == "*")
                {
                    if(prevStr == "/" || prevStr == ":")
                        return false;
                    return true;
                }
                return true;
            }

            // operators like div, mod  - these can also de element names
            if(operatorsThatCanBeElemNames(curStr))
            {
                switch(prevStr)
                {
                    case "/":
                    case "[":
                    case "(":
                        return false;
                }                
                return true;
            } 
            
            return false;
        }

        /// <summary>
        /// '\' and '?' are split points, so any occurrence forms its own token and disables
        /// completion. A double quote does so only when it stands alone between split points.
        /// </summary>
        bool isUnsupportedToken(string token)
        {
            switch (token)
            {
                case "\\":
                case "?":
                case "\"":
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Returns true for expressions the completer does not follow. These are: empty, not
        /// starting with '/', containing an unsupported token or operator, or with '(' after a
        /// non-delimiter token, which is how a function call such as "count(" looks. Relative paths
        /// therefore never get completion.
        /// </summary>
        private bool disableAutoPrompt(string[] tList)
        {
            string prevStr = "";

            if(tList.Length == 0 || tList[0] != "/")
                return true;

            foreach (string curStr in tList)
            {
                if (isUnsupportedToken(curStr))
                    return true;
                if (isNonSupportedOperator(prevStr, curStr))
                        return true;

                if (curStr == "(")
                {
                    if (!isDelimiter(prevStr, null))
                        return true;
                }

                prevStr = curStr;
            }
        return false;
        }
        /// <summary>
        /// Rebuilds the context from scratch by replaying the text cumulatively. Each time a token
        /// completes a delimiter, the text so far goes to XPathAutoPrompt, so afterwards the stack
        /// and flags reflect every step up to the last delimiter. Example: "/a/b[c" replays "/",
        /// "/a/" and "/a/b["; "c" is left for ParseInputText. Returns false on rejected input, a
        /// bad repetition or a failed step.
        /// </summary>
        private bool BuildNewContext(string parseString)
        {
            clearOldContext(null);


            string progressString = "";
            string prevDelimiter = "", secondLastDelimiter = "", prevToken = "";
            string[] tList = Regex.Split(parseString, @"(?=[/():\|+\[\]?\\ ])|(?<=[/():\|+\[\]?\\ ])").Where(s => !String.IsNullOrEmpty(s)).ToArray<string>();

            // Counts consecutive repeats of the current token: "[[" is rejected at its first
            // repeat and "///" at its second, while "//" is allowed.
            int countSameTokens = 0;
            
            if (disableAutoPrompt(tList))
            {
                clearOldContext(null);
                return false;
            }

            prevDelimiter = "";
            foreach (string unitToken in tList)
            {
                if (prevToken == unitToken)
                    countSameTokens++;
                else
                    countSameTokens = 0;

                if (countSameTokens >= 1 && unitToken == "[")
                    return false;
                if (countSameTokens >= 2 && invalidRepetition(unitToken))
                    return false;

                prevToken = unitToken;
                progressString = progressString + unitToken;

                if(isDelimiter(unitToken, prevDelimiter))
                {
                    // Remembering the delimiter lets isDelimiter recognise the second ':' of "::".
                    prevDelimiter = String.Copy(unitToken);
                    if (!XPathAutoPrompt(progressString))
                        return false;
                    continue;
                }
                // A first ':' is not a delimiter on its own; recording it makes the next ':'
                // complete "::".
                if (unitToken == ":")
                    prevDelimiter = ":";
            }
            return true;
        }

        /// <summary>
        /// Rebuilds the context from the text before the caret on every user edit. It then filters
        /// the list that the rebuild installed, using the partial name after the last delimiter.
        /// Edits made by UpdateText, a disabled manager, a missing provider or a false result from
        /// TaskExecuter.IsAutoSuggestValid skip all of this.
        /// </summary>
        private void TextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (!TaskExecuter.IsAutoSuggestValid())
                return;
        
            if (_textChangedByCode || this.Disabled || _dataProvider == null)
                return;

            // Empty text leaves no context, and clearOldContext closes the popup.
            if (string.IsNullOrEmpty(_textBox.Text))
            {
                clearOldContext(null);                
                return;
            }

            string text = _textBox.Text;
            int caretIndex = _textBox.CaretIndex;

            // Text after the caret is ignored, so completing in the middle of an expression uses
            // only the part before the caret.
            clearOldContext(null);
            if (!BuildNewContext(text.Substring(0, caretIndex)))
            {                
                clearOldContext(null);
                // The popup stays closed, and newContextReq records that the expression could not
                // be followed.
                newContextReq = true;
                return;
            }

            string parsedText = ParseInputText(text.Substring(0, caretIndex));
            var filteredItems = _dataProvider.GetItems(parsedText, this.AppendAxes);
            PopulatePopupList(filteredItems);
        }

        /// <summary>
        /// Drives list navigation while the popup is open; keys reach the text box because the list
        /// box cannot take focus. Index -1 means nothing is selected, and Up, Down and paging pass
        /// through it when wrapping.
        /// </summary>
        private void TextBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Recorded on every key, whether or not the popup is open.
            this._supressAutoAppend = e.Key == Key.Delete || e.Key == Key.Back;

            if (!_popup.IsOpen)
            {
                return;
            }

            int y = _listBox.SelectedIndex;
            if (e.Key == Key.Return)
            {
                string text;
                // With nothing selected, Return is not marked handled, so the text box receives it
                // as usual.
                if (y < 0 || y > _listBox.Items.Count - 1)
                {
                    text = null;
                    _listBox.SelectedIndex = -1;
                    return;
                }
                else
                {
                    text = ((itemAndImage)_listBox.SelectedItem).itemName;
                }

                UpdateText(text, false);
            }
            else
            {
                if (e.Key == Key.Escape)
                {
                    _popup.IsOpen = false;
                    e.Handled = true;
                }

                // Page Up moves from no selection to the last item and from the first item to no
                // selection. From the first visible row it goes up one page, clamped at 0, reading
                // the scroll bar's Value and ViewportSize as item counts. From any other row it
                // goes to the first visible row.
                if (e.Key == Key.Prior) // page up
                {
                    if (y == -1)
                    {
                        y = _listBox.Items.Count - 1;
                    }
                    else if (y == 0)
                    {
                        y = -1;
                    }
                    else if (y == _scrollBar.Value)
                    {
                        y -= (int)_scrollBar.ViewportSize;
                        if (y < 0)
                            y = 0;
                    }
                    else
                    {
                        y = (int)_scrollBar.Value;
                    }
                    e.Handled = true;
                }
                else if (e.Key == Key.Next) // page down
                {
                    // Page Down mirrors Page Up: no selection goes to the first item and the last
                    // item to no selection. The last visible row moves down one page less one row,
                    // clamped at the last item; any other row goes to the last visible row.
                    // Example: 20 items, Value 0, viewport 8: row 3 goes to 7, and row 7 to 14.
                    if (y == -1)
                    {
                        y = 0;
                    }
                    else if (y == _listBox.Items.Count - 1)
                    {
                        y = -1;
                    }
                    else if (y == _scrollBar.Value + _scrollBar.ViewportSize - 1)
                    {
                        y += (int)_scrollBar.ViewportSize - 1;
                        if (y > _listBox.Items.Count - 1)
                            y = _listBox.Items.Count - 1;
                    }
                    else
                    {

                        y = (int)(_scrollBar.Value + _scrollBar.ViewportSize - 1);
                    }
                    e.Handled = true;
                }
                else if (e.Key == Key.Up)  // up
                {
                    // Up from no selection picks the last item; Up from the first item reaches -1,
                    // no selection.
                    if (y == -1)
                    {
                        y = _listBox.Items.Count - 1;
                    }
                    else
                    {
                        y--;
                    }
                    e.Handled = true;
                }
                else if (e.Key == Key.Down) // down 
                {
                    // Down from the last item wraps to the first; from -1 it reaches 0.
                    if (y == _listBox.Items.Count - 1)
                    {
                        y = 0;
                    }
                    else
                    {
                        y++;
                    }
                    e.Handled = true;
                }
                // Keys not listed above leave y unchanged, so this only reasserts the current
                // selection.
                _listBox.SelectedIndex = y;
                _listBox.ScrollIntoView(_listBox.SelectedItem);
            }
        }

        /// <summary>
        /// Swallows a left press on an item so the list box does not act on it: hovering has
        /// already selected the item, and the button-up handler inserts it.
        /// </summary>
        private void ListBox_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            var Position = e.GetPosition(_listBox);
            HitTestResult result = VisualTreeHelper.HitTest(_listBox, Position);
            if (result == null)
            {
                return;
            }
            for (DependencyObject dep = result.VisualHit; dep != null; dep = VisualTreeHelper.GetParent(dep))
            {
                if (dep is ListBoxItem)
                {
                    e.Handled = true;
                    return;
                }
            }
        }
        /// <summary>
        /// Selects whatever item is under the mouse, so hovering moves the highlight that Return
        /// would accept.
        /// </summary>
        private void ListBox_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            var Position = e.GetPosition(_listBox);
            HitTestResult result = VisualTreeHelper.HitTest(_listBox, Position);
            if (result == null)
            {
                return;
            }
            for (DependencyObject dep = result.VisualHit; dep != null; dep = VisualTreeHelper.GetParent(dep))
            {
                if (dep is System.Windows.Controls.ListBoxItem)
                {
                    ListBoxItem myListBoxItem = dep as System.Windows.Controls.ListBoxItem;
                    myListBoxItem.IsSelected = true;
                    return;
                }
            }
        }

        /// <summary>
        /// Walks up from the element under the release to its ListBoxItem; a release outside any
        /// item does nothing.
        /// </summary>
        private void ListBox_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            ListBoxItem listBoxItem = null;
            for (DependencyObject dep = e.OriginalSource as DependencyObject; dep != null; dep = VisualTreeHelper.GetParent(dep))
            {
                if (dep is ListBoxItem)
                {
                    listBoxItem = dep as ListBoxItem;
                    break;
                }
            }

            if (listBoxItem != null)
            {
                _popup.IsOpen = false;
                // Rows come from ItemsSource, so each container's Content is the itemAndImage it
                // displays.
                UpdateText(((itemAndImage)listBoxItem.Content).itemName, true);
            }
        }
        /// <summary>
        /// Closes the popup when the window loses activation.
        /// </summary>
        private void OwnerWindow_Deactivated(object sender, EventArgs e)
        {
            this._popup.IsOpen = false;
        }

        /// <summary>
        /// Closes the popup on any press whose source is not the text box itself.
        /// </summary>
        private void OwnerWindow_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            if(!ReferenceEquals(e.Source, this._textBox))
            this._popup.IsOpen = false;
        }

        /// <summary>
        /// Closes the popup on a left or right press on the window's title bar or border. handled
        /// is set to false, so the window still processes the message.
        /// </summary>
        private IntPtr HookHandler(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            handled = false;
            switch (msg)
            {
                case WM_NCLBUTTONDOWN:
                case WM_NCRBUTTONDOWN:
                    {
                        this._popup.IsOpen = false;
                        break;
                    }
            }

            return IntPtr.Zero;
        }
       

        /// <summary>
        /// Places the popup's left edge at the caret by converting the caret's character rectangle
        /// into screen coordinates, matching the screen coordinates ShowPopup uses for the vertical
        /// offset.
        /// </summary>
        private void calculatePopupHorizOffset()
        {
            Rect rect = _textBox.GetRectFromCharacterIndex(this._textBox.CaretIndex, true);
            Point position = rect.Location;
            position.Y += rect.Height;
            Point pointOnWindow = _textBox.PointToScreen(position);
            popupHorizOffset = pointOnWindow.X;
        }

        /// <summary>
        /// Shows the filtered items, or closes the popup when prompting is off, nothing matched, or
        /// the single match equals the whole text ignoring case. The selection is cleared and the
        /// list scrolled to the top before ShowPopup sizes and places the popup.
        /// </summary>
        private void PopulatePopupList(IEnumerable<itemAndImage> items)
        {
            if (!this.AutoPrompt)
            {
                _popup.IsOpen = false;
                return;
            }

            string originText = _textBox.Text;

            _listBox.ItemsSource = items;

            if (_listBox.Items.Count == 0)
            {
                _popup.IsOpen = false;
                return;
            }

            string firstItem = ((itemAndImage)_listBox.Items[0]).itemName;
            if ((_listBox.Items.Count == 1) && originText.Equals(firstItem, StringComparison.OrdinalIgnoreCase))
            {
                // If there's only one item and it's exactly what the user has already entered, there's no reason to show the popup.
                _popup.IsOpen = false;
                return;
            }

            // No item is selected at this point.
            _listBox.SelectedIndex = -1;

            // Recorded each time a list is shown.
            _textBeforeChangedByCode = originText;

            this._scrollViewer.ScrollToHome();
            ShowPopup();           


        }
     
        /// <summary>
        /// Whether the popup sits above the text box. When it does, the vertical scroll bar gets a
        /// top margin equal to the system horizontal scroll bar height; below the text box, that
        /// margin is removed. Setting the current value does nothing.
        /// </summary>
        bool PopupOnTop
        {
            get { return _popupOnTop; }
            set
            {
                if (_popupOnTop == value)
                    return;

                _popupOnTop = value;

                if (_popupOnTop)
                {
                    _scrollBar.Margin = new Thickness(0, SystemParameters.HorizontalScrollBarHeight, 0, 0);
                }
                else
                {                
                    _scrollBar.Margin = new Thickness(0, 0, 0, 0);
                }
            }
        }
        /// <summary>
        /// Sizes and places the popup in screen coordinates. It opens below the text box unless
        /// that would overflow the primary screen. In that case it shrinks to fit below when there
        /// is more room below, or else moves above the text box, shrinking against the top of the
        /// screen if needed.
        /// </summary>
        void ShowPopup()
        {
            double height;
            bool popupOnTop = false;

            Point pnt = new Point(0, _textBox.ActualHeight);
            pnt = _textBox.PointToScreen(pnt);
            double vertBelowTextBox = pnt.Y;

            pnt = new Point(0, 0);
            pnt = _textBox.PointToScreen(pnt);
            double vertTopOfTextBox = pnt.Y;

            _popup.HorizontalOffset = popupHorizOffset;

            double newOffset = vertBelowTextBox;

            if (_manualResized)
            {
                height = _popup.Height;
            }
            else
            {
                // Maximum of 16 items
                int itemCount = Math.Min(16, _listBox.Items.Count + 1);
                // Example: 3 items at 16 pixels each give min(16, 4) = 4 rows, so 4 * 16 + 5 = 69
                // pixels, one spare row plus a small margin.
                height = itemCount * _itemHeight + 5;
            }

            double screenHeight = SystemParameters.PrimaryScreenHeight;

            // Example: text box top at 1030 and bottom at 1050 on a 1080-pixel screen with height
            // 69. 1050 + 69 overflows, 30 pixels are free below against 1030 above, so the popup
            // goes above at 1030 - 69 + 5 - 1 = 965.
            if (newOffset + height > screenHeight)
            {
                double spaceBelow = screenHeight - vertBelowTextBox;
                double spaceAbove = vertTopOfTextBox;

                if (spaceBelow > spaceAbove)
                {
                    height = SystemParameters.PrimaryScreenHeight - newOffset;
                }
                else
                {
                    popupOnTop = true;
                    newOffset = vertTopOfTextBox - height + POPUP_SHADOW_DEPTH - 1;

                    if (newOffset < 0)
                    {
                        newOffset = 0;
                        // Pinned to the top of the screen, the popup takes all the space above the
                        // text box.
                        height = vertTopOfTextBox + POPUP_SHADOW_DEPTH - 1;
                    }
                }
            }

            PopupOnTop = popupOnTop;
            _popup.Height = height;
            _popup.VerticalOffset = newOffset;
            _popup.IsOpen = true;
        }

        private void UpdateText(string text, bool selectAll)
        {
            // Suppresses TextBox_TextChanged for the edits below; it is reset once the text is
            // final.
            _textChangedByCode = true;

            int caretIndex = _textBox.CaretIndex;         
            if(_textBox.Text.Length != caretIndex)
            {
                string str = _textBox.Text.Substring(0, caretIndex);
                
                int lastDelimIndex = findLastIndexOfLastDelimiter(str);

                if (lastDelimIndex >= 0)
                {
                    // this portion of the code cares about attributes
                    if(str.EndsWith("::"))
                    {
                        int index = findIndexOfSecondLastDelimiter(str);
                         
                        // Checks that the nine characters after the second-last delimiter spell
                        // attribute, which means the step uses the attribute:: axis.
                        if(((index + 9) < str.Length) && (str.Substring(index + 1, 9) == "attribute"))
                            if(text != null)
                            text = text.Substring(1);
                    }

                    if(text != null) {
                        // Example: "/a/b|c" with the caret after b, at 4: the last delimiter
                        // before the caret is the slash at 2, so "b" is removed and text is
                        // inserted at 3.
                        if (caretIndex != (lastDelimIndex + 1))
                            _textBox.Text = _textBox.Text.Remove(lastDelimIndex + 1, caretIndex - lastDelimIndex - 1);
                        _textBox.Text = _textBox.Text.Insert(lastDelimIndex + 1,text);
                        // Puts the caret just after the inserted name.
                        _textBox.SelectionStart = lastDelimIndex + text.Length + 1;
                    }
                }
                else
                    _textBox.Text = text;
            }
            else { 
            // With the caret at the end, the whole text is searched for the last delimiter.
            int lastDelimIndex = findLastIndexOfLastDelimiter(_textBox.Text);

            if (lastDelimIndex >= 0)
            {
                _textBox.Text = _textBox.Text.Substring(0, lastDelimIndex + 1);
                    // this portion of the code cares about attributes
                    if(_textBox.Text.EndsWith("::"))
                    {
                        int index = findIndexOfSecondLastDelimiter(_textBox.Text);
                         
                        if(((index + 9) < _textBox.Text.Length) && (_textBox.Text.Substring(index + 1, 9) == "attribute"))
                            if(text != null)
                            text = text.Substring(1);
                    }

                    if(text != null)
                        _textBox.AppendText(text);
            }
            else
                _textBox.Text = text;

            // Puts the caret at the end of the rewritten text.
            _textBox.SelectionStart = _textBox.Text.Length;
        }

            _textChangedByCode = false;

            // if autoprompted after ::, the axis' name is auto inserted
            if(text.EndsWith("::"))
            {
                // An inserted axis ends in "::", which is itself a step, so the context is rebuilt
                // and the list for that axis is shown at once instead of on the next keystroke.
                BuildNewContext(_textBox.Text.Substring(0, _textBox.CaretIndex));
                _popup.IsOpen = false;
                var parsedText = ParseInputText(_textBox.Text.Substring(0, _textBox.CaretIndex));
                IEnumerable<itemAndImage> filteredItems = _dataProvider.GetItems(parsedText, this.AppendAxes);

                if (filteredItems.Count() > 0)
                {
                    PopulatePopupList(filteredItems);
                    _popup.IsOpen = true;
                }
                else
                {
                    _popup.IsOpen = false;
                    // No candidates follow the inserted axis; the flag records that the popup was
                    // closed for this reason.
                    this.popupJustClosed = true;
                }
            }
        }
       

        /// <summary>
        /// Replaced internally on every replayed step; an initial value must be set from outside,
        /// or TextBox_TextChanged does nothing.
        /// </summary>
        public IAutoCompleteDataProvider DataProvider
        {
            get { return _dataProvider; }
            set { _dataProvider = value; }
        }

        /// <summary>
        /// Gets or sets whether auto-complete is disabled.
        /// </summary>
        public bool Disabled
        {
            get { return _disabled; }
            set
            {
                _disabled = value;
                // Disabling also closes a popup that is already shown, because TextChanged stops
                // updating it.
                if (_disabled && _popup != null)
                    _popup.IsOpen = false;
            }
        }

        /// <summary>
        /// Gets whether auto-complete is active.
        /// </summary>

        public bool AutoCompleting
        {
            // Reads the popup directly, so Initialize must have run before this is queried.
            get { return _popup.IsOpen; }
        }

        /// <summary>
        /// Gets or sets if data should be fetched from the datasource is async mode.
        /// </summary>

        public bool Asynchronous
        {
            get { return _asynchronous; }
            set { _asynchronous = value; }
        }

        /// <summary>
        /// Gets or sets whether the textbox will automatically add the completion.
        /// </summary>

        public bool AutoAppend
        {
            get { return _autoAppend; }
            set { _autoAppend = value; }
        }

        /// <summary>
        /// Gets or sets whether the textbox will automatically prompt with a dropdown.
        /// </summary>

        public bool AutoPrompt
        {
            get { return _autoPrompt; }
            set { _autoPrompt = value; }
        }

        /// <summary>
        /// Forwarded to the provider's GetItems with every filter request.
        /// </summary>
        public bool AppendAxes
        {
            get { return _appendAxes; }
            set { _appendAxes = value; }
        }

        #endregion
    }
}
