using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Layout;
using SolbeTec.GUI.Styles;

namespace SolbeTec.Plugins.DialogEditor
{
    internal class LayoutHierarchy
    {
        private Dictionary<DialogEditorGadgetRef, TreeViewNode> m_layoutgadgets = new Dictionary<DialogEditorGadgetRef, TreeViewNode>();

        // This dictionary maps a gadget to group nodes found within
        private Dictionary<DialogEditorGadgetRef, Dictionary<string, TreeViewNode>> m_layoutgroupnodes = new Dictionary<DialogEditorGadgetRef, Dictionary<string, TreeViewNode>>();

        // This dictionary maps a sub-layout to the tree view
        private Dictionary<LayoutInstanceID, TreeViewNode> m_sublayoutnodes = new Dictionary<LayoutInstanceID, TreeViewNode>();

        private TreeView m_treeView;

        private GadgetToolbox m_toolbox;

        public WeakEvent<GadgetSelected> OnGadgetSelected;
        public WeakEvent<SubLayoutSelected> OnSubLayoutSelected;
        public WeakEvent<GadgetMoved> OnGadgetMoved;
        public WeakEvent<GadgetDropped> OnToolBoxGadgetDropped;
        public WeakEvent<SolbeTec.GUI.KeyDownCallback> OnKeyDown;

        public LayoutHierarchy(Window _parentWindow, GadgetToolbox _toolbox)
        {
            m_toolbox = _toolbox;

            m_treeView = _parentWindow.FindGadget("hierarchy_tree_view", true) as TreeView;
            m_treeView.OnNodeSelected += LayoutHierarchy_NodeSelected;
            m_treeView.OnNodeDropped += LayoutHierarchy_NodeDropped;
            m_treeView.OnReceiveDroppedGadget += LayoutHierarchy_ToolBoxGadgetDropped;

            // Key presses are forwarded to OnKeyDown listeners. With no listener the key is
            // reported as unhandled.
            m_treeView.OnKeyDown += delegate(OpenTK.Input.Key _key, uint _code, OpenTK.Input.KeyModifiers _mod, bool _repeat)
            {
                if (OnKeyDown != null)
                {
                    return (bool)OnKeyDown.Throw(_key, _code, _mod, _repeat);
                }

                return false;
            };
        }

        /// <summary>
        /// Sets up the right-click menu
        /// </summary>
        /// <param name="_menu">The menu template to copy</param>
        public void SetContextMenu(ContextMenu _menu)
        {
            if (_menu != null)
            {
                _menu.AttachToGadget(m_treeView, true);
            }
        }

        /// <summary>
        /// Does the layout hierarchy contain the specified element
        /// </summary>
        /// <param name="_gadget">The element to look for</param>
        /// <returns></returns>
        public bool Contains(DialogEditorGadgetRef _gadget)
        {
            return m_layoutgadgets.ContainsKey(_gadget);
        }

        /// <summary>
        /// Does the layout hierarchy contain the specified element
        /// </summary>
        /// <param name="_gadget">The element to look for</param>
        /// <returns></returns>
        public bool Contains(SolbeTec.GUI.GUIBase _gadget)
        {
            DialogEditorGadgetRef gadgetRef = DialogEditorGadgetRef.GetRef(_gadget);

            return m_layoutgadgets.ContainsKey(gadgetRef);
        }

        /// <summary>
        /// Retrieve a parent of the specified element
        /// </summary>
        /// <param name="_gadget">The element to find a parent for</param>
        /// <returns>The parent element</returns>
        public DialogEditorGadgetRef FindParent(DialogEditorGadgetRef _gadget)
        {
            // Resolution order: first the GUI parent chain, skipping ancestors that are not in the
            // tree, then the tree node ancestry. The second step covers gadgets whose GUI parent
            // is unset.
            if ((_gadget != null) && (_gadget.GUIBaseRef != null) && (_gadget.GUIBaseRef.parent != null))
            {
                DialogEditorGadgetRef parentRef = DialogEditorGadgetRef.GetRef(_gadget.GUIBaseRef.parent);

                if (m_layoutgadgets.ContainsKey(parentRef))
                {
                    return parentRef;
                }

                // Ok, try a recursive call
                parentRef = FindParent(parentRef);
                if (parentRef != null)
                {
                    return parentRef;
                }
            }

            // Groups aren't currently part of the GUI's 'parent' variable - IE the root gadgets apear unparented

            // Try looking the web of parents from the tree nodes
            TreeViewNode treenode;
            if ((_gadget != null) && m_layoutgadgets.TryGetValue(_gadget, out treenode))
            {
                SolbeTec.GUI.GUIBase parentNode = treenode.parent;
                // Climb until an ancestor is a tree node that is registered for a gadget.
                // Group nodes and the tree view itself are skipped.
                while ((parentNode != null) && ((!(parentNode is TreeViewNode)) || (!m_layoutgadgets.ContainsValue(parentNode as TreeViewNode))))
                {
                    parentNode = parentNode.parent;
                }

                if (parentNode is TreeViewNode)
                {
                    // Reverse lookup by value, a linear scan. The loop above guarantees a
                    // match.
                    return m_layoutgadgets.First(x => x.Value == parentNode).Key;
                }
            }

            return null;
        }

        /// <summary>
        /// Destroys the tree nodes in the specified list
        /// </summary>
        /// <param name="_nodes">The list of nodes to destroy</param>
        private void DestroyTreeNodes(List<TreeViewNode> _nodes)
        {
            // Children are destroyed before their node, and every list is cleared afterwards so no
            // destroyed node stays reachable.
            foreach (TreeViewNode node in _nodes)
            {
                DestroyTreeNodes(node.Nodes);

                node.Destroy();
            }

            _nodes.Clear();
        }

        /// <summary>
        /// Update the hierarchy with the specified list
        /// </summary>
        /// <param name="_rootgadgets">The list to use as the layouts base</param>
        /// <param name="_selected">The element to highlight in the treeview</param>
        /// <param name="_selectedSubLayout">The sublayout to highlight in the treeview</param>
        public void UpdateHierarchy(List<SolbeTec.GUI.GUIBase> _rootgadgets, DialogEditorGadgetRef _selected, LayoutInstanceID _selectedSubLayout)
        {
            DestroyTreeNodes(m_treeView.Nodes);

            // The old maps are kept until the rebuild is done so each new node can look up the
            // node it replaces and copy its expanded state. The old nodes are already destroyed,
            // but their Expanded flag is still read from them afterwards.
            Dictionary<DialogEditorGadgetRef, TreeViewNode> previousLayout = m_layoutgadgets;
            Dictionary<DialogEditorGadgetRef, Dictionary<string, TreeViewNode>> previousGroups = m_layoutgroupnodes;

            m_layoutgadgets = new Dictionary<DialogEditorGadgetRef, TreeViewNode>();
            m_layoutgroupnodes = new Dictionary<DialogEditorGadgetRef, Dictionary<string, TreeViewNode>>();
            // Sub-layout nodes carry no expanded state across rebuilds, so this map is simply
            // cleared instead of kept.
            m_sublayoutnodes.Clear();

            XmlDocument doc = new XmlDocument();

            XmlElement rootelement = doc.CreateElement("Root");

            foreach (SolbeTec.GUI.IGadget gadget in _rootgadgets)
            {
                // Every root gadget saves into the same "Root" element, which is appended to the
                // document as its only element. With an empty root list nothing is appended,
                // FirstChild stays null and the tree is left empty.
                doc.AppendChild(rootelement);
                gadget.Save(rootelement, doc);
            }

            if (doc.FirstChild != null)
            {
                // Add the entire layout construct
                AddGadgets(doc.FirstChild.ChildNodes, null, null, _rootgadgets, previousLayout, previousGroups);
            }

            SelectGadget(_selected, _selectedSubLayout);
        }

        /// <summary>
        /// Adds a list of gadgets to the parent element
        /// </summary>
        /// <param name="_childnodes">The gadgets to add</param>
        /// <param name="_parent">The parent element to copy to</param>
        protected void AddGadgets(XmlNodeList _childnodes, TreeViewNode _parent, SolbeTec.GUI.GUIBase _parentGadget, List<SolbeTec.GUI.GUIBase> _rootgadgets, Dictionary<DialogEditorGadgetRef, TreeViewNode> _previousLayout, Dictionary<DialogEditorGadgetRef, Dictionary<string, TreeViewNode>> _previousGroups)
        {
            foreach (XmlElement xmlGadget in _childnodes)
            {
                string layoutid = xmlGadget.GetAttribute("layout_id");
                SolbeTec.GUI.GUIBase gadget = null;

                TreeViewNode result = null;
                TreeViewNode childParent = null;

                // Check we have a LayoutID - in the case where a tree view sub-layout has been inserted (copy and pasted) 
                // that has branches collapsed, it can't find the id's
                if (layoutid != null && layoutid != string.Empty)
                {
                    // Lets find the GUIBase element that has relates to this node
                    if (_parentGadget != null)
                    {
                        gadget = _parentGadget.FindGadget(layoutid, true);
                    }
                    else if (_rootgadgets != null)
                    {
                        // Top-level elements are matched by layout name against the root gadgets.
                        // Gadgets without a LayoutID never match.
                        gadget = _rootgadgets.Find(x => x.LayoutID != null && x.LayoutID.Name == layoutid);
                    }
                }

                string nodetext = xmlGadget.LocalName;
                bool issublayout = nodetext == "Layout";

                // If the node has one child and that child has no layout id, then we want rid of the parent node, and
                // create the childs' node as a child of this nodes' parent (while maintaining the child's name of course)
                if ((_childnodes.Count == 1) && (gadget == null) && (!issublayout))
                {
                    result = _parent;
                }
                else
                {
                    // Retrieve the 'tag' from the child gadget so we can provide instance specific hints,
                    // based on the parent container gadgets responsebility
                    string tag = (gadget != null && _parentGadget is SolbeTec.GUI.IEditingGadget) ? ((SolbeTec.GUI.IEditingGadget)_parentGadget).AdditionalHierarchyInfo(gadget) : null;

                    if (issublayout)
                    {
                        nodetext = xmlGadget.GetAttribute("layout_name");

                        result = AddSubLayoutNode(nodetext, _parent);
                        result.AllowDrag = false;

                        // Store it so we can see it when we add the children to it
                        LayoutID layoutRef = new LayoutID(nodetext, xmlGadget.GetAttribute("layout_guid"));
                        UniqueIDHelper<string> groupRef = new UniqueIDHelper<string>(xmlGadget.GetAttribute("group_name"), xmlGadget.GetAttribute("group_guid"));

                        LayoutInstanceID subLayout = new LayoutInstanceID(layoutRef, groupRef);

                        m_sublayoutnodes.Add(subLayout, result);
                    }
                    else
                    {
                        result = AddNode(nodetext, layoutid, tag, _parent);

                        if (gadget != null)
                        {
                            // A gadget that is already registered keeps its first node. The later
                            // node is still built but is never mapped, so it cannot be found by
                            // FindGadget.
                            if (m_layoutgadgets.ContainsKey(DialogEditorGadgetRef.GetRef(gadget)))
                            {
                                Log.WriteLine(eLog.WARNING, "Failed to register treeview node for gadget {0} with parent {1}, it already exists in the treeview", gadget.LayoutID != null ? gadget.LayoutID.Name : string.Empty, _parentGadget != null ? _parentGadget.LayoutID.Name : "null");
                            }
                            else
                            {
                                m_layoutgadgets.Add(DialogEditorGadgetRef.GetRef(gadget), result);
                            }

                            // Children of ordinary containers can always be dragged. An editing
                            // container can block dragging for individual children.
                            result.AllowDrag = _parentGadget is SolbeTec.GUI.IEditingGadget ? !((SolbeTec.GUI.IEditingGadget)_parentGadget).BlockHierarchyDraggingForGadget(gadget) : true;
                        }
                        else
                        {
                            // A group is only recorded when it sits under a resolved gadget.
                            // Without one it stays an unmapped, selectable plain node.
                            if (_parentGadget != null)
                            {
                                // Group nodes cannot be selected or dragged, but they can still
                                // receive drops, through FindGroup.
                                result.Selectable = false;
                                result.AllowDrag = false;

                                DialogEditorGadgetRef parentRef = DialogEditorGadgetRef.GetRef(_parentGadget);
                                // Must be a group node
                                if (m_layoutgroupnodes.TryGetValue(parentRef, out Dictionary<string, TreeViewNode> nodeList))
                                {
                                    if (nodeList.ContainsKey(nodetext))
                                    {
                                        Log.WriteLine(eLog.WARNING, "Failed to register treeview node for group {0} with parent {1}, it already exists in the treeview", xmlGadget.LocalName, _parentGadget.LayoutID);
                                    }
                                    else
                                    {
                                        nodeList.Add(nodetext, result);
                                    }
                                }
                                else
                                {
                                    nodeList = new Dictionary<string, TreeViewNode>();
                                    nodeList.Add(nodetext, result);

                                    m_layoutgroupnodes.Add(parentRef, nodeList);
                                }
                            }
                        }
                    }

                    childParent = result;
                }

                // Recursion passes the resolved gadget, or the nearest resolved ancestor, as the
                // lookup scope. Root gadgets are only searched at the top level, so the root list
                // is passed as null here.
                AddGadgets(xmlGadget.ChildNodes, result, gadget != null ? gadget : _parentGadget, null, _previousLayout, _previousGroups);

                // Expanded state is restored only after the children have been added, so expanding
                // the node opens a branch that is already filled.
                if (childParent != null)
                {
                    TreeViewNode previousnode = null;
                    if (gadget != null)
                    {
                        _previousLayout.TryGetValue(DialogEditorGadgetRef.GetRef(gadget), out previousnode);
                    }
                    else
                    {
                        // Group nodes are matched by owning gadget plus element name, since groups
                        // have no gadget of their own to key on.
                        if (_parentGadget != null && _previousGroups.TryGetValue(DialogEditorGadgetRef.GetRef(_parentGadget), out Dictionary<string, TreeViewNode> groupnodes))
                        {
                            groupnodes.TryGetValue(xmlGadget.LocalName, out previousnode);
                        }
                    }

                    if (previousnode != null && previousnode.Expanded)
                    {
                        childParent.Expand();
                    }
                }
            }
        }

        /// <summary>
        ///     Adds a single gadget to the parent element
        /// </summary>
        /// <param name="_gadgetType">The type of the gadget to add</param>
        /// <param name="_gadgetID">The id of the gadget to add</param>
        /// <param name="_additionalInfo">Extra information shown after the caption</param>
        /// <param name="_parent">The parent element to copy to</param>
        /// <returns></returns>
        protected TreeViewNode AddNode(string _gadgetType, string _gadgetID, string _additionalInfo, TreeViewNode _parent)
        {
            GadgetToolbox.GadgetInfo info = m_toolbox[_gadgetType];

            List<Label> captions = new List<Label>();
            if (!string.IsNullOrEmpty(_gadgetID) && !_gadgetID.StartsWith(EditArea.AutoGeneratedIDPrefix))
            {
                captions.Add(CreateHierarchyLabel(_gadgetID + ": ", false));
            }

            if (info != null)
            {
                captions.Add(CreateHierarchyLabel(info.LocalisedCaption, true));
            }
            else
            {
                captions.Add(CreateHierarchyLabel(_gadgetType, false));
            }

            if (!string.IsNullOrEmpty(_additionalInfo))
            {
                captions.Add(CreateHierarchyLabel(": " + _additionalInfo, false));
            }

            // A single label is used as the node content directly. Two or more are wrapped in a
            // stack panel. There is always at least one, the type caption.
            if (captions.Count > 1)
            {
                StackPanel stack = new StackPanel();
                stack.StyleName = "hierarchy_stack";

                foreach (Label caption in captions)
                {
                    stack.AddGadget(caption, -1);
                }

                return AddNode(stack, _parent);
            }
            else
            {
                return AddNode(captions[0], _parent);
            }
        }

        /// <summary>
        ///     Adds a single sublayout gadget to the parent element
        /// </summary>
        /// <param name="_subLayout">The sublayout to add</param>
        /// <param name="_parent">The parent element to copy to</param>
        /// <returns></returns>
        protected TreeViewNode AddSubLayoutNode(string _subLayout, TreeViewNode _parent)
        {
            return AddNode(CreateHierarchyLabel(_subLayout, false), _parent);
        }

        protected Label CreateHierarchyLabel(string _caption, bool _localise)
        {
            Label res = new Label();
            res.StyleName = "hierarchy_label";
            if (_localise)
            {
                res.LocalisationCaption = _caption;
            }
            else
            {
                res.Caption = _caption;
            }

            return res;
        }

        protected TreeViewNode AddNode(SolbeTec.GUI.GUIBase _gadget, TreeViewNode _parent)
        {
            // Index -1 appends the node after its siblings, which keeps the document order of the
            // saved layout.
            TreeViewNode result = m_treeView.AddNode(_gadget, _parent, -1);
            result.StyleName = "hierarchy_node";

            // Nodes built after SetContextMenu get the menu here. Nodes that already exist when
            // the menu is set only get it through the tree view itself.
            if (m_treeView.ContextMenu != null)
            {
                m_treeView.ContextMenu.AttachToGadget(result, true);
            }

            result.OnKeyDown += delegate(OpenTK.Input.Key _key, uint _code, OpenTK.Input.KeyModifiers _mod, bool _repeat)
            {
                if (OnKeyDown != null)
                {
                    return (bool)OnKeyDown.Throw(_key, _code, _mod, _repeat);
                }

                return false;
            };

            return result;
        }

        /// <summary>
        /// Delegate method for dealing with UI selecting a node
        /// </summary>
        /// <param name="_selected"></param>
        protected void LayoutHierarchy_NodeSelected(TreeViewNode _selected)
        {
            if (_selected != null)
            {
                // We are a subnode
                foreach(var keyValue in m_sublayoutnodes)
                {
                    if (keyValue.Value == _selected && OnSubLayoutSelected != null)
                    {
                        OnSubLayoutSelected.Throw(keyValue.Key);

                        return;
                    }
                }

                // The result may be null for group or unresolved nodes, and null is still reported
                // to listeners.
                DialogEditorGadgetRef gadget = FindGadget(_selected);
                if (OnGadgetSelected != null)
                {
                    OnGadgetSelected.Throw(gadget);
                }
            }
        }

        /// <summary>
        /// Delegate method for dealing with the UI's drag and drop of a node
        /// </summary>
        /// <param name="_nodeDropped"></param>
        /// <param name="_newParent"></param>
        /// <param name="_newIndex"></param>
        protected void LayoutHierarchy_NodeDropped(TreeViewNode _nodeDropped, TreeViewNode _oldParent, TreeViewNode _newParent, int _newIndex)
        {
            if (OnGadgetMoved != null)
            {
                DialogEditorGadgetRef gadget = FindGadget(_nodeDropped);
                if (gadget != null)
                {
                    ProcessTreeViewDropEvent(_newParent, _newIndex,
                        (_parentGadget, _preceedingGadget, _succeedingGadget, _group) =>
                        {
                            OnGadgetMoved.Throw(gadget, _parentGadget, _preceedingGadget, _succeedingGadget, _group);
                        });
                }
            }
        }

        /// <summary>
        /// Delegate method for dealing with the UI's receipt of a dropped node
        /// </summary>
        /// <param name="_gadgetDropped"></param>
        /// <param name="_newParent"></param>
        /// <param name="_newIndex"></param>
        protected void LayoutHierarchy_ToolBoxGadgetDropped(SolbeTec.GUI.GUIBase _gadgetDropped, TreeViewNode _newParent, int _newIndex)
        {
            if (OnToolBoxGadgetDropped != null)
            {
                // The toolbox resolves the dropped item from its tree node. A drop of anything it
                // does not recognise is ignored.
                GadgetToolbox.GadgetInfo info = m_toolbox[_gadgetDropped as TreeViewNode];
                if (info != null)
                {
                    ProcessTreeViewDropEvent(_newParent, _newIndex,
                        (_parentGadget, _preceedingGadget, _succeedingGadget, _group) =>
                        {
                            OnToolBoxGadgetDropped.Throw(info, _parentGadget, _preceedingGadget, _succeedingGadget, _group);
                        });
                }
            }
        }

        /// <summary>
        /// Processes a drag and drop event, locating the preceding and founding gadget's, the parent and any group name
        /// </summary>
        /// <param name="_parentNode">The new parent TVN</param>
        /// <param name="_index">The position of the node that has been dragged and dropped or inserted</param>
        /// <param name="_callback">The callback to return the results to</param>
        protected void ProcessTreeViewDropEvent(TreeViewNode _parentNode, int _index, TreeViewDropEvent _callback)
        {
            DialogEditorGadgetRef parent = FindGadget(_parentNode);
            DialogEditorGadgetRef pre = null;
            DialogEditorGadgetRef succ = null;
            string groupName = string.Empty;
            // If the drop target is not a gadget, it is treated as a group node, and the group's
            // owning gadget becomes the parent. When neither matches, parent is null and groupName
            // is empty.
            if (parent == null)
            {
                FindGroup(_parentNode, out groupName, out parent);
            }

            if (_index > 0)
            {
                pre = FindGadget(_parentNode.Nodes[_index - 1]);
            }

            // The dropped node already sits at _index, so its neighbours are at _index - 1 and
            // _index + 1. A drop at the end leaves succ null.
            if (_index < _parentNode.Nodes.Count - 1)
            {
                succ = FindGadget(_parentNode.Nodes[_index + 1]);
            }

            _callback(parent, pre, succ, groupName);
        }

        protected DialogEditorGadgetRef FindGadget(TreeViewNode _node)
        {
            foreach (var keyvalue in m_layoutgadgets)
            {
                if (keyvalue.Value == _node)
                {
                    return keyvalue.Key;
                }
            }

            return null;
        }

        protected bool FindGroup(TreeViewNode _node, out string _groupname, out DialogEditorGadgetRef _parentGadget)
        {
            _groupname = string.Empty;
            _parentGadget = null;

            foreach (KeyValuePair<DialogEditorGadgetRef, Dictionary<string, TreeViewNode>> gadget in m_layoutgroupnodes)
            {
                foreach (KeyValuePair<string, TreeViewNode> group in gadget.Value)
                {
                    if (group.Value == _node)
                    {
                        _groupname = group.Key;
                        _parentGadget = gadget.Key;
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Selects a gadget in the hierarchy
        /// </summary>
        /// <param name="_gadget">The gadget to select (only one of either the gadget or sublayout can be selected)</param>
        /// <param name="_layout">The sublayout to select (only one of either the gadget or sublayout can be selected)</param>
        public void SelectGadget(DialogEditorGadgetRef _gadget, LayoutInstanceID _layout)
        {
            TreeViewNode node = null;
            // The gadget wins over the sub-layout. If neither is found, the current selection is
            // cleared.
            if (((_gadget != null) && (m_layoutgadgets.TryGetValue(_gadget, out node))) ||
                ((_layout != null) && (m_sublayoutnodes.TryGetValue(_layout, out node))))
            {
                m_treeView.SelectNode(node, true, true, false);
            }
            else
            {
                m_treeView.SelectNode(null, false, false, false);
            }
        }
    }
}
