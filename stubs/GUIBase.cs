// Stand-in for the host IDE's gadget base: gadget trees in memory, layout XML out, and anchor
// arithmetic for positions; nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Xml;
using OpenTK.Input;
using SolbeTec.Core;
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Layout;
using SolbeTec.GUI.Styles;
using SolbeTec.Graphics;

namespace SolbeTec.GUI
{
    public delegate void ButtonClick();
    public delegate void ButtonStateChange(bool _active);
    public delegate void CheckBoxUpdatedCallback(bool _checked);
    public delegate void DestroyedCallback(GUIBase _gadget);
    public delegate void EditingGadgetChanged(GUIBase _gadget);
    public delegate void GadgetDragCallback(List<GUIBase> _dragList, float _mousex, float _mousey);
    public delegate void InputValueChanged(string _value);
    public delegate bool KeyDownCallback(Key _key, uint _scanCode, KeyModifiers _modifiers, bool _repeat);
    public delegate void LayoutUpdateCallback(bool _updated, rect _contentRect, rect _clipRect);
    public delegate void MouseCallback(float _mousex, float _mousey, eMouseButtons _buttons);
    public delegate void OnCloseDelegate();
    public delegate void PostLayoutEvent();
    public delegate void PreProcessEvent(TimeSpan _deltatime);
    public delegate void RenderCallback(TimeSpan _deltatime, rect _content);
    public delegate bool WillAcceptDragCallback(List<GUIBase> _gadgets, float _mousex, float _mousey);

    [Flags]
    public enum eMouseButtons
    {
        eLeft = 1,
    }

    [Flags]
    public enum eGUIFrame
    {
        None = 0,
    }

    public interface IGadget
    {
        XmlElement Save(XmlElement _parent, XmlDocument _document);
    }

    public interface IEditingGadget
    {
        WeakEvent<EditingGadgetChanged> OnGadgetEdited { get; set; }
        List<GUIBase> SelectedForEdit(ContextMenu _menu);
        List<GUIBase> ChildSelectedForEdit(GUIBase _child, ContextMenu _menu);
        void ChildSelectedForDelete(GUIBase _child);
        GUIBase FindMouseOverLayoutGadget(GUIBase _gadget);
        string AdditionalHierarchyInfo(GUIBase _child);
        bool BlockHierarchyDraggingForGadget(GUIBase _child);
        List<EditingGadgetProperty> GetAdditionalPropertiesForGadget(GUIBase _child);
        void UpdateAdditionalPropertiesForGadget(GUIBase _child, Dictionary<string, string> _attributes);
    }

    public class EditingGadgetProperty
    {
        public string GroupClassName { get; set; }
        public Type PropertyType { get; set; }
        public string PropertyName { get; set; }
        public string PropertyValue { get; set; }
    }

    /// <summary>
    /// A 9-slice frame; its image is held by the ImageManager, and rendering draws nothing.
    /// </summary>
    public class GUIFrame
    {
        private string m_frameName;

        public irect[] Sizes { get; set; }
        public eGUIFrame FrameFlags { get; set; }

        public string FrameName
        {
            get { return m_frameName; }
            set { m_frameName = value; ImageManager.Load(value); }
        }

        public void RenderFrame(float _x, float _y, float _w, float _h, Colour _colour)
        {
        }
    }

    /// <summary>
    /// The base of every gadget. Children sit in three groups: Gadgets (unclipped), ChildGadgets
    /// (clipped) and ChildWindows. Rectangles are computed from the anchors whenever they are read.
    /// </summary>
    public class GUIBase : GUIStyle, IGadget
    {
        internal const int GadgetsGroup = 0;
        internal const int ChildGadgetsGroup = 1;
        internal const int ChildWindowsGroup = 2;
        internal static readonly string[] GroupNames = { "Gadgets", "ChildGadgets", "ChildWindows" };

        private List<GUIBase>[] m_groups = { new List<GUIBase>(), new List<GUIBase>(), new List<GUIBase>() };
        internal GUIBase m_parent;
        private GUIAlignmentInput[] m_anchors = new GUIAlignmentInput[4];
        private GUIAlignmentInput m_width;
        private GUIAlignmentInput m_height;
        private GUILayout m_layout = new GUILayout();
        private List<LayoutInstanceID> m_subLayouts = new List<LayoutInstanceID>();
        internal bool m_layoutDirty = true;

        public GUIBase()
        {
            HandleMouseEvents = true;
        }

        public GUIBase parent { get { return m_parent; } }
        public bool Destroyed { get; private set; }
        public object Tag { get; set; }
        public LayoutID LayoutID { get; set; }
        public LayoutInstanceID OwnerLayout { get; set; }
        public List<LayoutInstanceID> SubLayouts { get { return m_subLayouts; } }
        public ContextMenu ContextMenu { get; set; }
        public GUILayout Layout { get { return m_layout; } }
        public bool HandleMouseEvents { get; set; }
        public bool Disabled { get { return m_layout.RequestDisabled; } }
        public bool Clipped { get { return m_parent != null && m_parent.m_groups[ChildGadgetsGroup].Contains(this); } }
        public bool RequireRender { get; set; }
        public float VerticalScrollValue { get { return 0; } }
        public float HorizontalScrollValue { get { return 0; } }

        public WeakEvent<MouseCallback> OnMouseDown { get; set; }
        public WeakEvent<MouseCallback> OnMouseUp { get; set; }
        public WeakEvent<MouseCallback> OnMouseMove { get; set; }
        public WeakEvent<KeyDownCallback> OnKeyDown { get; set; }
        public WeakEvent<RenderCallback> OnPostClientRender { get; set; }
        public WeakEvent<WillAcceptDragCallback> OnWillAcceptDragGadget { get; set; }
        public WeakEvent<GadgetDragCallback> OnGadgetDropped { get; set; }
        public WeakEvent<GadgetDragCallback> OnDragOver { get; set; }
        public WeakEvent<LayoutUpdateCallback> OnLayoutUpdate { get; set; }
        public WeakEvent<DestroyedCallback> OnDestroyed { get; set; }

        //
        // Anchors and sizes
        //
        [CSS("left", "distance of the left edge from the parent's left edge")]
        public GUIAlignmentInput Left { get { return m_anchors[(int)eGUIEdge.eLeft]; } set { m_anchors[(int)eGUIEdge.eLeft] = value; DirtyLayout(); } }
        [CSS("top", "distance of the top edge from the parent's top edge")]
        public GUIAlignmentInput Top { get { return m_anchors[(int)eGUIEdge.eTop]; } set { m_anchors[(int)eGUIEdge.eTop] = value; DirtyLayout(); } }
        [CSS("right", "distance of the right edge from the parent's right edge")]
        public GUIAlignmentInput Right { get { return m_anchors[(int)eGUIEdge.eRight]; } set { m_anchors[(int)eGUIEdge.eRight] = value; DirtyLayout(); } }
        [CSS("bottom", "distance of the bottom edge from the parent's bottom edge")]
        public GUIAlignmentInput Bottom { get { return m_anchors[(int)eGUIEdge.eBottom]; } set { m_anchors[(int)eGUIEdge.eBottom] = value; DirtyLayout(); } }
        [CSS("width", "width, the parent's whole width when unset")]
        public GUIAlignmentInput Width { get { return m_width; } set { m_width = value; DirtyLayout(); } }
        [CSS("height", "height, the parent's whole height when unset")]
        public GUIAlignmentInput Height { get { return m_height; } set { m_height = value; DirtyLayout(); } }

        public GUIAlignmentInput[] Content
        {
            get { return (GUIAlignmentInput[])m_anchors.Clone(); }
            set { m_anchors = (GUIAlignmentInput[])value.Clone(); DirtyLayout(); }
        }

        public void DirtyLayout()
        {
            m_layoutDirty = true;
            RequireRender = true;
        }

        public point ParentDimensions
        {
            get
            {
                if (m_parent == null)
                {
                    return new point(WindowManager.ScreenWidth, WindowManager.ScreenHeight);
                }
                rect area = m_parent.RelativeContentRect;
                return new point(area.w, area.h);
            }
        }

        public point ParentAbsolutePosition
        {
            get
            {
                if (m_parent == null)
                {
                    return new point(0, 0);
                }
                rect area = m_parent.AbsoluteContentRect;
                return new point(area.x, area.y);
            }
        }

        public rect RelativeContentRect
        {
            get
            {
                point dimensions = ParentDimensions;
                float x, y, w, h;
                Span(m_anchors[(int)eGUIEdge.eLeft], m_anchors[(int)eGUIEdge.eRight], m_width, dimensions.x, out x, out w);
                Span(m_anchors[(int)eGUIEdge.eTop], m_anchors[(int)eGUIEdge.eBottom], m_height, dimensions.y, out y, out h);
                return new rect(x, y, x + w, y + h);
            }
        }

        public rect AbsoluteContentRect
        {
            get
            {
                rect area = RelativeContentRect;
                point origin = ParentAbsolutePosition;
                return new rect(origin.x + area.left, origin.y + area.top, origin.x + area.right, origin.y + area.bottom);
            }
        }

        public rect AbsoluteClipRect { get { return AbsoluteContentRect; } }

        /// <summary>
        /// Both anchors set the span; one anchor and the size place it against that edge; with no
        /// anchor it is centred. An unset size is the whole parent dimension.
        /// </summary>
        private static void Span(GUIAlignmentInput _near, GUIAlignmentInput _far, GUIAlignmentInput _size, float _parentSize, out float _position, out float _length)
        {
            _length = _size != null ? _size.ToPixels(_parentSize) : _parentSize;
            if (_near != null && _far != null)
            {
                _position = _near.ToPixels(_parentSize);
                _length = _parentSize - _position - _far.ToPixels(_parentSize);
            }
            else if (_near != null)
            {
                _position = _near.ToPixels(_parentSize);
            }
            else if (_far != null)
            {
                _position = _parentSize - _far.ToPixels(_parentSize) - _length;
            }
            else
            {
                _position = (_parentSize - _length) / 2;
            }
            _length = Math.Max(0, _length);
        }

        //
        // Children
        //
        internal IEnumerable<GUIBase> Children
        {
            get { return m_groups.SelectMany(x => x); }
        }

        public virtual void LayoutCreated()
        {
        }

        public void AddGadget(GUIBase _gadget, int _index = -1)
        {
            Attach(_gadget, GadgetsGroup, _index);
        }

        public void AddChildGadget(GUIBase _gadget, int _index = -1)
        {
            Attach(_gadget, ChildGadgetsGroup, _index);
        }

        public void AddWindow(GUIBase _window, bool _flag = false)
        {
            Attach(_window, ChildWindowsGroup, -1);
            WindowManager.BringToFront(_window as Window);
        }

        public void RemoveGadget(GUIBase _gadget)
        {
            foreach (List<GUIBase> group in m_groups)
            {
                if (group.Remove(_gadget))
                {
                    _gadget.m_parent = null;
                }
            }
        }

        public bool AddGadgetToParentAfter(GUIBase _gadget)
        {
            return AddBeside(_gadget, 1);
        }

        public bool AddGadgetToParentBefore(GUIBase _gadget)
        {
            return AddBeside(_gadget, 0);
        }

        private bool AddBeside(GUIBase _gadget, int _offset)
        {
            if (m_parent == null || _gadget == this)
            {
                return false;
            }

            if (_gadget.m_parent != null)
            {
                _gadget.m_parent.RemoveGadget(_gadget);
            }
            for (int group = 0; group < m_groups.Length; ++group)
            {
                int index = m_parent.m_groups[group].IndexOf(this);
                if (index >= 0)
                {
                    m_parent.Attach(_gadget, group, index + _offset);
                    return true;
                }
            }
            return false;
        }

        private void Attach(GUIBase _gadget, int _group, int _index)
        {
            if (_gadget.m_parent != null)
            {
                _gadget.m_parent.RemoveGadget(_gadget);
            }

            List<GUIBase> list = m_groups[_group];
            list.Insert(_index >= 0 && _index < list.Count ? _index : list.Count, _gadget);
            _gadget.m_parent = this;
            if (_gadget.OwnerLayout != null && _gadget.OwnerLayout != OwnerLayout && !m_subLayouts.Contains(_gadget.OwnerLayout))
            {
                m_subLayouts.Add(_gadget.OwnerLayout);
            }
            _gadget.DirtyLayout();
        }

        /// <summary>
        /// Searches the children, and the context menu with its entries.
        /// </summary>
        public GUIBase FindGadget(string _layoutid, bool _recursive)
        {
            List<GUIBase> searched = Children.ToList();
            if (ContextMenu != null)
            {
                searched.Add(ContextMenu);
            }

            GUIBase found = searched.Find(x => x.LayoutID != null && x.LayoutID.Name == _layoutid);
            for (int i = 0; _recursive && found == null && i < searched.Count; ++i)
            {
                found = searched[i].FindGadget(_layoutid, true);
            }
            return found;
        }

        public void FindGadgets(Type _type, List<GUIBase> _results, bool _recursive, bool _unknown)
        {
            foreach (GUIBase child in Children)
            {
                if (_type.IsInstanceOfType(child))
                {
                    _results.Add(child);
                }
                if (_recursive)
                {
                    child.FindGadgets(_type, _results, true, _unknown);
                }
            }
        }

        public virtual void Destroy()
        {
            if (Destroyed)
            {
                return;
            }

            foreach (GUIBase child in Children.ToList())
            {
                child.Destroy();
            }
            if (m_parent != null)
            {
                m_parent.RemoveGadget(this);
            }
            Destroyed = true;
            WindowManager.Forget(this);
            if (OnDestroyed != null)
            {
                OnDestroyed.Throw(this);
            }
        }

        //
        // Layout XML
        //
        public XmlElement Save(XmlElement _parent, XmlDocument _document)
        {
            XmlElement element = _document.CreateElement(GetType().Name);
            _parent.AppendChild(element);

            if (LayoutID != null)
            {
                element.SetAttribute("layout_id", LayoutID.Name);
                element.SetAttribute("layout_guid", LayoutID.ID.ToString());
            }
            element.SetAttribute("stylename", StyleName);
            foreach (PropertyInfo property in StyleManager.CSSProperties(GetType()))
            {
                CSS css = property.GetCustomAttribute<CSS>();
                if (css.mode != eCSSMode.ePropertyNoSave)
                {
                    element.SetAttribute(css.name, StyleManager.ToAttributeText(property.GetValue(this)));
                }
            }

            if (ContextMenu != null)
            {
                ContextMenu.Save(element, _document);
            }

            for (int group = 0; group < m_groups.Length; ++group)
            {
                if (m_groups[group].Count > 0)
                {
                    XmlElement groupElement = _document.CreateElement(GroupNames[group]);
                    element.AppendChild(groupElement);
                    foreach (GUIBase child in m_groups[group])
                    {
                        bool sublayout = child.OwnerLayout != null && child.OwnerLayout != OwnerLayout;
                        child.Save(sublayout ? SubLayoutElement(groupElement, child.OwnerLayout, _document) : groupElement, _document);
                    }
                }
            }
            return element;
        }

        /// <summary>
        /// The Layout element that holds the gadgets of one sub-layout instance in a group: the
        /// group's last element when it is that instance's, else a new one.
        /// </summary>
        private static XmlElement SubLayoutElement(XmlElement _group, LayoutInstanceID _instance, XmlDocument _document)
        {
            XmlElement last = _group.LastChild as XmlElement;
            if (last != null && last.LocalName == "Layout" && WindowManager.InstanceOf(last) == _instance)
            {
                return last;
            }

            XmlElement layout = _document.CreateElement("Layout");
            layout.SetAttribute("layout_name", _instance.LayoutID.Name);
            layout.SetAttribute("layout_guid", _instance.LayoutID.ID.ToString());
            layout.SetAttribute("group_name", _instance.Group.Name);
            layout.SetAttribute("group_guid", _instance.Group.Guid);
            _group.AppendChild(layout);
            return layout;
        }

        //
        // What the user sees (for the "show" action and for finding gadgets by caption)
        //
        internal virtual IEnumerable<GUIBase> ShownChildren
        {
            get { return Children; }
        }

        internal virtual string ShownText
        {
            get { return null; }
        }
    }
}
