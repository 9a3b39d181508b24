using System;
using System.Collections.Generic;
using System.Text;
using SolbeTec.GUI.Gadgets;
using System.Xml;
using Core.CoreOS.FileAPI;
using SolbeTec.GUI.Layout;
using SolbeTec.Core.Utils;
using System.Threading;

namespace SolbeTec.Plugins.DialogEditor
{
    class GadgetToolbox
    {
        /// <summary>
        /// Static, so it is shared by every toolbox instance; each load callback sets it to 1
        /// atomically, whether the read succeeded or failed.
        /// </summary>
        private static long ms_loadFinished = 0;

        private TreeView m_treeView = null;
        /// <summary>
        /// Created only in ToolBox_OnLoad, so it stays null if the tree view is missing or the file
        /// fails to load. Gadget entries are keyed by class_name and layout entries by layout_name,
        /// all in this one map.
        /// </summary>
        private Dictionary<string, GadgetInfo> m_gadgets = null;

        public GadgetToolbox(GUI.Gadgets.Window _parentWindow)
        {
            InitTreeView(_parentWindow.FindGadget("toolbox_tree_view", true) as TreeView);
        }

        /// <summary>
        /// A name that is not a key gives null rather than throwing, because TryGetValue leaves
        /// result at its default.
        /// </summary>
        public GadgetInfo this[string _classname]
        {
            get
            {
                GadgetInfo result;
                m_gadgets.TryGetValue(_classname, out result);
                return result;
            }
        }

        /// <summary>
        /// Compares by reference in a linear scan. Group nodes are never stored, so they return
        /// null, as do nodes not built by this toolbox.
        /// </summary>
        public GadgetInfo this[TreeViewNode _treenode]
        {
            get
            {
                foreach (var gadget in m_gadgets.Values)
                {
                    if (gadget.TreeViewNode == _treenode)
                        return gadget;
                }
                return null;
            }
        }

        /// <summary>
        /// A null tree view skips the load entirely, so the toolbox stays empty.
        /// </summary>
        private void InitTreeView(TreeView _treeview)
        {
            if (_treeview != null)
            {
                m_treeView = _treeview;
                // Waits on the returned read, so that loading has finished before the constructor
                // returns.
                SolbeTec.FileAPI.FileSystem.ReadXML("gadget_toolbox.xml", ToolBox_OnLoad, ToolBox_OnError).wait();
            }
        }

        private void ToolBox_OnLoad(object _result, object _userData)
        {
            XmlDocument doc = _result as XmlDocument;
            // The map is created even when the result is not an XmlDocument, which gives an empty
            // toolbox.
            m_gadgets = new Dictionary<string, GadgetInfo>();
            if (doc != null)
                ProcessGroup(doc.DocumentElement, null);

            Interlocked.Exchange(ref ms_loadFinished, 1);
        }

        private void ToolBox_OnError(FileError _result, string _message, object _userData)
        {
            // The error name becomes part of a localisation key: a FileError value X is looked up
            // as "FileError_X".
            Log.WriteLine(eLog.URGENT, Language.GetString("Error_GadgetToolboxFailedLoad"), Language.GetString("FileError_" + _result.ToString()), _message);
            Interlocked.Exchange(ref ms_loadFinished, 1);
        }

        /// <summary>
        /// Recurses through nested Group elements, building the tree in document order. Elements
        /// with any other name are ignored.
        /// </summary>
        private void ProcessGroup(XmlElement _groupElement, TreeViewNode _parent)
        {
            // Only element children: comments and text between them are passed over.
            foreach (XmlElement xe in _groupElement.SelectNodes("*"))
            {
                switch (xe.LocalName)
                {
                    case "Group":
                        // A group with an empty or missing name is skipped together with
                        // everything inside it.
                        string localname = xe.GetAttribute("group_localise_name");
                        if (!String.IsNullOrEmpty(localname))
                        {
                            TreeViewNode newnode = AddGadgetNode(localname, _parent);
                            // Groups are only containers, so they cannot be dragged. They get no
                            // GadgetInfo entry.
                            newnode.AllowDrag = false;
                            ProcessGroup(xe, newnode);
                        }
                        break;
                    case "Gadget":
                        ProcessGadget(xe, _parent);
                        break;
                    case "Layout":
                        ProcessLayout(xe, _parent);
                        break;
                }
            }
        }

        /// <summary>
        /// Adds a gadget entry only when LayoutManager can supply a constructor for the class name.
        /// Otherwise it logs the name, and no tree node is created.
        /// </summary>
        protected void ProcessGadget(XmlElement _gadgetnode, TreeViewNode _parentNode)
        {
            string class_name = _gadgetnode.GetAttribute("class_name");
            string localname = _gadgetnode.GetAttribute("gadget_localise_name");
            if (class_name != null && localname != null)
            {
                var ctor = LayoutManager.GetGadgetConstructor(class_name);
                if (ctor != null)
                {
                    GadgetInfo gi = new GadgetInfo()
                    {
                        TreeViewNode = AddGadgetNode(localname, _parentNode),
                        Constructor = ctor,
                        LocalisedCaption = localname,
                    };
                    // Add throws on a duplicate key, so a class_name repeated anywhere in the
                    // file, or matching a layout_name, stops the load.
                    m_gadgets.Add(class_name, gi);
                }
                else
                    Log.WriteLine(eLog.URGENT, Language.GetString("Error_GadgetToolboxInvalidGadget"), class_name);
            }
        }

        protected void ProcessLayout(XmlElement _layoutnode, TreeViewNode _parentNode)
        {
            string layout_name = _layoutnode.GetAttribute("layout_name");
            string localname = _layoutnode.GetAttribute("gadget_localise_name");
            if (layout_name != null && localname != null)
            {
                // The name is first turned into an ID, and the layout is then fetched by that ID.
                var layout = LayoutManager.RetrieveLayout(LayoutManager.RetrieveLayoutID(layout_name));
                if (layout != null)
                {
                    GadgetInfo gi = new GadgetInfo()
                    {
                        TreeViewNode = AddGadgetNode(localname, _parentNode),
                        LayoutNode = layout,
                        LocalisedCaption = localname,
                    };
                    // This shares the key space with gadget class names, so the same duplicate
                    // rule applies.
                    m_gadgets.Add(layout_name, gi);
                }
                else
                    Log.WriteLine(eLog.URGENT, Language.GetString("Error_GadgetToolboxInvalidGadget"), layout_name);
            }
        }

        /// <summary>
        /// Each node is a styled label whose caption is a localisation key, not display text.
        /// </summary>
        private TreeViewNode AddGadgetNode(string _localiseName, TreeViewNode _parent)
        {
            GUI.Gadgets.Label label = new GUI.Gadgets.Label();
            label.StyleName = "toolbox_label";
            label.LocalisationCaption = _localiseName;
            return m_treeView.AddNode(label, _parent, -1);
        }

        /// <summary>
        /// In the entries built here, gadget entries set Constructor and layout entries set
        /// LayoutNode, and the other field stays null.
        /// </summary>
        public class GadgetInfo
        {
            public TreeViewNode TreeViewNode = null;
            public Func<GUI.IGadget> Constructor = null;
            public XmlElement LayoutNode = null;
            public string LocalisedCaption;
        }
    }
}
