// Stand-in for the host IDE's window manager: a headless desktop of windows and tabs, gadgets
// built from layout XML, focus, cursors and the frame step.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Layout;
using SolbeTec.GUI.Styles;

namespace SolbeTec.GUI
{
    public class WindowManager
    {
        internal const float ScreenWidth = 1280;
        internal const float ScreenHeight = 800;
        private static readonly string[] ms_specialAttributes = { "layout_id", "layout_guid", "stylename", "is_clipped" };

        private static List<Window> ms_windows = new List<Window>();
        private List<Window> m_desktopWindows = new List<Window>();
        private List<TabItem> m_desktopTabs = new List<TabItem>();
        private Dictionary<int, string> m_cursors = new Dictionary<int, string>();
        private int m_nextCursor;

        public static WeakEvent<PreProcessEvent> OnPreProcess { get; set; }
        public static WeakEvent<PostLayoutEvent> OnPostLayout { get; set; }
        public static int MouseX { get; internal set; }
        public static int MouseY { get; internal set; }

        /// <summary>
        /// The host's one window manager.
        /// </summary>
        internal static WindowManager Instance { get; private set; }
        internal static GUIBase Focus { get; private set; }

        internal static void Reset()
        {
            Instance = new WindowManager();
            ms_windows.Clear();
            Focus = null;
            OnPreProcess = null;
            OnPostLayout = null;
        }

        public static bool MouseIsOverGadget(GUIBase _gadget, int _mousex, int _mousey)
        {
            Core.rect area = _gadget.AbsoluteContentRect;
            return _mousex >= area.left && _mousex <= area.right && _mousey >= area.top && _mousey <= area.bottom;
        }

        //
        // Gadgets from layout XML
        //
        public List<IGadget> CreateLayout(string _layoutname)
        {
            LayoutID id = LayoutManager.RetrieveLayoutID(_layoutname);
            XmlElement layout = LayoutManager.RetrieveLayout(id);
            return layout != null ? CreateGadgets(layout, id) : new List<IGadget>();
        }

        /// <summary>
        /// Builds the root gadgets of a Layout element; they and everything inside them belong to a
        /// new instance of that layout, and Layout references inside to instances of their own.
        /// </summary>
        public List<IGadget> CreateGadgets(XmlElement _layout, LayoutID _layoutid)
        {
            LayoutID id = _layoutid ?? new LayoutID(_layout.GetAttribute("layout_name"), _layout.GetAttribute("layout_guid"));
            LayoutInstanceID instance = new LayoutInstanceID(id, new UniqueIDHelper<string>(id.Name, Guid.NewGuid().ToString()));
            return ReadGadgets(_layout, instance).ConvertAll(x => (IGadget)x);
        }

        public IGadget CreateGadget(XmlElement _element)
        {
            if (_element.LocalName == "Layout")
            {
                return ReadGadgets(_element, InstanceOf(_element)).FirstOrDefault();
            }
            return ReadGadget(_element, null);
        }

        /// <summary>
        /// The sub-layout instance a Layout reference names; a reference saved without its group
        /// is a new instance.
        /// </summary>
        internal static LayoutInstanceID InstanceOf(XmlElement _layout)
        {
            LayoutID id = new LayoutID(_layout.GetAttribute("layout_name"), _layout.GetAttribute("layout_guid"));
            string group = _layout.GetAttribute("group_guid");
            return new LayoutInstanceID(id, new UniqueIDHelper<string>(_layout.GetAttribute("group_name"), group.Length > 0 ? group : Guid.NewGuid().ToString()));
        }

        private static List<GUIBase> ReadGadgets(XmlElement _parent, LayoutInstanceID _owner)
        {
            List<GUIBase> gadgets = new List<GUIBase>();
            foreach (XmlElement element in _parent.ChildNodes.OfType<XmlElement>())
            {
                if (element.LocalName == "Layout")
                {
                    gadgets.AddRange(ReadGadgets(element, InstanceOf(element)));
                }
                else
                {
                    GUIBase gadget = ReadGadget(element, _owner);
                    if (gadget != null)
                    {
                        gadgets.Add(gadget);
                    }
                }
            }
            return gadgets;
        }

        private static GUIBase ReadGadget(XmlElement _element, LayoutInstanceID _owner)
        {
            Type type = LayoutManager.GetGadgetType(_element.LocalName);
            if (type == null)
            {
                return null;
            }

            GUIBase gadget = (GUIBase)Activator.CreateInstance(type);
            gadget.OwnerLayout = _owner;
            if (_element.HasAttribute("layout_id"))
            {
                gadget.LayoutID = new LayoutID(_element.GetAttribute("layout_id"), _element.GetAttribute("layout_guid"));
            }
            if (_element.HasAttribute("stylename"))
            {
                gadget.StyleName = _element.GetAttribute("stylename");
            }

            List<StyleManager.StyleValue> values = new List<StyleManager.StyleValue>();
            foreach (XmlAttribute attribute in _element.Attributes)
            {
                if (!ms_specialAttributes.Contains(attribute.Name))
                {
                    LayoutManager.ParseAttribute(attribute.Name, attribute.Value, values);
                }
            }
            StyleManager.Set(gadget, values, true);

            foreach (XmlElement child in _element.ChildNodes.OfType<XmlElement>())
            {
                int group = Array.IndexOf(GUIBase.GroupNames, child.LocalName);
                if (child.LocalName == "ContextMenu")
                {
                    gadget.ContextMenu = ReadGadget(child, _owner) as ContextMenu;
                }
                foreach (GUIBase member in group >= 0 ? ReadGadgets(child, _owner) : new List<GUIBase>())
                {
                    if (group == GUIBase.GadgetsGroup)
                    {
                        gadget.AddGadget(member);
                    }
                    else if (group == GUIBase.ChildGadgetsGroup)
                    {
                        gadget.AddChildGadget(member);
                    }
                    else
                    {
                        gadget.AddWindow(member);
                    }
                }
            }

            gadget.LayoutCreated();
            return gadget;
        }

        //
        // Desktop, windows and focus
        //
        public TabItem OpenLocalisedDesktopTab(string _localisecaption, int _index)
        {
            TabItem tab = new TabItem(_localisecaption, true);
            m_desktopTabs.Insert(_index >= 0 && _index < m_desktopTabs.Count ? _index : m_desktopTabs.Count, tab);
            return tab;
        }

        public void AddWindow(Window _window, bool _a, bool _b, int _index)
        {
            m_desktopWindows.Insert(_index >= 0 && _index < m_desktopWindows.Count ? _index : m_desktopWindows.Count, _window);
            BringToFront(_window);
        }

        internal IEnumerable<Window> DesktopWindows
        {
            get { return m_desktopWindows.Where(x => !x.Destroyed); }
        }

        internal IEnumerable<TabItem> DesktopTabs
        {
            get { return m_desktopTabs; }
        }

        /// <summary>
        /// The open windows, the topmost first.
        /// </summary>
        internal IEnumerable<Window> OpenWindows
        {
            get
            {
                foreach (Window window in Enumerable.Reverse(ms_windows.ToList()))
                {
                    GUIBase root = window;
                    while (root.parent != null)
                    {
                        root = root.parent;
                    }
                    if (!window.Destroyed && m_desktopWindows.Contains(root))
                    {
                        yield return window;
                    }
                }
            }
        }

        internal static void BringToFront(Window _window)
        {
            if (_window != null)
            {
                ms_windows.Remove(_window);
                ms_windows.Add(_window);
            }
        }

        internal static void Forget(GUIBase _gadget)
        {
            ms_windows.Remove(_gadget as Window);
            if (Focus == _gadget)
            {
                Focus = null;
            }
        }

        public void SetFocus(GUIBase _gadget, bool _focus)
        {
            if (_focus)
            {
                Focus = _gadget;
            }
            else if (Focus == _gadget)
            {
                Focus = null;
            }
        }

        public int AddCursor(string _cursorname)
        {
            m_cursors[++m_nextCursor] = _cursorname;
            return m_nextCursor;
        }

        public void RemoveCursor(int _cursorid)
        {
            m_cursors.Remove(_cursorid);
        }

        /// <summary>
        /// The name of the cursor shown now: the one added last and not yet removed.
        /// </summary>
        internal string Cursor
        {
            get { return m_cursors.Count > 0 ? m_cursors[m_cursors.Keys.Max()] : null; }
        }

        //
        // The frame step
        //
        public void RunFrame()
        {
            TimeSpan deltatime = TimeSpan.FromMilliseconds(16);
            if (OnPreProcess != null)
            {
                OnPreProcess.Throw(deltatime);
            }

            foreach (GUIBase gadget in LiveGadgets())
            {
                if (gadget.m_layoutDirty && !gadget.Destroyed)
                {
                    gadget.m_layoutDirty = false;
                    if (gadget.OnLayoutUpdate != null)
                    {
                        gadget.OnLayoutUpdate.Throw(true, gadget.RelativeContentRect, gadget.AbsoluteClipRect);
                    }
                }
            }

            if (OnPostLayout != null)
            {
                OnPostLayout.Throw();
            }

            foreach (GUIBase gadget in LiveGadgets())
            {
                if (gadget.OnPostClientRender != null && !gadget.Disabled && !gadget.Destroyed)
                {
                    gadget.OnPostClientRender.Throw(deltatime, gadget.AbsoluteContentRect);
                }
            }
        }

        private List<GUIBase> LiveGadgets()
        {
            List<GUIBase> gadgets = new List<GUIBase>();
            foreach (Window window in DesktopWindows)
            {
                gadgets.Add(window);
                window.FindGadgets(typeof(GUIBase), gadgets, true, true);
            }
            return gadgets;
        }
    }
}
