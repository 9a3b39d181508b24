// Stand-in for the host IDE's gadget library: headless gadgets that keep their state, raise their
// events when the user acts, and draw nothing.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Gadgets.Documents;
using SolbeTec.GUI.Layout;
using SolbeTec.GUI.Styles;
using SolbeTec.TextEditor;

namespace SolbeTec.GUI.Gadgets
{
    public delegate void TreeViewNodeSelected(TreeViewNode _selected);
    public delegate void TreeViewNodeDropped(TreeViewNode _node, TreeViewNode _oldParent, TreeViewNode _newParent, int _newIndex);
    public delegate void TreeViewReceiveDroppedGadget(GUIBase _gadget, TreeViewNode _newParent, int _newIndex);

    public enum eWindowCloseReason
    {
        Force,
        Cancel,
    }

    [Flags]
    public enum eWindowFlags
    {
        Show = 1,
        Movable = 2,
        Closeable = 4,
        Resizeable = 8,
    }

    public enum eListSelectionMode
    {
        Single,
        Multiple,
    }

    public interface IInputGadget
    {
        WeakEvent<InputValueChanged> OnValueChanged { get; set; }
        string ValueToString();
        void ValueFromString(string _value);
    }

    /// <summary>
    /// A gadget showing a caption, or the text of a language key when one is set.
    /// </summary>
    public abstract class CaptionGadget : GUIBase
    {
        [CSS("caption", "the text shown")]
        public string Caption { get; set; } = string.Empty;

        [CSS("localise_caption", "the language key of the text shown, used in place of the caption")]
        public string LocalisationCaption { get; set; } = string.Empty;

        public string[] LocalisationArguments { get; set; }

        internal override string ShownText
        {
            get { return string.IsNullOrEmpty(LocalisationCaption) ? Caption : Language.GetString(LocalisationCaption, LocalisationArguments ?? new string[0]); }
        }

        protected void SetSize(float _width, float _height)
        {
            Width = new GUIAlignmentInput(_width, eGUIAlignmentMode.eGUIAlignmentAbsolute);
            Height = new GUIAlignmentInput(_height, eGUIAlignmentMode.eGUIAlignmentAbsolute);
        }
    }

    public class Label : CaptionGadget
    {
        public Label()
        {
            SetSize(100, 20);
        }

        public Label(string _caption)
            : this()
        {
            Caption = _caption;
        }
    }

    public class Button : CaptionGadget
    {
        public Button()
        {
            SetSize(100, 24);
        }

        public WeakEvent<ButtonClick> OnButtonClick { get; set; }
    }

    public class CheckBox
    {
        public bool Checked { get; set; }
        public WeakEvent<CheckBoxUpdatedCallback> OnUpdated { get; set; }
    }

    public class MenuEntry : CaptionGadget
    {
        public MenuEntry()
        {
            Active = true;
        }

        [CSS("checkable", "whether the entry has a check box")]
        public bool Checkable
        {
            get { return CheckBox != null; }
            set { CheckBox = value ? (CheckBox ?? new CheckBox()) : null; }
        }

        public CheckBox CheckBox { get; private set; }
        public bool Active { get; set; }

        public bool Checked
        {
            get { return CheckBox != null && CheckBox.Checked; }
            set
            {
                if (CheckBox != null)
                {
                    CheckBox.Checked = value;
                }
            }
        }

        public WeakEvent<ButtonClick> OnButtonClick { get; set; }
    }

    public class ContextMenu : GUIBase
    {
        public WeakEvent<ButtonStateChange> OnActiveStateChange { get; set; }

        public MenuEntry RetrieveEntry(string _id, bool _recursive = false)
        {
            return FindGadget(_id, true) as MenuEntry;
        }

        public MenuEntry AddEntry(string _caption, ButtonClick _callback)
        {
            MenuEntry entry = new MenuEntry { Caption = _caption };
            entry.OnButtonClick += _callback;
            AddGadget(entry);
            return entry;
        }

        public MenuEntry AddLocalisedEntry(string _localisecaption, ButtonClick _callback)
        {
            MenuEntry entry = AddEntry(string.Empty, _callback);
            entry.LocalisationCaption = _localisecaption;
            return entry;
        }

        public void RemoveEntry(GUIBase _entry)
        {
            RemoveGadget(_entry);
        }

        /// <summary>
        /// Makes this menu the context menu of the gadget too.
        /// </summary>
        public void AttachToGadget(GUIBase _gadget, bool _flag)
        {
            _gadget.ContextMenu = this;
        }
    }

    public class MenuBar : GUIBase
    {
        public MenuBar()
        {
            Height = new GUIAlignmentInput(24, eGUIAlignmentMode.eGUIAlignmentAbsolute);
        }

        public MenuBarEntry RetrieveBarEntry(string _id, bool _recursive)
        {
            return FindGadget(_id, _recursive) as MenuBarEntry;
        }

        public MenuEntry RetrieveMenuEntry(string _id, bool _recursive = false)
        {
            return FindGadget(_id, true) as MenuEntry;
        }

        public void RetrieveMenuEntryAndMenu(string _id, out ContextMenu _menu, out MenuEntry _entry)
        {
            _entry = RetrieveMenuEntry(_id);
            _menu = _entry != null ? _entry.parent as ContextMenu : null;
        }
    }

    /// <summary>
    /// A menu-bar item; its drop-down is its context menu.
    /// </summary>
    public class MenuBarEntry : CaptionGadget
    {
        public ContextMenu Menu
        {
            get { return ContextMenu ?? (ContextMenu = new ContextMenu()); }
        }
    }

    public class TextBox : GUIBase, IInputGadget
    {
        public TextBox()
        {
            Width = new GUIAlignmentInput(120, eGUIAlignmentMode.eGUIAlignmentAbsolute);
            Height = new GUIAlignmentInput(22, eGUIAlignmentMode.eGUIAlignmentAbsolute);
        }

        [CSS("text", "the text in the box", eCSSMode.eMode_Polled)]
        public string Text { get; set; } = string.Empty;

        public WeakEvent<InputValueChanged> OnValueChanged { get; set; }

        public string ValueToString()
        {
            return Text;
        }

        public void ValueFromString(string _value)
        {
            Text = _value ?? string.Empty;
        }

        /// <summary>
        /// The user replaces the text; false when the box does not take it.
        /// </summary>
        internal virtual bool Type(string _text)
        {
            Text = _text;
            if (OnValueChanged != null)
            {
                OnValueChanged.Throw(_text);
            }
            return true;
        }

        internal override string ShownText
        {
            get { return Text; }
        }
    }

    public class NumericTextBox : TextBox
    {
        internal override bool Type(string _text)
        {
            double number;
            return (_text.Length == 0 || double.TryParse(_text, NumberStyles.Float, CultureInfo.InvariantCulture, out number)) && base.Type(_text);
        }
    }

    public class ListBox : GUIBase, IInputGadget
    {
        private List<GUIBase> m_items = new List<GUIBase>();
        private List<GUIBase> m_selected = new List<GUIBase>();

        public ListBox()
        {
            Width = new GUIAlignmentInput(150, eGUIAlignmentMode.eGUIAlignmentAbsolute);
            Height = new GUIAlignmentInput(100, eGUIAlignmentMode.eGUIAlignmentAbsolute);
        }

        [CSS("selection_mode", "whether one item or several can be selected")]
        public eListSelectionMode SelectionMode { get; set; }

        public WeakEvent<InputValueChanged> OnValueChanged { get; set; }

        internal IEnumerable<GUIBase> Items
        {
            get { return m_items; }
        }

        internal bool IsSelected(GUIBase _item)
        {
            return m_selected.Contains(_item);
        }

        /// <summary>
        /// The captions of the selected items, joined as a flags enum writes its names.
        /// </summary>
        public string ValueToString()
        {
            return string.Join(", ", m_selected.Select(x => x.ShownText));
        }

        public void ValueFromString(string _value)
        {
            List<string> names = (_value ?? string.Empty).Split(',').Select(x => x.Trim()).ToList();
            m_selected = m_items.Where(x => names.Contains(x.ShownText)).ToList();
        }

        /// <summary>
        /// One item a name of the enum; a flags enum lets several be selected.
        /// </summary>
        public void AddEnumList(System.Type _enumType)
        {
            if (_enumType.IsDefined(typeof(FlagsAttribute), false))
            {
                SelectionMode = eListSelectionMode.Multiple;
            }
            foreach (string name in Enum.GetNames(_enumType))
            {
                AddListItem(new Label(name), -1);
            }
        }

        public List<GUIBase> GadgetSelections
        {
            get { return new List<GUIBase>(m_selected); }
        }

        public void RemoveAllListItems(bool _flag)
        {
            m_items.Clear();
            m_selected.Clear();
        }

        public void AddListItem(GUIBase _item, int _index)
        {
            m_items.Insert(_index >= 0 && _index < m_items.Count ? _index : m_items.Count, _item);
        }

        public int GetListItemIndex(GUIBase _item)
        {
            return m_items.IndexOf(_item);
        }

        public void SelectListItem(int _index, bool _flag)
        {
            if (_index >= 0 && _index < m_items.Count)
            {
                Select(m_items[_index], SelectionMode == eListSelectionMode.Multiple);
            }
        }

        private void Select(GUIBase _item, bool _keepOthers)
        {
            HashSet<GUIBase> selected = new HashSet<GUIBase>(_keepOthers ? m_selected : new List<GUIBase>());
            selected.Add(_item);
            m_selected = m_items.Where(selected.Contains).ToList();
        }

        /// <summary>
        /// The user picks the item with that caption: it replaces the selection, or in a
        /// multiple-selection list it is toggled.
        /// </summary>
        internal bool Choose(string _caption)
        {
            GUIBase item = m_items.Find(x => x.ShownText == _caption);
            if (item == null)
            {
                return false;
            }
            if (SelectionMode == eListSelectionMode.Multiple && m_selected.Contains(item))
            {
                m_selected.Remove(item);
            }
            else
            {
                Select(item, SelectionMode == eListSelectionMode.Multiple);
            }
            if (OnValueChanged != null)
            {
                OnValueChanged.Throw(ValueToString());
            }
            return true;
        }
    }

    public class ComboBox : GUIBase, IInputGadget
    {
        public ComboBox()
        {
            SelectionListBox = new ListBox();
            Width = new GUIAlignmentInput(120, eGUIAlignmentMode.eGUIAlignmentAbsolute);
            Height = new GUIAlignmentInput(22, eGUIAlignmentMode.eGUIAlignmentAbsolute);
        }

        public ListBox SelectionListBox { get; private set; }
        public WeakEvent<InputValueChanged> OnValueChanged { get; set; }

        /// <summary>
        /// The caption of the selected item.
        /// </summary>
        public string ValueToString()
        {
            return SelectionListBox.ValueToString();
        }

        public void ValueFromString(string _value)
        {
            SelectionListBox.ValueFromString(_value);
        }

        public void AddItem(GUIBase _item)
        {
            SelectionListBox.AddListItem(_item, -1);
        }

        internal bool Choose(string _caption)
        {
            if (!SelectionListBox.Choose(_caption))
            {
                return false;
            }
            if (OnValueChanged != null)
            {
                OnValueChanged.Throw(ValueToString());
            }
            return true;
        }

        internal override string ShownText
        {
            get { return ValueToString(); }
        }
    }

    public class StackPanel : GUIBase
    {
        /// <summary>
        /// A copy of the stacked children in order.
        /// </summary>
        public List<GUIBase> StackedGadgets
        {
            get { return Children.ToList(); }
        }
    }

    /// <summary>
    /// One row or column size of a grid: "auto", or a number with "px", "%" or "*".
    /// </summary>
    public class GridLayout
    {
        private static readonly string[] ms_units = { "px", "%", "*" };
        private float m_size;
        private string m_unit;

        public GridLayout()
        {
            m_unit = "auto";
        }

        internal static GridLayout Parse(string _text)
        {
            string text = _text.Trim();
            GridLayout layout = new GridLayout();
            string unit = ms_units.FirstOrDefault(x => text.EndsWith(x));
            if (unit != null)
            {
                string number = text.Substring(0, text.Length - unit.Length);
                layout.m_unit = unit;
                layout.m_size = number.Length == 0 && unit == "*" ? 1 : float.Parse(number, NumberStyles.Float, CultureInfo.InvariantCulture);
            }
            else if (text != "auto")
            {
                throw new FormatException(_text + " is not a grid size");
            }
            return layout;
        }

        public override string ToString()
        {
            return m_unit == "auto" ? m_unit : m_size.ToString(CultureInfo.InvariantCulture) + m_unit;
        }
    }

    public class Grid : GUIBase
    {
        public Grid()
        {
            Rows = new[] { new GridLayout() };
            Columns = new[] { new GridLayout() };
        }

        [CSS("rows", "the sizes of the grid's rows")]
        public GridLayout[] Rows { get; set; }

        [CSS("columns", "the sizes of the grid's columns")]
        public GridLayout[] Columns { get; set; }

        /// <summary>
        /// Adds a gadget to a cell; as nothing is drawn, the cell only orders the children.
        /// </summary>
        public void AddGadget(GUIBase _gadget, int _row, int _column)
        {
            AddGadget(_gadget);
        }
    }

    public class Window : GUIBase
    {
        public Window()
            : this(eWindowFlags.Show | eWindowFlags.Movable | eWindowFlags.Closeable)
        {
        }

        public Window(eWindowFlags _flags)
        {
            Flags = _flags;
            Width = new GUIAlignmentInput(300, eGUIAlignmentMode.eGUIAlignmentAbsolute);
            Height = new GUIAlignmentInput(200, eGUIAlignmentMode.eGUIAlignmentAbsolute);
        }

        [CSS("title", "the window's title")]
        public string Title { get; set; } = string.Empty;

        [CSS("localise_title", "the language key of the window's title, used in place of the title")]
        public string LocaliseTitle { get; set; } = string.Empty;

        [CSS("window_flags", "how the window can be handled")]
        public eWindowFlags Flags { get; set; }

        public WeakEvent<OnCloseDelegate> OnCloseBegin { get; set; }

        public void AddChildGadget(GUIBase _gadget, bool _flag)
        {
            AddChildGadget(_gadget, -1);
        }

        public void Close(eWindowCloseReason _reason)
        {
            if (!Destroyed)
            {
                if (OnCloseBegin != null)
                {
                    OnCloseBegin.Throw();
                }
                Destroy();
            }
        }

        public void OnCloseButtonClick()
        {
            Close(eWindowCloseReason.Cancel);
        }

        internal override string ShownText
        {
            get { return string.IsNullOrEmpty(LocaliseTitle) ? Title : Language.GetString(LocaliseTitle); }
        }
    }

    public class PopupWindow : Window
    {
    }

    public class TabItem
    {
        private bool m_localised;

        internal TabItem(string _name, bool _localised)
        {
            Name = _name;
            m_localised = _localised;
        }

        internal string Name { get; private set; }
        public GUIBase TabPanel { get; internal set; }
        public bool IgnoreLayoutSerialization { get; set; }

        internal string Caption
        {
            get { return m_localised ? Language.GetString(Name) : Name; }
        }
    }

    public class TabControl : GUIBase
    {
        private List<TabItem> m_tabs = new List<TabItem>();

        public TabItem ActiveTab { get; private set; }

        internal IEnumerable<TabItem> Tabs
        {
            get { return m_tabs; }
        }

        public TabItem FindDocumentTab(string _name)
        {
            return m_tabs.Find(x => x.Name == _name);
        }

        public DocumentTabItem AddTextDocumentTab(string _name, string _content, TextEditorSettings _settings, bool _a, bool _b, bool _c)
        {
            DocumentTabItem tab = new DocumentTabItem(_name) { TabPanel = new TextEditorPanel(_content) };
            m_tabs.Add(tab);
            ActiveTab = tab;
            return tab;
        }

        public void ActivateTab(TabItem _tab)
        {
            if (m_tabs.Contains(_tab))
            {
                ActiveTab = _tab;
            }
        }

        public void CloseTab(TabItem _tab)
        {
            if (m_tabs.Remove(_tab))
            {
                _tab.TabPanel.Destroy();
                if (ActiveTab == _tab)
                {
                    ActiveTab = m_tabs.LastOrDefault();
                }
            }
        }

        public void CloseAllTabs()
        {
            foreach (TabItem tab in m_tabs.ToList())
            {
                CloseTab(tab);
            }
        }
    }

    public class TreeView : GUIBase
    {
        private TreeViewNode m_root = new TreeViewNode(null);

        public TreeView()
        {
            m_root.m_parent = this;
            Width = new GUIAlignmentInput(150, eGUIAlignmentMode.eGUIAlignmentAbsolute);
            Height = new GUIAlignmentInput(150, eGUIAlignmentMode.eGUIAlignmentAbsolute);
        }

        public List<TreeViewNode> Nodes
        {
            get { return m_root.Nodes; }
        }

        /// <summary>
        /// The hidden node that holds the top-level nodes; drops at the top are made into it.
        /// </summary>
        internal TreeViewNode Root
        {
            get { return m_root; }
        }

        internal TreeViewNode SelectedNode { get; private set; }

        public WeakEvent<TreeViewNodeSelected> OnNodeSelected { get; set; }
        public WeakEvent<TreeViewNodeDropped> OnNodeDropped { get; set; }
        public WeakEvent<TreeViewReceiveDroppedGadget> OnReceiveDroppedGadget { get; set; }

        public TreeViewNode AddNode(GUIBase _content, TreeViewNode _parent, int _index = -1)
        {
            TreeViewNode owner = _parent ?? m_root;
            TreeViewNode node = new TreeViewNode(_content);
            node.m_parent = owner;
            owner.Nodes.Insert(_index >= 0 && _index < owner.Nodes.Count ? _index : owner.Nodes.Count, node);
            return node;
        }

        public void SelectNode(TreeViewNode _node, bool _a, bool _b, bool _c)
        {
            SelectedNode = _node;
        }

        /// <summary>
        /// The user selects a node.
        /// </summary>
        internal bool Choose(TreeViewNode _node)
        {
            if (!_node.Selectable)
            {
                return false;
            }
            SelectedNode = _node;
            if (OnNodeSelected != null)
            {
                OnNodeSelected.Throw(_node);
            }
            return true;
        }

        /// <summary>
        /// The user drags a node of this tree under another node at an index; the node is moved
        /// there before the event. A node cannot go under itself.
        /// </summary>
        internal bool DropNode(TreeViewNode _node, TreeViewNode _newParent, int _index)
        {
            for (GUIBase ancestor = _newParent; ancestor != null; ancestor = ancestor.parent)
            {
                if (ancestor == _node)
                {
                    return false;
                }
            }

            TreeViewNode oldParent = (TreeViewNode)_node.parent;
            oldParent.Nodes.Remove(_node);
            int index = Math.Max(0, Math.Min(_index, _newParent.Nodes.Count));
            _newParent.Nodes.Insert(index, _node);
            _node.m_parent = _newParent;
            if (OnNodeDropped != null)
            {
                OnNodeDropped.Throw(_node, oldParent, _newParent, index);
            }
            return true;
        }

        /// <summary>
        /// The user drops a gadget from elsewhere (a node of another tree) under a node; a place
        /// holder stands at the index while the event runs.
        /// </summary>
        internal void ReceiveGadget(GUIBase _gadget, TreeViewNode _newParent, int _index)
        {
            int index = Math.Max(0, Math.Min(_index, _newParent.Nodes.Count));
            TreeViewNode placeholder = new TreeViewNode(null);
            placeholder.m_parent = _newParent;
            _newParent.Nodes.Insert(index, placeholder);
            try
            {
                if (OnReceiveDroppedGadget != null)
                {
                    OnReceiveDroppedGadget.Throw(_gadget, _newParent, index);
                }
            }
            finally
            {
                _newParent.Nodes.Remove(placeholder);
            }
        }

        internal override IEnumerable<GUIBase> ShownChildren
        {
            get { return Nodes; }
        }
    }

    /// <summary>
    /// A tree node: its content gadget is its child, its child nodes are in Nodes.
    /// </summary>
    public class TreeViewNode : GUIBase
    {
        public TreeViewNode(GUIBase _content)
        {
            Selectable = true;
            AllowDrag = true;
            if (_content != null)
            {
                AddGadget(_content);
            }
        }

        public List<TreeViewNode> Nodes { get; } = new List<TreeViewNode>();
        public bool AllowDrag { get; set; }
        public bool Selectable { get; set; }
        public bool Expanded { get; private set; }

        public void Expand()
        {
            Expanded = true;
        }

        internal override IEnumerable<GUIBase> ShownChildren
        {
            get { return Children.Concat(Nodes); }
        }

        /// <summary>
        /// The captions of the labels in the node's content, joined.
        /// </summary>
        internal override string ShownText
        {
            get
            {
                List<GUIBase> parts = Children.ToList();
                foreach (GUIBase child in Children)
                {
                    child.FindGadgets(typeof(Label), parts, true, true);
                }
                return string.Concat(parts.OfType<Label>().Select(x => x.ShownText));
            }
        }
    }
}

namespace SolbeTec.GUI.Gadgets.Documents
{
    public class DocumentTabItem : TabItem
    {
        internal DocumentTabItem(string _name)
            : base(_name, false)
        {
        }

        /// <summary>
        /// Tabs are never dragged between tab controls here, so there is nothing to allow.
        /// </summary>
        public void EnableTabTransfer(bool _enable)
        {
        }
    }
}
