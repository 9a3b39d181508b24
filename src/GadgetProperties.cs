/*
 * Builds and keeps up a property tree for the gadget selected in the dialog editor, with one
 * editable row for each property. The constructor loads, and waits for, an XML table that maps
 * property types, and optionally property names, to input gadget classes and styles.
 * PopulateProperties rebuilds the tree from the gadget's own XML serialization, grouping the rows
 * under class headings. UpdateProperties refreshes the values of the existing rows in place. Any
 * edit raises OnPropertiesChanged with every row's current value, and reload buttons raise
 * OnPropertyReload.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using System.Reflection;
using Core.CoreOS.FileAPI;
using SolbeTec.GUI;
using SolbeTec.GUI.Styles;
using SolbeTec.GUI.Gadgets;
using SolbeTec.FileAPI;
using SolbeTec.Core.Utils;


namespace SolbeTec.Plugins.DialogEditor
{
    /// <summary>
    /// Owns every tree node it adds. m_classnodes and m_propertynodes must stay in step with the
    /// tree, which is why each clearing path resets all three together.
    /// </summary>
    class GadgetProperties
    {
        /// <summary>
        /// Raised with a dictionary of every row's name and value, not just the edited one, so a
        /// listener receives the full property set on each change.
        /// </summary>
        public WeakEvent <GadgetPropertiesChanged> OnPropertiesChanged;
        /// <summary>
        /// Raised with a single property name. Only rows built with a reload button can trigger it,
        /// and PopulateProperties gives those only to CSS properties whose mode is not polled.
        /// </summary>
        public WeakEvent<GadgetPropertyReload> OnPropertyReload;


        private TreeView m_treeView;
        private GadgetToolbox m_toolbox;

        /// <summary>
        /// Maps a group name (an extra-property group or a declaring class name) to its heading
        /// node. Later properties with the same group reuse the heading, because AddClassGroupNode
        /// inserts with Add and cannot take a duplicate key.
        /// </summary>
        private Dictionary<string, TreeViewNode> m_classnodes = new Dictionary<string, TreeViewNode>();
        /// <summary>
        /// Maps each property row node to its name and input gadget. Its values drive both
        /// UpdateProperties and the change event, and the reload button finds its property through
        /// its node key.
        /// </summary>
        private Dictionary<TreeViewNode, GadgetPropertyInfo> m_propertynodes = new Dictionary<TreeViewNode, GadgetPropertyInfo>();


        private class GadgetPropertyInfo
        {
            public string PropertyName;
            public IInputGadget InputGadget;
        }

        /// <summary>
        /// Filled by Properties_OnLoad. The key is the exact property type, so a derived type does
        /// not pick up an entry made for its base type.
        /// </summary>
        private Dictionary<Type, TypeInputInfo> m_propertygadgets = new Dictionary<Type, TypeInputInfo>();

        private class InputGadgetInfo
        {
            /// <summary>
            /// Factory that builds a new instance on each call, so every row gets its own input
            /// gadget.
            /// </summary>
            public Func<IInputGadget> GadgetConstructor;
            public string GadgetStyle;
        }

        private class TypeInputInfo
        {
            public InputGadgetInfo DefaultGadget;
            /// <summary>
            /// Per-name overrides for one type. AddGadgetNode checks these before falling back to
            /// DefaultGadget.
            /// </summary>
            public Dictionary<string, InputGadgetInfo> PropertyGadgets = new Dictionary<string, InputGadgetInfo>();
        }

        public GadgetProperties(Window _parentWindow, GadgetToolbox _toolbox)
        {
            m_treeView = _parentWindow.FindGadget("properties_tree_view", true) as TreeView;
            m_toolbox = _toolbox;
            // The wait blocks until loading finishes, so the table is in place before any
            // PopulateProperties call. If the read fails, the table stays empty and every row uses
            // the built-in TextBox, ListBox or ComboBox inputs.
            FileSystem.ReadXML("gadget_properties.xml", Properties_OnLoad, Properties_OnError).wait();        // wait for the file to load...
        }

        /// <summary>
        /// Reads each Property element under the root. An entry whose property_class cannot be
        /// resolved is skipped entirely. An entry whose input_class cannot be resolved still
        /// creates the type's entry, but adds no gadget to it. The dictionary is replaced first, so
        /// a second load discards earlier mappings.
        /// </summary>
        private void Properties_OnLoad(object _result, object _userData)
        {
            XmlDocument doc = _result as XmlDocument;

            m_propertygadgets = new Dictionary<Type, TypeInputInfo>();

            // Class names are looked up across all loaded assemblies in the order returned here.
            // The first assembly that knows a name wins.
            Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
                        
            if (doc != null)
            {
                XmlNodeList nodelist = doc.DocumentElement.SelectNodes("Property");
                foreach (XmlElement element in nodelist)
                {
                    string propertyclassname = element.GetAttribute("property_class");
                    Type propertytype = Properties_GetType(propertyclassname, assemblies);
                    if (propertytype != null)
                    {
                        TypeInputInfo typeinfo;
                        if (!m_propertygadgets.TryGetValue(propertytype, out typeinfo))
                        {
                            typeinfo = new TypeInputInfo();
                            m_propertygadgets.Add(propertytype, typeinfo);
                        }

                        InputGadgetInfo gadgetinfo = Properties_LoadInfo(element, assemblies);
                        if (gadgetinfo != null)
                        {
                            string propertyname = element.GetAttribute("property_name");
                            // GetAttribute returns an empty string for a missing attribute, so an
                            // absent property_name makes the entry the type's default.
                            if (propertyname == string.Empty || propertyname == null)
                            {   // if there's no property name, then this will be the default input gadget
                                // If several unnamed entries share a type, the last one read
                                // replaces the earlier defaults.
                                typeinfo.DefaultGadget = gadgetinfo;
                            }
                            else
                            {   // if it has a property name, use it for this input gadget
                                // Dictionary.Add throws if the same property name is listed twice
                                // for one type.
                                typeinfo.PropertyGadgets.Add(propertyname, gadgetinfo);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns null when the node is null or input_class does not resolve to a type. Otherwise
        /// returns the style name and a factory for that type.
        /// </summary>
        private InputGadgetInfo Properties_LoadInfo(XmlElement _node, Assembly[] _assemblies)
        {
            if (_node != null)
            {
                string stylename = _node.GetAttribute("stylename");
                string gadgetclassname = _node.GetAttribute("input_class");
                Type gadgetType =  Properties_GetType(gadgetclassname, _assemblies);
                if (gadgetType != null)
                {
                    // The lambda captures gadgetType and is only run when a row is built. A
                    // missing public parameterless constructor, or a type that does not implement
                    // IInputGadget, therefore throws at that point, not while the XML is loading.
                    return new InputGadgetInfo 
                    {
                        GadgetStyle = stylename,
                        GadgetConstructor = () => { return (IInputGadget)Activator.CreateInstance(gadgetType); }
                    };
                }
            }
            return null;
        }

        /// <summary>
        /// Assembly.GetType returns null for a name it does not know, so the loop simply moves on.
        /// The result is null when no assembly matches.
        /// </summary>
        private Type Properties_GetType(string _typename,Assembly [] _assemblies)
        {
            Type t = null;
            foreach (Assembly assembly in _assemblies)
            {
                t = assembly.GetType(_typename);
                if (t != null)
                {
                    return t;
                }
            }
            return null;
        }

        private void Properties_OnError(FileError _result, string _message, object _userData)
        {
            // The error detail is looked up as a localised string keyed by "FileError_" plus the
            // FileError value's name.
            Log.WriteLine(eLog.eERROR, Language.GetString("Error_GadgetPropertiesFailedLoad"), Language.GetString("FileError_" + _result.ToString()), _message);
        }

        /// <summary>
        /// Works depth first, destroying children before their parent. The list is then cleared so
        /// it no longer holds destroyed nodes.
        /// </summary>
        private void DestroyTreeNodes(List<TreeViewNode> _nodes)
        {
            foreach (TreeViewNode node in _nodes)
            {
                DestroyTreeNodes(node.Nodes);       // destroy the children
                node.Destroy();                     // destroy this node
            }
            _nodes.Clear();
        }

        /// <summary>
        /// The dictionaries are cleared along with the tree, so later updates and change events
        /// never touch destroyed rows.
        /// </summary>
        protected void ClearProperties()
        {
            DestroyTreeNodes(m_treeView.Nodes);
            m_classnodes.Clear();
            m_propertynodes.Clear();
        }

        /// <summary>
        /// The gadget saves itself as a child of a throwaway root element, and that child's
        /// attributes are its property values as strings. Returns null if Save writes no element.
        /// Changing these attributes only alters the temporary document.
        /// </summary>
        public XmlAttributeCollection RetrieveProperties(IGadget _gadget)
        {
            XmlDocument tempXml = new XmlDocument();
            XmlElement node = tempXml.CreateElement("Root");
            tempXml.AppendChild(node);
            _gadget.Save(node, tempXml);

            return (node.FirstChild != null ? node.FirstChild.Attributes : null);
        }

        /// <summary>
        /// Always clears first, so passing null deselects and leaves an empty tree. Rows are added
        /// in a fixed order: the parent's extra properties, then layout_id, then stylename, then
        /// CSS properties. Headings appear in the order they are first created.
        /// </summary>
        public void PopulateProperties(DialogEditorGadgetRef _gadgetRef, DialogEditorGadgetRef _parentRef)
        {
            ClearProperties();
   
            if (_gadgetRef != null && _gadgetRef.IGadgetRef != null)
            {
                IGadget gadget = _gadgetRef.IGadgetRef;

                // retrieve the current properties
                XmlAttributeCollection attribs = RetrieveProperties(gadget);

                // check if we have any additional editing properties as well...
                List<EditingGadgetProperty> additionalProps = (_parentRef != null && _parentRef.IEditingGadgetRef != null ? _parentRef.IEditingGadgetRef.GetAdditionalPropertiesForGadget(_gadgetRef.GUIBaseRef) : null);
                if (additionalProps != null)
                {
                    foreach (EditingGadgetProperty prop in additionalProps)
                    {
                        TreeViewNode classnode;
                        // Reuses a heading already made for this group. Otherwise a new one is
                        // created and registered in m_classnodes.
                        if (!m_classnodes.TryGetValue(prop.GroupClassName, out classnode))
                        {
                            classnode = AddClassGroupNode(prop.GroupClassName);
                        }

                        // Extra properties supplied by the parent never get a reload button.
                        AddGadgetNode(prop.PropertyType, prop.PropertyName, prop.PropertyValue, classnode, false);
                    }
                }

                if (attribs != null)
                {
                    // add layout id
                    XmlAttribute idattrib = attribs["layout_id"];
                    if (idattrib != null)
                    {
                        TreeViewNode classnode = AddClassGroupNode("Layout");
                        if (idattrib.Value.StartsWith(EditArea.AutoGeneratedIDPrefix))
                        {   // if it is auto generated, clear the field...
                            idattrib.Value = string.Empty;
                        }
                        AddGadgetNode(typeof(string), idattrib.Name, idattrib.Value, classnode, false);
                    }

                    // if it's a style, add the style name...
                    if (typeof(GUIStyle).IsInstanceOfType(gadget))
                    {
                        XmlAttribute styleattrib = attribs["stylename"];
                        if (styleattrib != null)
                        {
                            TreeViewNode classnode = AddClassGroupNode("GUIStyle");
                            AddGadgetNode(typeof(string), styleattrib.Name, styleattrib.Value, classnode, false);
                        }
                    }

                    // now add any CSS values...
                    BindingFlags flags = BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

                    // Walks from the gadget's most derived type up to, but not including, object.
                    // DeclaredOnly makes each property appear only at the type that declares it,
                    // and that type's name becomes its group heading.
                    for (Type t = gadget.GetType(); t != null && t != typeof(System.Object); t = t.BaseType)
                    {
                        PropertyInfo [] infos = t.GetProperties(flags);
                        foreach (PropertyInfo info in infos)
                        {
                            CSS css = info.GetCustomAttribute<CSS>();
                            if (css != null)
                            {
                                // A property is listed only if Save wrote an attribute named after
                                // the CSS attribute's name, which is not the C# property name.
                                XmlAttribute attrib = attribs[css.name];
                                if (attrib != null)
                                {
                                    MethodInfo getmethod = info.GetGetMethod();
                                    MethodInfo setmethod = info.GetSetMethod();
                                    // GetGetMethod and GetSetMethod without arguments return only
                                    // public accessors, so the property needs a public getter and
                                    // setter. An accessor whose base definition is itself does not
                                    // override a base one, so overriding properties are skipped
                                    // and appear once, under the class that introduced them.
                                    if (getmethod != null && getmethod.GetBaseDefinition() == getmethod &&
                                        setmethod != null && setmethod.GetBaseDefinition() == setmethod)
                                    {
                                        // only do this if it isn't from an inherited parent class!
                                        string classname = t.Name;
                                        TreeViewNode classnode;
                                        if (!m_classnodes.TryGetValue(classname, out classnode))
                                        {
                                            classnode = AddClassGroupNode(classname);
                                        }

                                        // The reload flag is true for every CSS mode except
                                        // eMode_Polled.
                                        AddGadgetNode(info.PropertyType, attrib.Name, attrib.Value, classnode, (css.mode != eCSSMode.eMode_Polled));
                                    }
                                }
                            }
                        }
                    }
                }

                // Expand all nodes...
                foreach (TreeViewNode node in m_classnodes.Values)
                {
                    // Expands every group heading so all rows are visible at once.
                    node.Expand();
                }
            }
        }

        /// <summary>
        /// Refreshes the values of the rows already built, without rebuilding the tree. A row found
        /// in neither source keeps the value it shows. If there is no gadget, or both sources are
        /// null, the tree is cleared instead.
        /// </summary>
        public void UpdateProperties(DialogEditorGadgetRef _gadgetRef, DialogEditorGadgetRef _parentRef)
        {
            if (_gadgetRef != null && _gadgetRef.IGadgetRef != null)
            {
                // retrieve/refresh the properties for this gadget...
                XmlAttributeCollection attribs = RetrieveProperties(_gadgetRef.IGadgetRef);

                // check if we have any additional editing properties as well...
                List<EditingGadgetProperty> additionalProps = (_parentRef != null && _parentRef.IEditingGadgetRef != null ? _parentRef.IEditingGadgetRef.GetAdditionalPropertiesForGadget(_gadgetRef.GUIBaseRef) : null);

                // check both the regular properties and the additional props list...
                if (attribs != null || additionalProps != null)
                {
                    foreach (GadgetPropertyInfo info in m_propertynodes.Values)
                    {
                        string value = null;
                        // An attribute from the gadget's XML takes priority over an extra property
                        // with the same name.
                        XmlAttribute attrib = (attribs != null ? attribs[info.PropertyName] : null);
                        if (attrib != null)
                        {
                            if (info.PropertyName == "layout_id" && attrib.Value.StartsWith(EditArea.AutoGeneratedIDPrefix))
                            {   // if it is auto generated, clear the field...
                                attrib.Value = string.Empty;
                            }

                            value = attrib.Value;
                        }
                        else if (additionalProps != null)
                        {
                            EditingGadgetProperty prop = additionalProps.Find(x=>x.PropertyName == info.PropertyName);
                            if (prop != null)
                            {
                                value = prop.PropertyValue;
                            }
                        }

                        if (value != null)
                        {
                            // temporarily remove the event overwriting this property (we don't want to go into a feedback loop)
                            info.InputGadget.OnValueChanged -= GadgetProperties_PropertyChanged;
                            info.InputGadget.ValueFromString(value);
                            info.InputGadget.OnValueChanged += GadgetProperties_PropertyChanged;
                        }
                    }
                    // Returning here keeps the refreshed rows, skipping the clear below.
                    return;
                }
            }

            // otherwise ... no gadget and no properties, then clear everything
            ClearProperties();
        }

        /// <summary>
        /// Uses the toolbox entry's localised caption when the toolbox knows the name. Otherwise it
        /// uses the localisation key "DialogEditor_" plus the name, so "Layout" becomes
        /// "DialogEditor_Layout".
        /// </summary>
        private TreeViewNode AddClassGroupNode(string _name)
        {
            GadgetToolbox.GadgetInfo info = m_toolbox[_name];

            Label label = new Label { StyleName = "properties_heading" };
            label.LocalisationCaption = (info != null ? info.LocalisedCaption : "DialogEditor_" + _name);
            TreeViewNode node = m_treeView.AddNode(label, null);
            node.StyleName = "properties_node";
            // Dictionary.Add throws if a heading with this name is already registered.
            m_classnodes.Add(_name, node);
            return node;
        }

        /// <summary>
        /// Chooses the input in this order: the name-specific override for the exact type, then
        /// that type's default, then a built-in choice. Returns the new row node, or null when the
        /// chosen input is not a GUIBase.
        /// </summary>
        private TreeViewNode AddGadgetNode(Type _propertyType, string _propertyName, string _propertyValue, TreeViewNode _parent, bool _reloadbutton)
        {
            TreeViewNode node = null;
            IInputGadget input = null;
            TypeInputInfo typeinfo;
            string stylename = string.Empty;
            if (m_propertygadgets.TryGetValue(_propertyType, out typeinfo))
            {
                InputGadgetInfo info = null;
                // When the type is mapped but has neither an override nor a default, info stays
                // null and the built-in choice below is used.
                if (!typeinfo.PropertyGadgets.TryGetValue(_propertyName, out info))
                {
                    info = typeinfo.DefaultGadget;
                }

                if (info != null)
                {
                    input = info.GadgetConstructor();
                    stylename = info.GadgetStyle;
                }
            }

            if (input == null)
            {   // Default cases if there are no overriden property input constructor...
                // A Flags enum can hold combined values, so it gets a multi-select ListBox. A
                // plain enum gets a single-choice ComboBox, and any other type a TextBox.
                if (_propertyType.IsEnum)
                {
                    if (_propertyType.GetCustomAttribute<FlagsAttribute>() != null)
                    {   // if it's a flags enum, use a multilistbox...
                        var l = new ListBox();
                        l.AddEnumList(_propertyType);
                        input = l;
                        stylename = "properties_multilistbox";
                    }
                    else
                    {   // if it's a non-flags enum, use a combobox...
                        var c = new ComboBox();
                        c.SelectionListBox.AddEnumList(_propertyType);
                        input = c;
                        stylename = "properties_listbox";
                    }
                }
                else
                {   // generically use a textbox...
                    input = new TextBox();
                    stylename = "properties_textbox";
                }
            }

            GUIBase guibase = input as GUIBase;
            // An input that is not a GUIBase cannot be placed in the grid. No row is added and
            // nothing is subscribed.
            if (guibase != null)
            {
                guibase.StyleName = stylename;

                // The initial value is set before subscribing, so filling the row does not raise a
                // change event.
                input.ValueFromString(_propertyValue);
                input.OnValueChanged += GadgetProperties_PropertyChanged;

                Grid grid = new Grid {StyleName = "properties_grid"};
                Label gridlabel = new Label {StyleName = "properties_label", Caption = _propertyName};

                // Each row's grid holds the label in column 0, the input in column 1 and the
                // optional reload button in column 2.
                grid.AddGadget(gridlabel, 0, 0);
                grid.AddGadget(guibase, 0, 1);

                node = m_treeView.AddNode(grid, _parent);
                node.StyleName = "properties_node";

                GadgetPropertyInfo info = new GadgetPropertyInfo { PropertyName = _propertyName, InputGadget = input };

                if (_reloadbutton)
                {
                    Button button = new Button {StyleName = "properties_reload_button"};
                    // The lambda captures node, which is already assigned here. A click then looks
                    // up this row's property by its node.
                    button.OnButtonClick += () => { GadgetProperties_ReloadProperty(node); };
                    grid.AddGadget(button, 0, 2);
                }


                m_propertynodes.Add(node, info);

            }
            return node;
        }

        /// <summary>
        /// The text argument is ignored. Every row's value is collected again, and a null value is
        /// sent as an empty string.
        /// </summary>
        protected void GadgetProperties_PropertyChanged(string _text)
        {
            // For all input gadgets, their properties have been changed...
            var properties = new Dictionary<string, string>();

            foreach (GadgetPropertyInfo info in m_propertynodes.Values)
            {
                string value = info.InputGadget.ValueToString();
                if (value == null)
                {
                    value = string.Empty;
                }

                properties.Add(info.PropertyName, value);
            }

            // Raised only when a listener object exists, once per change in any input.
            if (OnPropertiesChanged != null)
            {
                OnPropertiesChanged.Throw(properties);     // feedback to editor plugin
            }
        }

        /// <summary>
        /// A node that is not a registered property row is ignored.
        /// </summary>
        protected void GadgetProperties_ReloadProperty(TreeViewNode _node)
        {
            GadgetPropertyInfo info;
            if (m_propertynodes.TryGetValue(_node, out info))
            {
                if (OnPropertyReload != null)
                {
                    OnPropertyReload.Throw(info.PropertyName);     // feedback to editor plugin
                }
            }
        }
    }
}
