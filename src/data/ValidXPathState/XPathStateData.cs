/*
 * Answers XPath-style navigation queries over the XML syntax tree that an XmlEditor's parser
 * builds. updateDocumentTree caches that tree in static state, and the lookups that start from the
 * document root read it from there. Nodes are told apart by their Value string: an Element's first
 * child holds its name, an Attributes node may sit at index 1, a Nodes child at index Count-2
 * holds its content, and an EndTag may come last. Name search repeats a depth-first walk and uses
 * two static counters to skip matches already collected. The axis helpers are built from
 * findParent and findImmediateChildren, and the wrapper queries fill and return static collections
 * that their next call clears.
 */
using System;
using System.Collections.Generic;
using System.Linq;


using ActiproSoftware.Text.Parsing.Implementation;
using ActiproSoftware.Text.Parsing;
using ActiproSoftware.Text;
using ActiproSoftware.Text.Languages.Xml.Implementation;
using ActiproSoftware.Text.Languages.Xml;
using ActiproSoftware.Windows.Controls.SyntaxEditor;
using Adobe.WelteTia;
using Adobe.RES.XmlEditor;

namespace Adobe.WelteTia.XPathEvaluator.data.ValidXPathState
{
    /// <summary>
    /// Every member is static, so all callers share one cached tree and one set of result buffers.
    /// </summary>
    class XPathStateData
    {
        static System.Collections.Generic.HashSet<string> funcList;
        /// <summary>
        /// Rebuilt from scratch by validXPathAxes on each call.
        /// </summary>
        static System.Collections.Generic.HashSet<string> axesList;
        /// <summary>
        /// toFindindex is the 1-based position of the first match not yet collected, and foundIndex
        /// counts the matches met during the current walk; findTreeNode returns results only once
        /// foundIndex reaches toFindindex.
        /// </summary>
        static int toFindindex;
        static int foundIndex;

        /*Root of AST*/
        static IAstNode astRoot;

        /// <summary>
        /// A standalone node that is never attached to astRoot in this class; updateDocumentTree
        /// sets its Value to "DummyAncestor", and findNodeAttributes treats that value as having no
        /// attributes.
        /// </summary>
        static DefaultAstNode dummyAncestor = new DefaultAstNode();
        
        /// <summary>
        /// Kinds recognised by getNodeType; any other Value maps to Other.
        /// </summary>
        enum nodeType
        {
            CompilationUnit,
            ProcessingInstruction,
            Element,
            Attributes,
            Other,
        };
        /// <summary>
        /// The name being searched, with any leading '@' removed; findTreeNodeWrapper sets it, and
        /// processElementNode and findTreeNode read it, so those two give meaningful results only
        /// after that setup.
        /// </summary>
        static string curNodeName;

        /*INITAIALIZATION FUNCTIONS*/
        public static System.Collections.Generic.HashSet<string> validXPathAxes()
        {
            // Replaces the shared axesList with a fresh set on every call; each entry keeps its
            // trailing "::" separator.
            axesList = new System.Collections.Generic.HashSet<string>();

            axesList.Add("child::");
            axesList.Add("parent::");
            axesList.Add("descendant::");
            axesList.Add("descendant-or-self::");
            axesList.Add("ancestor::");
            axesList.Add("ancestor-or-self::");
            axesList.Add("following::");
            axesList.Add("following-sibling::");
            axesList.Add("preceding::");
            axesList.Add("preceding-sibling::");
            axesList.Add("self::");
            axesList.Add("attribute::");
            return axesList;
        }
        /// <summary>
        /// Maps a node's Value string to nodeType; unlisted values such as "Nodes", "EndTag" or
        /// "DummyAncestor" become Other, and only the Element result is tested in this class.
        /// </summary>
        private static nodeType getNodeType(IAstNode node)
        {
            switch (node.Value)
            {
                case "CompilationUnit":
                    return nodeType.CompilationUnit;
                case "Element":
                    return nodeType.Element;
                case "Attributes":
                    return nodeType.Attributes;
                case "ProcessingInstruction":
                    return nodeType.ProcessingInstruction;
                default:
                    return nodeType.Other;
            }
        }
        private static void initDummyAncestorNode()
        {
            dummyAncestor.Value = "DummyAncestor";
        }
        /// <summary>
        /// Must run before the root-based lookups, because it caches the editor's current XML
        /// syntax tree in astRoot.
        /// </summary>
        public static void updateDocumentTree(XmlEditor xmlEditor)
        {
            IXmlParseData parseData = xmlEditor.Document.ParseData as IXmlParseData;

            // When ParseData is not IXmlParseData, astRoot keeps the tree from the previous call
            // (or stays null), while the dummy node is still initialised.
            if (parseData != null)
            {
                astRoot = parseData.Ast;
            }
            initDummyAncestorNode();
        }
        /*ROOT NODE FUNCTIONS*/
        public static IAstNode findDummyAncestorNode()
        {
            return dummyAncestor;
        }
        public static IAstNode findDocumentRootNode()
        {
            return astRoot;
        }
        /// <summary>
        /// Returns the first Element among the document root's direct children, or null when there
        /// is none, skipping processing instructions and any other nodes.
        /// </summary>
        public static IAstNode findTreeRootElementNode() /*First Element node*/
        {
            foreach (IAstNode child in astRoot.Children)
            {
                switch (child.Value)
                {
                    case "Element":
                        return child;

                }
            }
            return null;
        }
        /// <summary>
        /// Returns the name of that same first Element, read from its first child; null when the
        /// root has no Element child.
        /// </summary>
        public static string findDtdRootName()
        {
            foreach (IAstNode node in astRoot.Children)
            {
                switch (node.Value)
                {
                    case "Element":
                        return node.Children[0].Value;
                    
                }
            }
            
            return null;
        }
        /*OTHER NODE FUNCTIONS*/
        public static bool isLeafNode(IAstNode node)
        {
            // An element counts as a non-leaf only when it ends with an EndTag and the node before
            // that is a Nodes node with at least one child.
            switch (node.Value)
            {
                case "Element":
                    // Precondition: the Element has at least one child, its name node, or this
                    // index would be -1.
                    IAstNode lastChild = node.Children[node.Children.Count - 1];
                    // For <bar/> the last child is not an EndTag (for a name-only element it is
                    // the name node itself), so there is no content that could hold child
                    // elements.
                    if (lastChild == null || lastChild.Value != "EndTag")
                    {
                        /* <bar/> case */
                        return true;
                    }
                    if (lastChild != null)
                    {
                        if (lastChild.Value == "EndTag" || lastChild.Value == null)
                        {
                            /*<bar></bar>*/
                            //And there are no Element node children.
                            if (node.Children.Count >= 2)
                            {
                                /*some element node*/
                                IAstNode bodyNode = node.Children[node.Children.Count - 2];
                                /*Look for child elements within Nodes. Matches elements that are only of the form <some_element>some data</some_element>*/
                                if (bodyNode != null && bodyNode.Value == "Nodes" && bodyNode.HasChildren)
                                {
                                    // Example: in <a><b/></a>, the children of a end in [Nodes,
                                    // EndTag] and that Nodes holds b, so a is not a leaf.
                                    return false;
                                }
                            }
                                //Matches elements that are empty like <some_element></some_element>
                        }
                    }
                    // Every other Element shape, and every non-Element value including Attributes,
                    // is reported as a leaf.
                    return true;
                    
                case "Attributes":
                    return true;
                default:
                    return true;

            }
        }
        /// <summary>
        /// Collects matches for curNodeName inside one Element: the element itself when its name
        /// equals curNodeName, its Attributes node when any attribute has that name, and matches
        /// found through findTreeNode in each content child. A non-Element or childless input
        /// yields an empty set, never null.
        /// </summary>
        private static System.Collections.Generic.HashSet<IAstNode> processElementNode(IAstNode elementAstNode)
        {
            /*Attributes*/
            System.Collections.Generic.HashSet<IAstNode> matchingAst = new System.Collections.Generic.HashSet<IAstNode>();
            if (elementAstNode.HasChildren)
            {
                bool isEmpty = false; //Check if end node exists
                if (elementAstNode.Value == "Element")
                {

                    IAstNode lastChild = elementAstNode.Children[elementAstNode.Children.Count - 1];
                    if (lastChild == null || lastChild.Value != "EndTag")
                    {
                        /* <bar/> case */
                        isEmpty = true;
                    }
                    // A last child other than EndTag already sets isEmpty, so this block runs for
                    // every Element with children, in both the <bar/> and the <bar></bar> forms.
                    if (isEmpty || (lastChild != null && (lastChild.Value == "EndTag" || lastChild.Value == null)))
                    {
                        /*<bar></bar>*/

                        /*This means that this element is the actual tree node we are looking for*/
                        IAstNode nameNode = elementAstNode.Children[0];
                        // String.Compare with ignoreCase false is a case-sensitive, culture-aware
                        // comparison, while the attribute test below uses ordinal ==.
                        if (String.Compare(nameNode.Value, curNodeName, false) == 0) /*match*/
                        {
                            matchingAst.Add(elementAstNode);
                        }
                        /*Look for any attributes*/
                        if (elementAstNode.Children.Count > 1)
                        {
                            IAstNode attrNode = elementAstNode.Children[1];
                            // Index 1 holds the Attributes node only when the tag has attributes;
                            // any other node there fails the Value test.
                            if (attrNode != null && attrNode.Value == "Attributes" && attrNode.HasChildren)
                            {
                                foreach (IAstNode child in attrNode.Children)
                                {
                                    if (child.Value == curNodeName)
                                    {
                                        // The whole Attributes node is added, not the matching
                                        // attribute child, and the HashSet keeps it only once.
                                        matchingAst.Add(attrNode);
                                    }
                                }
                            }
                        }
                        /*Look at inner nodes. but not deeper than one level*/
                        if (elementAstNode.Children.Count > 1)
                        {
                            /*some element node*/
                            IAstNode bodyNode = elementAstNode.Children[elementAstNode.Children.Count - 2];
                            /*Look for child elements within Nodes*/
                            if (bodyNode != null && bodyNode.Value == "Nodes" && bodyNode.HasChildren)
                            {
                                HashSet<IAstNode> innerSet;
                                // Each content child goes back through findTreeNode, which
                                // re-enters processElementNode for nested Elements. Those inner
                                // calls also advance foundIndex and return null for matches still
                                // below toFindindex, so such matches are not merged here.
                                foreach (IAstNode child in bodyNode.Children)
                                {
                                    innerSet = findTreeNode(child);
                                    if (innerSet != null && innerSet.Count > 0)
                                    {
                                        foreach (IAstNode innAst in innerSet)
                                        {
                                            matchingAst.Add(innAst);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return matchingAst;
        }
        /// <summary>
        /// Depth-first search under node with the skip counters applied. An Element returns its
        /// subtree's matches only once the running count reaches toFindindex, and null otherwise.
        /// An Attributes node returns itself for a qualifying attribute name. Any other node
        /// returns the first non-empty result among its children.
        /// </summary>
        private static System.Collections.Generic.HashSet<IAstNode> findTreeNode(IAstNode node)
        {
            HashSet<IAstNode> matchingAst = new HashSet<IAstNode>();

            switch (node.Value)
            {
                case "Element":
                    matchingAst = processElementNode(node);
                    if(matchingAst != null && matchingAst.Count > 0)
                    {
                        // The whole subtree count is added here, on top of whatever the inner
                        // findTreeNode calls inside processElementNode already added for the same
                        // nested matches.
                        foundIndex += matchingAst.Count;
                        if(foundIndex < toFindindex)
                        {
                            return null;
                        }
                        return matchingAst;
                    }
                    return null;

                /*Case for implicit nodeset from global attributes*/
                case "Attributes":
                    // Unlike the Element case, an unmatched or still-skipped Attributes node
                    // yields an empty set rather than null; callers treat both the same way by
                    // checking Count.
                    if (node.HasChildren)
                    {
                        foreach (IAstNode child in node.Children)
                        {
                            if (child.Value == curNodeName)
                            {
                                foundIndex += 1;
                                if (foundIndex >= toFindindex)
                                {
                                    matchingAst.Add(node);
                                }
                            }
                        }
                    }
                    return matchingAst;
            }

            // Other nodes such as CompilationUnit or Nodes act only as containers. The first child
            // that yields a non-empty set ends the walk, leaving later siblings for the next pass
            // of findTreeNodeWrapper.
            if (node.HasChildren)
            {
                foreach (IAstNode child in node.Children)
                {
                    matchingAst = findTreeNode(child);
                    if (matchingAst != null && matchingAst.Count > 0)
                    {
                        return matchingAst;
                    }
                }
            }
            return null;
        }

        /*Make find tree node return null when n+1 values are not found. Otherwise do standard, that is find n (first n) matches*/
        //Return null means stop looking, it is not found.
        public static List<IAstNode> findTreeNodeWrapper(string elemName)
        {
            // toFindindex starts at 1, so the first pass returns the first matches it meets.
            toFindindex = 1;
            foundIndex = 0;
            HashSet<IAstNode> matchingAst = new HashSet<IAstNode>();
            // Precondition: elemName is non-empty, since index 0 is read directly. Stripping a
            // leading '@' makes "@id" and "id" run the same search, which matches both elements
            // and attributes with that name.
            string cleanElemName = string.Copy(elemName);
            if (cleanElemName[0] == '@')
            {
                cleanElemName = cleanElemName.Substring(1);
            }
            curNodeName = string.Copy(cleanElemName);
            // nodeList is the same object returned by the previous call, so that earlier result is
            // emptied here.
            if (nodeList.Count != 0)
            {
                nodeList.Clear();
                nodeList.TrimExcess();
            }
            // Example, <a><b/><b/></a> searching b: pass one counts b1 as 1 and b2 as 2, then a
            // adds 2 more to reach 4 and returns {b1,b2}, and toFindindex becomes 3. In pass two,
            // b1 counts 1 and b2 counts 2, both below 3, so each returns null. The walk then
            // yields null, and [b1,b2] is returned.
            do
            {
                matchingAst = findTreeNode(astRoot);
                if (matchingAst != null && matchingAst.Count > 0)
                {
                    foreach (IAstNode aNode in matchingAst)
                    {
                        nodeList.Add(aNode);
                    }
                    
                    // Moving toFindindex past the matches collected so far makes the next pass
                    // skip them and return only later ones.
                    toFindindex += matchingAst.Count;
                    foundIndex = 0;
                }
                else
                {
                    // The search always ends here on a null or empty pass; a null result never
                    // reaches the loop condition.
                    return nodeList;
                }
            } while (matchingAst != null);
            return nodeList;
        }
        /// <summary>
        /// Result buffer of findAllDescendantsWrapper, handed out by reference and cleared at the
        /// start of its next call, including the calls made inside findFollowingNodes and
        /// findPrecedingNodes.
        /// </summary>
        static System.Collections.Generic.HashSet<IAstNode> descList = new System.Collections.Generic.HashSet<IAstNode>();

        /// <summary>
        /// Result buffer of findAncestorsWrapper, filled by the recursive findAncestors.
        /// </summary>
        static System.Collections.Generic.HashSet<IAstNode> ancList = new System.Collections.Generic.HashSet<IAstNode>();

        /// <summary>
        /// Result buffer of findTreeNodeWrapper; as a List, it keeps pass order and each pass's set
        /// order.
        /// </summary>
        static System.Collections.Generic.List<IAstNode> nodeList = new System.Collections.Generic.List<IAstNode>();

        /// <summary>
        /// Returns the direct children of an Element in the XPath sense: its Attributes node, if
        /// present, added first as one node, then the Element nodes in its content, skipping every
        /// other kind. Attributes input returns null, and any other value, including
        /// CompilationUnit, returns an empty set.
        /// </summary>
        public static System.Collections.Generic.HashSet<IAstNode> findImmediateChildren(IAstNode node)
        {
            HashSet<IAstNode> immediateChildren = new HashSet<IAstNode>();
            switch (node.Value)
            {
                case "Element":

                    if (node.Children.Count > 1) /*Branch of size 1: no attributes, no children.*/
                    {
                        IAstNode attrNode = node.Children[1];
                        if (attrNode != null && attrNode.Value == "Attributes")
                        {
                            immediateChildren.Add(attrNode);
                        }

                        // Content is looked for just before the last child, where a closing EndTag
                        // follows it; anything there other than a non-empty Nodes node is ignored.
                        IAstNode elemNode = node.Children[node.Children.Count - 2];
                        if (elemNode != null && elemNode.Value == "Nodes" && elemNode.HasChildren)
                        {
                            foreach (IAstNode child in elemNode.Children)
                            {
                                if (getNodeType(child) == nodeType.Element)
                                {
                                    immediateChildren.Add(child);
                                }
                            }
                        }
                    }
                    break;
                case "Attributes":
                    return null;
                default:
                    break;
            }
            return immediateChildren;
        }
        public static System.Collections.Generic.HashSet<string> findImmediateChildrenNames(IAstNode node)
        {
            HashSet<string> immediateChildrenNames = new HashSet<string>();
           
            switch (node.Value)
            {
                case "Element":
                    if (node.Children.Count > 1) /*Branch of size 1: no attributes, no children.*/
                    {
                        IAstNode elemNode = node.Children[node.Children.Count - 2];
                        if (elemNode != null && elemNode.Value == "Nodes" && elemNode.HasChildren)
                        {
                            foreach (IAstNode child in elemNode.Children)
                            {
                                if (getNodeType(child) == nodeType.Element)
                                {
                                    /*Children of this element node. in turn element nodes*/
                                    immediateChildrenNames.Add(child.Children[0].Value);
                                }
                            }
                        }

                        IAstNode attrNode = node.Children[1];
                        if (attrNode != null && attrNode.Value == "Attributes" && attrNode.HasChildren)
                        {
                            foreach (IAstNode child in attrNode.Children)
                            {
                                immediateChildrenNames.Add("@" + child.Value);
                            }
                        }
                    }
                    break;

                case "CompilationUnit":
                    /* This is special. On request, CompilationUnit returns its child 'Element' node (should be only one)*/
                    if (node.HasChildren)
                    {
                        // Takes the last child as the root element and its first child's Value as
                        // that element's name.
                        immediateChildrenNames.Add(node.Children[node.Children.Count - 1].Children[0].Value);
                    }
                    break;

                case "Attributes":
                    return null;

                default:
                    break;
            }
            return immediateChildrenNames;
        }
        /// <summary>
        /// Attributes nodes have no descendants here, so they return null rather than an empty set.
        /// </summary>
        public static HashSet<IAstNode> findAllDescendantsWrapper(IAstNode node)
        {
            if (node.Value == "Attributes")
            { 
                return null;
            }
            // descList is cleared before filling, so any set returned earlier, to outside callers
            // or to the following/preceding helpers, is emptied too.
            if (descList.Count != 0)
            { 
                descList.Clear();
                descList.TrimExcess();
            }
            findAllDescendants(node);
            return descList;
        }
        /// <summary>
        /// Recursively adds each immediate child, including Attributes nodes, and then that child's
        /// descendants, so the set gathers every nested Element and Attributes node under node.
        /// Recursing into an Attributes node adds nothing.
        /// </summary>
        private static void findAllDescendants(IAstNode node)
        {
            
            HashSet<IAstNode> immediateChildren;
            switch (node.Value)
            {
                case "Element":
                    immediateChildren = findImmediateChildren(node);
                    if (immediateChildren.Count == 0)
                    {
                        break;
                    }
                    foreach (IAstNode child in immediateChildren)
                    {
                        descList.Add(child);
                        findAllDescendants(child);
                    }
                    break;
                // CompilationUnit contributes only its last child, taken as the root element, plus
                // that element's descendants; earlier children such as a processing instruction
                // are left out.
                case "CompilationUnit":
                    if (node.Children != null)
                    {
                        IAstNode rootChild = node.Children[node.Children.Count - 1];
                        descList.Add(rootChild);
                        findAllDescendants(rootChild);
                    }
                    break;
                default:
                    break;
            }
        }
        /// <summary>
        /// An Attributes node belongs directly to its Element, while an Element sits under a Nodes
        /// node, so its parent Element is two levels up. Example: for b in
        /// &lt;a&gt;&lt;b/&gt;&lt;/a&gt;, b.Parent is a's Nodes and b.Parent.Parent is a. The root
        /// element sits directly under CompilationUnit, which has no parent, so it gets null.
        /// </summary>
        public static IAstNode findParent(IAstNode node)
        {
            if(node.Parent != null)
            {
                if (node.Value == "Attributes")
                {
                    return node.Parent;
                }
                if (node.Parent.Parent != null)
                {
                    return node.Parent.Parent;
                }
            }
            return null;
        }
        /// <summary>
        /// Climbs through findParent and adds each parent Element to ancList until findParent
        /// returns null. For an Attributes node the owning Element is the first ancestor, and
        /// CompilationUnit is never added.
        /// </summary>
        static void findAncestors(IAstNode node)
        {
            IAstNode parentNode;
            switch (node.Value)
            {
                case "Element":
                case "Attributes":
                    parentNode = findParent(node);
                    if (parentNode == null)
                    {
                        /*We have either reached the tree root or root element*/
                        break;
                    }
                    ancList.Add(parentNode);
                    findAncestors(parentNode);
                    break;
                default:
                    break;
            }
        }
        /// <summary>
        /// Returns the shared ancList; an input other than Element or Attributes yields an empty
        /// set.
        /// </summary>
        public static System.Collections.Generic.HashSet<IAstNode> findAncestorsWrapper(IAstNode node)
        {
            if (ancList.Count != 0)
            {
                ancList.Clear();
                ancList.TrimExcess();
            }
            findAncestors(node);
            return ancList;
        }
        /// <summary>
        /// Returns the first ProcessingInstruction among the document root's direct children, or
        /// null.
        /// </summary>
        public static IAstNode findTreeProcessingInstructionNode() /*First PI node*/
        {
            foreach (IAstNode child in astRoot.Children)
            {
                switch (child.Value)
                {
                    case "ProcessingInstruction":
                        return child;

                }
            }
            return null;
        }
        public static System.Collections.Generic.HashSet<string> findElemDisplayNames(System.Collections.Generic.HashSet<IAstNode> list)
        {
            if (list == null)
            {
                return null;
            }
            System.Collections.Generic.HashSet<string> displayNames = new HashSet<string>();

            foreach (IAstNode node in list)
            {
                if (node.HasChildren)
                {
                    switch (node.Value)
                    {
                        case "Element":
                            displayNames.Add(node.Children[0].Value);
                            break;
                        case "CompilationUnit":
                            displayNames.Add(node.Children[node.Children.Count - 1].Children[0].Value);
                            break;
                        case "Attributes":
                            foreach (IAstNode child in node.Children)
                            {
                                displayNames.Add("@" + child.Value);
                            }
                            break;
                        default: 
                            break;
                    }
                }
                
            }
            return displayNames;
        }
        /// <summary>
        /// Result buffer of findFollowingNodesWrapper, cleared at its next call.
        /// </summary>
        static System.Collections.Generic.HashSet<IAstNode> follNodes = new System.Collections.Generic.HashSet<IAstNode>();
        public static System.Collections.Generic.HashSet<IAstNode> findFollowingNodesWrapper(IAstNode node)
        {
            if (follNodes.Count != 0)
            {
                follNodes.Clear();
                follNodes.TrimExcess();
            }
            findFollowingNodes(node);
            return follNodes;
        }
        /// <summary>
        /// Builds the following axis bottom-up: at each level it takes the parent's immediate
        /// children and adds those enumerated after the current node, together with all their
        /// descendants. It then repeats with the parent until findParent returns null at the root
        /// element.
        /// </summary>
        static void findFollowingNodes(IAstNode node)
        {
            bool traverse = false;
            IAstNode parentNode = findParent(node);
            if (parentNode == null)
            {
                /* cannot go deeper*/
                /*root element*/
                return;
            }
            HashSet<IAstNode> immediateChildren = findImmediateChildren(parentNode);
            if(immediateChildren != null)
            {
                foreach(IAstNode child in immediateChildren)
                {
                    // traverse turns true only after node itself has been passed, so earlier
                    // children, including the parent's Attributes node that is always added first,
                    // are skipped.
                    if(child != node && traverse != false)
                    {
                        follNodes.Add(child);
                        /*Go deeper*/
                        HashSet<IAstNode> childDescendants = findAllDescendantsWrapper(child);
                        // findAllDescendantsWrapper reuses descList, so its contents are copied
                        // into follNodes at once, before the next child clears it.
                        if(childDescendants != null)
                        {
                            foreach (IAstNode desc in childDescendants)
                            {
                                follNodes.Add(desc);
                            }
                        }
                    }
                    else if(child == node)
                    {
                        /*This means from here on all the nodes are following nodes / following sibling nodes
                         We should also traverse deeper to add following nodes / following sibling nodes
                         Found case, now all traverse descendants*/
                        traverse = true;
                    }
                }
            }
            // Moves one level up; for an Attributes start node, the first level scanned is its own
            // Element's children, so every child element becomes a following node.
            findFollowingNodes(parentNode);
        }
        static System.Collections.Generic.HashSet<IAstNode> follSiblingNodes = new System.Collections.Generic.HashSet<IAstNode>();
        /// <summary>
        /// Runs the same sibling scan as one level of findFollowingNodes, without descendants or
        /// climbing. Attributes input returns null before the buffer is cleared, the root element
        /// returns null after clearing, and a node with no later siblings gets an empty set.
        /// </summary>
        public static System.Collections.Generic.HashSet<IAstNode> findFollowingSiblingNodes(IAstNode node)
        {
            if(node.Value == "Attributes")
            {
                return null;
            }
            if(follSiblingNodes.Count != 0)
            {
                follSiblingNodes.Clear();
                follSiblingNodes.TrimExcess();
            }
            bool traverse = false;
            IAstNode parentNode = findParent(node);
            if (parentNode == null)
            {
                /* cannot go deeper*/
                /*root element*/
                return null;
            }
            HashSet<IAstNode> immediateChildren = findImmediateChildren(parentNode);
            if (immediateChildren != null)
            {
                foreach (IAstNode child in immediateChildren)
                {
                    if (child != node && traverse != false)
                    {
                        follSiblingNodes.Add(child);
                    }
                    else if (child == node)
                    {
                        traverse = true;
                    }
                }
            }
            return follSiblingNodes;
        }
        static System.Collections.Generic.HashSet<IAstNode> precNodes = new System.Collections.Generic.HashSet<IAstNode>();
        /// <summary>
        /// Result buffer of findPrecedingNodes, cleared here before each query.
        /// </summary>
        public static System.Collections.Generic.HashSet<IAstNode> findPrecedingNodesWrapper(IAstNode node)
        {
            if(precNodes.Count != 0)
            {
                precNodes.Clear();
                precNodes.TrimExcess();
            }
            findPrecedingNodes(node);
            return precNodes;
        }
        /// <summary>
        /// Mirrors findFollowingNodes: at each level it adds the parent's children enumerated
        /// before node, with all their descendants, then climbs. The parent's Attributes node is
        /// enumerated first, so it is always included when present, though its descendant lookup
        /// returns null.
        /// </summary>
        static void findPrecedingNodes(IAstNode node)
        {
            IAstNode parentNode = findParent(node);
            if (parentNode == null)
            {
                return;
            }
            HashSet<IAstNode> immediateChildren = findImmediateChildren(parentNode);
            if (immediateChildren != null)
            {
                foreach (IAstNode child in immediateChildren)
                {
                    // Stops at the current node, so an Attributes start node ends the scan at
                    // once, being first among its Element's children.
                    if (child == node)
                    {
                        /*Stop here*/
                        break;
                    }
                    precNodes.Add(child);
                    /*Go deeper*/
                    HashSet<IAstNode> childDescendants = findAllDescendantsWrapper(child);
                    if (childDescendants != null)
                    {
                        foreach (IAstNode desc in childDescendants)
                        {
                            precNodes.Add(desc);
                        }
                    }
                }
            }
            // Climbs until findParent returns null at the root element.
            findPrecedingNodes(parentNode);
        }

        static System.Collections.Generic.HashSet<IAstNode> precSiblingNodes = new System.Collections.Generic.HashSet<IAstNode>();
        /// <summary>
        /// Adds the parent's children enumerated before node and stops at node itself, so the
        /// parent's Attributes node, listed first, is always included when present. Attributes
        /// input and the root element return null.
        /// </summary>
        public static System.Collections.Generic.HashSet<IAstNode> findPrecedingSiblingNodes(IAstNode node)
        {
            if (node.Value == "Attributes")
            {
                return null;
            }
            if (precSiblingNodes.Count != 0)
            {
                precSiblingNodes.Clear();
                precSiblingNodes.TrimExcess();
            }
            IAstNode parentNode = findParent(node);
            if (parentNode == null)
            {
                return null;
            }
            HashSet<IAstNode> immediateChildren = findImmediateChildren(parentNode);
            if (immediateChildren != null)
            {
                foreach (IAstNode child in immediateChildren)
                {
                    if (child != node)
                    {
                        precSiblingNodes.Add(child);
                    }
                    else if (child == node)
                    {
                        break;
                    }
                }
            }
            return precSiblingNodes;
        }
        public static System.Collections.Generic.HashSet<string> findNodeAttributes(IAstNode node) /*In context of attribute axes*/
        {
            switch(node.Value)
            {
                case "CompilationUnit":
                case "DummyAncestor":
                case "Element":
                    return null;
                case "Attributes":
                    if (node.HasChildren)
                    {
                        HashSet<string> attributesNames = new HashSet<string>();
                        foreach (IAstNode child in node.Children)
                        {
                            attributesNames.Add("@" + child.Value);
                        }
                        return attributesNames;
                    }
                    return null;
                default:
                    return null;
            }
        }
    }
}
