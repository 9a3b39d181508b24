/*
 * Drives the canvas of a dialog layout editor. It keeps the list of top-level gadgets being edited
 * and tracks one highlighted gadget or one highlighted sublayout. Mouse, arrow-key, menu,
 * drag-and-drop and hierarchy events become changes to gadget anchors, sizes, parents and
 * properties. Selection goes through the HighlightedGadget setter, which pushes the choice to the
 * hierarchy view, property panel, style editor, context menus and popup display. Edits are
 * followed by UpdateProperties or PostUpdateProperties, and saving, copying and style reloads
 * serialise the root gadgets to XML and trim it in PostProcessXML.
 */
using System;
using System.Collections.Generic;

using System.Reflection;
using System.Xml;

using OpenTK;
using OpenTK.Input;

using SolbeTec.Core;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Serialisation;

using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Layout;
using SolbeTec.GUI.Styles;

using SolbeTec.Graphics;

namespace SolbeTec.Plugins.DialogEditor
{
    internal class EditArea
    {
		/// <summary>
		/// Holds the frames, colours, margins, resize border widths and cursor names used for the
		/// editor's highlight overlays. Each tagged property pairs a style key with a description.
		/// </summary>
		private class EditAreaSettings
		{
			private string m_styleName = string.Empty;

			public GUIFrame HighlightFrame = new GUIFrame();
			public GUIFrame BoundsHighlightFrame = new GUIFrame();
			public GUIFrame ParentHighlightFrame = new GUIFrame();

			private Colour m_highlightColour = new Colour(eColour.eWhite);
			private Colour m_boundsHighlightColour = new Colour(eColour.eWhite);
			private Colour m_parentHighlightColour = new Colour(eColour.eWhite);

			private Colour m_dragHighlightColour = new Colour(eColour.eWhite);
			private Colour m_dragBoundsHighlightColour = new Colour(eColour.eWhite);

			/// <summary>
			/// Assigning a name immediately passes this object and the name to StyleManager.Set, so
			/// values are applied when the name is set rather than later.
			/// </summary>
			[CSSFlags(eCSSFlags.Ignore)]
			public string StyleName
			{ 
				get { return m_styleName; }
				set { m_styleName = value; StyleManager.Set(this, value); }
			}

			[CSS("highlight_frame", "9 rectangle Sizes used for all frame drawing")]
			public irect[] HighlightFrameSizes { get { return HighlightFrame.Sizes; } set { HighlightFrame.Sizes = value; } }
			[CSS("highlight_frame_options", "Options on how to render the 9 sprite frame")]
			public eGUIFrame HighlightFrameFlags { get { return HighlightFrame.FrameFlags; } set { HighlightFrame.FrameFlags = value; } }
			/// <summary>
			/// Frame names are combined with StyleManager.DefaultPath, so a style gives names
			/// relative to that path and the getter returns the combined value.
			/// </summary>
			[CSS("highlight_frame_name", "Name of image to use for the 9 sprite frame")]
			public string HighlightFrameName { get { return HighlightFrame.FrameName; } set { HighlightFrame.FrameName = YoYoPath.Combine(StyleManager.DefaultPath, value); } }
			[CSS("bounds_highlight_frame", "9 rectangle Sizes used for all frame drawing")]
			public irect[] BoundsHighlightFrameSizes { get { return BoundsHighlightFrame.Sizes; } set { BoundsHighlightFrame.Sizes = value; } }
			[CSS("bounds_highlight_frame_options", "Options on how to render the 9 sprite frame")]
			public eGUIFrame BoundsHighlightFrameFlags { get { return BoundsHighlightFrame.FrameFlags; } set { BoundsHighlightFrame.FrameFlags = value; } }
			[CSS("bounds_highlight_frame_name", "Name of image to use for the 9 sprite frame")]
			public string boundsHighlightFrameName { get { return BoundsHighlightFrame.FrameName; } set { BoundsHighlightFrame.FrameName = YoYoPath.Combine(StyleManager.DefaultPath, value); } }
			[CSS("parent_highlight_frame", "9 rectangle Sizes used for all frame drawing")]
			public irect[] ParentHighlightFrameSizes { get { return ParentHighlightFrame.Sizes; } set { ParentHighlightFrame.Sizes = value; } }
			[CSS("parent_highlight_frame_options", "Options on how to render the 9 sprite frame")]
			public eGUIFrame ParentHighlightFrameFlags { get { return ParentHighlightFrame.FrameFlags; } set { ParentHighlightFrame.FrameFlags = value; } }
			[CSS("parent_highlight_frame_name", "Name of image to use for the 9 sprite frame")]
			public string ParentHighlightFrameName { get { return ParentHighlightFrame.FrameName; } set { ParentHighlightFrame.FrameName = YoYoPath.Combine(StyleManager.DefaultPath, value); } }

			[CSS("highlight_colour", "colour for rendering the highlight frame")]
			public Colour HighlightColour { get { return m_highlightColour; } set { m_highlightColour = value; } }
			[CSS("bounds_highlight_colour", "colour for rendering the highlight frame")]
			public Colour BoundsHighlightColour { get { return m_boundsHighlightColour; } set { m_boundsHighlightColour = value; } }
			[CSS("parent_highlight_colour", "colour for rendering the parent highlight frame")]
			public Colour ParentHighlightColour { get { return m_parentHighlightColour; } set { m_parentHighlightColour = value; } }

			[CSS("drag_gadget_highlight_colour", "colour for rendering the drag gadget highlight frame")]
			public Colour DragGadgetHighlightColour { get { return m_dragHighlightColour; } set { m_dragHighlightColour = value; } }
			[CSS("drag_bounds_highlight_colour", "colour for rendering the drag gadget bounds highlight frame")]
			public Colour DragGadgetBoundsHighlightColour { get { return m_dragBoundsHighlightColour; } set { m_dragBoundsHighlightColour = value; } }

			[CSS("highlight_offset", "the offset to add a margin between the highlighted gadget and the highlight frame")]
			public float HighlightOffset { get; set; }
			[CSS("bounds_highlight_offset", "the offset to add a margin between the total bounds of the highlighted gadget and the bounds highlight frame")]
			public float BoundsHighlightOffset { get; set; }
			[CSS("parent_highlight_offset", "the offset to add a margin between the parent highlighted gadget and the parent highlight frame")]
			public float ParentHighlightOffset { get; set; }

			/// <summary>
			/// Indexed by eGUIEdge. A positive entry widens the band outside that edge of the
			/// highlighted gadget where a press starts a resize. At least one entry must be
			/// positive for resizing to happen at all.
			/// </summary>
			[CSS("resize_thickness", "the thickness of the border area used to determine if we should resize or reposition the gadget")]
			public float[] ResizeThickness { get; set; }
			[CSS("horizontal_cursor", "The cursor to use for resizing the gadget horizontally")]
			public string HorizontalCursor { get; set; }
			[CSS("vertical_cursor", "The cursor to use for resizing the gadget vertically")]
			public string VerticalCursor { get; set; }
			[CSS("diagonal_topleft_cursor", "The cursor to use for resizing the gadget diagonally on the topleft/bottomright corners")]
			public string DiagonalTopLeftCursor { get; set; }
			[CSS("diagonal_bottomleft_cursor", "The cursor to use for resizing the gadget diagonally on the bottomleft/topright corners")]
			public string DiagonalBottomLeftCursor { get; set; }
		}

		/// <summary>
		/// Slots of the two-element dimension arrays: height sits at 0 and width at 1.
		/// </summary>
		private const int WidthIndex = 1;
		private const int HeightIndex = 0;

		private GUIBase m_editArea;
		private ModulePackage m_ide;
		private LayoutHierarchy m_hierarchy;
		private GadgetProperties m_properties;
		private GadgetToolbox m_toolbox;
		private StyleEditor m_styleeditor;

		private Label m_gadgetInfo;

		private EditAreaSettings m_settings;

		/// <summary>
		/// Top-level gadgets of the layout being edited, in the edit area's child order. While one
		/// is displayed for the selection, this also holds a context menu or popup window;
		/// SaveGadgets filters those out again.
		/// </summary>
		private List<GUIBase> m_layoutRootGadgets = new List<GUIBase>();

		private bool m_mouseDown;
		private bool m_mouseMoved;
		/// <summary>
		/// Gadget under the cursor at a press over the current highlight. It becomes the selection
		/// only if the button is released without moving, so the highlighted gadget can be dragged
		/// even when a child of it is under the cursor.
		/// </summary>
		private GUIBase m_selectOnMouseUp;

		private ipoint m_mouseDownPos = new ipoint();
		/// <summary>
		/// Copies of the highlighted gadget's anchors (indexed by eGUIEdge), its width and height
		/// inputs, and its laid-out width and height, all taken at the press. Every drag step is
		/// computed from these plus the total mouse travel, not from the previous step.
		/// </summary>
		private GUIAlignmentInput[] m_mouseDownInputAnchors = new GUIAlignmentInput[4];
		private GUIAlignmentInput[] m_mouseDownInputDimensions = new GUIAlignmentInput[2];
		private float[] m_mouseDownFinalDimensions = new float[2];

		/// <summary>
		/// Edges under the cursor while the button is up. They stay frozen during a press and
		/// choose between moving and resizing.
		/// </summary>
		private eResizeFlags m_currentResizeFlags = eResizeFlags.None;
		/// <summary>
		/// Handle returned by WindowManager.AddCursor, or -1 when no custom cursor is shown;
		/// m_cursorName is the name it was created with.
		/// </summary>
		private int m_cursorID = -1;
		private string m_cursorName = string.Empty;

		/// <summary>
		/// When true, a paste goes in beside the highlighted gadget; otherwise it goes inside it.
		/// Copy and paste set it, and every selection change clears it.
		/// </summary>
		private bool m_pasteToParent;
		private static string ms_autoGeneratedIDPrefix = "__autogen_";
		private static uint ms_autoGeneratedIDSuffix = 0;

		private List<MenuEntry> m_highlightActiveGadgetMenuEntries = new List<MenuEntry>();
		private List<MenuEntry> m_highlightActiveSubLayoutMenuEntries = new List<MenuEntry>();
		private List<MenuEntry> m_clipToParentMenuEntries = new List<MenuEntry>();
		private List<MenuEntry> m_addContextMenuEntries = new List<MenuEntry>();
		private List<MenuEntry> m_selectContextMenuEntries = new List<MenuEntry>();

		/// <summary>
		/// Extra context-menu items supplied by editing gadgets for the current selection. They are
		/// removed from the context menu before the next set is gathered.
		/// </summary>
		private List<GUIBase> m_highlightGadgetSpecificMenuEntries = new List<GUIBase>();
		/// <summary>
		/// Editing gadgets whose OnGadgetEdited is currently hooked, kept so the handlers can be
		/// detached on the next selection.
		/// </summary>
		private List<IEditingGadget> m_currentEditingGadgets = new List<IEditingGadget>();

		public static string AutoGeneratedIDPrefix { get { return ms_autoGeneratedIDPrefix; } }

		private DialogEditorGadgetRef m_highlightedGadget;
		private LayoutInstanceID m_highlightedSubLayout;

		/// <summary>
		/// Both are reset by EditArea_PreProcess and set again by each drag-over event, so they
		/// only hold values while a toolbox drag is over the canvas.
		/// </summary>
		private bool DraggingGadget;
		private GUIBase m_draggedOverGadget;

		 public LayoutID ActiveLayout;

		private DialogEditorGadgetRef HighlightedGadget
		{
			get { return m_highlightedGadget; }
			set
			{
				if (value != m_highlightedGadget)
				{
					GUIBase oldGadget = m_highlightedGadget != null ? m_highlightedGadget.GUIBaseRef : null;
					GUIBase newGadget = value != null ? value.GUIBaseRef : null;

					// A reference whose GUIBaseRef is null is stored as null, so the field never
					// points at a lost gadget. Selecting a gadget clears any sublayout selection.
					m_highlightedGadget = value != null && value.GUIBaseRef != null ? value : null;
					bool active = m_highlightedGadget != null;

					if (active)
						m_highlightedSubLayout = null;

					// The popup display is switched first. Menus and the info caption then read
					// the new field, and the panels are told about the new selection.
					UpdateHighlightedPopUp(oldGadget, newGadget);

					UpdateGadgetMenuOptions();
					EditArea_UpdateGadgetInfo();

					m_properties.PopulateProperties(value, active ? m_hierarchy.FindParent(value) : null);
					m_hierarchy.SelectGadget(value, m_highlightedSubLayout);
					m_styleeditor.UpdateStyleEditor(newGadget, ActiveLayout);

					// A fresh selection means the next paste goes inside the selected gadget
					// rather than beside it.
					m_pasteToParent = false;
				}
			}
		}

		private LayoutInstanceID HighlightedSubLayout
		{
			get { return m_highlightedSubLayout; }
			set
			{
				if (value != m_highlightedSubLayout)
				{
					// Gadget and sublayout selection exclude each other. Clearing the gadget goes
					// through its full setter, so the panels are cleared too.
					if (value != null)
						HighlightedGadget = null;

					m_highlightedSubLayout = value;

					bool active = m_highlightedSubLayout != null;

					foreach (MenuEntry entry in m_highlightActiveSubLayoutMenuEntries)
					{
						entry.Active = active;
					}

					m_hierarchy.SelectGadget(HighlightedGadget, m_highlightedSubLayout);
				}
			}
		}

		private GUIBase DraggedOverGadget
		{
			get { return m_draggedOverGadget; }
			set
			{
				if (m_draggedOverGadget != value)
				{
					m_draggedOverGadget = value;
					m_editArea.RequireRender = true;
				}
			}
		}

		private List<GUIBase> SaveGadgets
		{
			// Root gadgets that belong in the saved layout. Context menus and popup windows only
			// sit at root while they are displayed for the selection, so they are excluded here.
			get { return m_layoutRootGadgets.FindAll( delegate(GUIBase x) { return !(x is ContextMenu || x is PopupWindow); }); }
		}

		public bool Active { get { return ActiveLayout != null; } }

		/// <summary>
		/// Wires this editor to the style editor, the hierarchy, the property panel and the edit
		/// area's mouse, key, render and drag events. It then loads the settings and builds the
		/// menus. The hierarchy and the edit area share the same key handler and the same context
		/// menu.
		/// </summary>
		public EditArea(GUIBase _editArea, Label _infoLabel, MenuBar _menuBar, ModulePackage _ide, LayoutHierarchy _hierarchy, GadgetProperties _properties, GadgetToolbox _toolbox, StyleEditor _styleEditor)
		{
			m_ide = _ide;

			m_styleeditor = _styleEditor;
			m_styleeditor.OnStyleSaved += new StyleSavedCallback(EditArea_StylesUpdated);

			m_hierarchy = _hierarchy;
			m_hierarchy.OnGadgetSelected				+= new GadgetSelected(EditArea_GadgetSelected);
			m_hierarchy.OnSubLayoutSelected			+= new SubLayoutSelected(EditArea_SubLayoutSelected);
			m_hierarchy.OnGadgetMoved								+= new GadgetMoved(EditArea_GadgetMoved);
			m_hierarchy.OnToolBoxGadgetDropped			+= new GadgetDropped(EditArea_GadgetDroppedOnHierarchy);
			m_hierarchy.OnKeyDown												+= new KeyDownCallback(EditArea_KeyDown);

			m_properties = _properties;
			m_properties.OnPropertiesChanged += new GadgetPropertiesChanged(EditArea_PropertiesChanged);
			m_properties.OnPropertyReload += new GadgetPropertyReload(EditArea_PropertyReload);

			m_toolbox = _toolbox;

			m_editArea = _editArea;
			_editArea.OnMouseDown					+= new MouseCallback(EditArea_MouseDown);
			_editArea.OnMouseUp					+= new MouseCallback(EditArea_MouseUp);
			_editArea.OnMouseMove				+= new MouseCallback(EditArea_MouseMove);
			_editArea.OnKeyDown							+= new KeyDownCallback(EditArea_KeyDown);
			_editArea.OnPostClientRender		+= new RenderCallback(EditArea_RenderHighlight);
			// Only a drag whose first item is a toolbox tree node may be dropped here.
			_editArea.OnWillAcceptDragGadget    += delegate(List<GUIBase> _g, float _mx, float _my) { return _g[0] is TreeViewNode; };
			_editArea.OnGadgetDropped			+= new GadgetDragCallback(EditArea_GadgetDropped);
			_editArea.OnDragOver				+= new GadgetDragCallback(EditArea_DragGadgetOver);

			m_gadgetInfo = _infoLabel;

			WindowManager.OnPreProcess += new PreProcessEvent(EditArea_PreProcess);
			// WindowManager.OnPreProcess is a static event, so the handler is detached when the
			// edit area is destroyed; otherwise it would keep firing for a dead editor.
			m_editArea.OnDestroyed += delegate(GUIBase _destroy) { WindowManager.OnPreProcess -= new PreProcessEvent(EditArea_PreProcess); };

			m_settings = new EditAreaSettings();
			// Setting the style name here is what applies the styled settings to this object.
			m_settings.StyleName = "dialog_editor_edit_area_settings";

			//context menu
			AttachGadgetMenuOptions(_editArea.ContextMenu, _menuBar);
			m_hierarchy.SetContextMenu(_editArea.ContextMenu);

			//initalise mouse down control
			for (int i = 0; i < 4; ++i)
			{  
				m_mouseDownInputAnchors[i] = null;
			}

			for (int i = 0; i < 2; ++i)
			{  
				m_mouseDownInputDimensions[i] = null;
			}

		}

		/// <summary>
		/// Binds each editing action to the context-menu entry and the menu-bar entry of the same
		/// name; InitMenuEntry skips missing entries. Paste starts enabled, and the other actions
		/// wait for a selection. The clip entries are only tied in when they carry a checkbox, and
		/// their menus refresh the tick each time their active state changes.
		/// </summary>
		protected void AttachGadgetMenuOptions(ContextMenu _menu, MenuBar _menuBar)
		{
			InitMenuEntry(_menu.RetrieveEntry("menu_delete_gadget"), EditArea_DeleteGadget, false, m_highlightActiveGadgetMenuEntries);
			InitMenuEntry(_menuBar.RetrieveMenuEntry("menu_delete_gadget"), EditArea_DeleteGadget, false, m_highlightActiveGadgetMenuEntries);

			InitMenuEntry(_menu.RetrieveEntry("menu_cut_gadget"), EditArea_CutGadget, false, m_highlightActiveGadgetMenuEntries);
			InitMenuEntry(_menuBar.RetrieveMenuEntry("menu_cut_gadget"), EditArea_CutGadget, false, m_highlightActiveGadgetMenuEntries);

			InitMenuEntry(_menu.RetrieveEntry("menu_copy_gadget"), EditArea_CopyGadget, false, m_highlightActiveGadgetMenuEntries);
			InitMenuEntry(_menuBar.RetrieveMenuEntry("menu_copy_gadget"), EditArea_CopyGadget, false, m_highlightActiveGadgetMenuEntries);

			InitMenuEntry(_menu.RetrieveEntry("menu_paste_gadget"), EditArea_PasteGadget, true, null);
			InitMenuEntry(_menuBar.RetrieveMenuEntry("menu_paste_gadget"), EditArea_PasteGadget, true, null);

			InitMenuEntry(_menu.RetrieveEntry("menu_add_context_menu"), EditArea_AddContextMenu, false, m_addContextMenuEntries);
            InitMenuEntry(_menuBar.RetrieveMenuEntry("menu_add_context_menu"), EditArea_AddContextMenu, false, m_addContextMenuEntries);

			InitMenuEntry(_menu.RetrieveEntry("menu_select_context_menu"), EditArea_EditContextMenu, false, m_selectContextMenuEntries);
            InitMenuEntry(_menuBar.RetrieveMenuEntry("menu_select_context_menu"), EditArea_EditContextMenu, false, m_selectContextMenuEntries);

			InitMenuEntry(_menu.RetrieveEntry("menu_flatten_sublayout"), EditArea_FlattenSubLayout, false, m_highlightActiveSubLayoutMenuEntries);
            InitMenuEntry(_menuBar.RetrieveMenuEntry("menu_flatten_sublayout"), EditArea_FlattenSubLayout, false, m_highlightActiveSubLayoutMenuEntries);

            MenuEntry contextMenuEntry = _menu.RetrieveEntry("menu_clip_gadget");
            MenuEntry menuEntry;
            ContextMenu drawMenu;
            _menuBar.RetrieveMenuEntryAndMenu("menu_clip_gadget", out drawMenu, out menuEntry);

			if (contextMenuEntry != null && contextMenuEntry.CheckBox != null)
			{
				m_clipToParentMenuEntries.Add(contextMenuEntry);
				contextMenuEntry.CheckBox.OnUpdated += new CheckBoxUpdatedCallback(EditArea_ToggleClipping);
				_menu.OnActiveStateChange += new ButtonStateChange(EditArea_UpdateGadgetClipState);
			}

			if (menuEntry != null && menuEntry.CheckBox != null)
			{
				m_clipToParentMenuEntries.Add(menuEntry);
				menuEntry.CheckBox.OnUpdated += new CheckBoxUpdatedCallback(EditArea_ToggleClipping);
				drawMenu.OnActiveStateChange += new ButtonStateChange(EditArea_UpdateGadgetClipState);
			}
		}

		/// <summary>
		/// Hooks the click handler and sets the initial enabled state. The entry joins a list only
		/// when one is given, and selection changes use those lists to enable or disable entries.
		/// </summary>
		private void InitMenuEntry(MenuEntry _entry, ButtonClick _callback, bool _startsActive, List<MenuEntry> _entrylist)
		{
			if (_entry != null)
			{
				_entry.OnButtonClick += _callback;
				_entry.Active = _startsActive;
				if (_entrylist != null)
					_entrylist.Add(_entry);
			}
		}

		/// <summary>
		/// Recomputes which menu actions fit the current selection. Add-context-menu is enabled
		/// only for a gadget that has no context menu and is not itself a context menu or menu
		/// entry. Select-context-menu is enabled only when a context menu exists. Extras from the
		/// previous selection are removed before the new set is gathered.
		/// </summary>
		protected void UpdateGadgetMenuOptions()
		{
			bool activeGadget = HighlightedGadget != null;
			bool showClipToParentOption = activeGadget && HighlightedGadget.GUIBaseRef.ContextMenu == null && !(HighlightedGadget.GUIBaseRef is ContextMenu || HighlightedGadget.GUIBaseRef is MenuEntry);
			bool showModifyContextMenuOptions = activeGadget && HighlightedGadget.GUIBaseRef.ContextMenu != null;

			foreach (GUIBase gadget in m_highlightGadgetSpecificMenuEntries)
			{
				m_editArea.ContextMenu.RemoveEntry(gadget);
			}

			m_highlightGadgetSpecificMenuEntries = UpdateEditingGadgets();

			foreach (MenuEntry entry in m_highlightActiveGadgetMenuEntries)
			{
				entry.Active = activeGadget;
			}

			foreach (MenuEntry entry in m_addContextMenuEntries)
			{
				entry.Active = showClipToParentOption;
			}

			foreach (MenuEntry entry in m_selectContextMenuEntries)
			{
				entry.Active = showModifyContextMenuOptions;
			}
		}

		/// <summary>
		/// Detaches from every previously hooked editing gadget before hooking new ones, so
		/// handlers never pile up across selections. The selected gadget, if it is editable, offers
		/// its own options through SelectedForEdit. Each editing ancestor up the hierarchy then
		/// offers options for this child through ChildSelectedForEdit, and all returned items are
		/// collected for removal on the next update.
		/// </summary>
		protected List<GUIBase> UpdateEditingGadgets()
		{
			List<GUIBase> newEditGadgets = new List<GUIBase>();

			foreach (IEditingGadget _editor in m_currentEditingGadgets)
			{
				_editor.OnGadgetEdited -= new EditingGadgetChanged(EditArea_OnGadgetEdited);
			}

			m_currentEditingGadgets.Clear();

			if (m_highlightedGadget != null)
			{
				if (m_highlightedGadget.IEditingGadgetRef != null)
				{
					m_highlightedGadget.IEditingGadgetRef.OnGadgetEdited += new EditingGadgetChanged(EditArea_OnGadgetEdited);
					m_currentEditingGadgets.Add(m_highlightedGadget.IEditingGadgetRef);

					List<GUIBase> editingOptions = m_highlightedGadget.IEditingGadgetRef.SelectedForEdit(m_editArea.ContextMenu);
					if (editingOptions != null)
						newEditGadgets.AddRange(editingOptions);
				}

				DialogEditorGadgetRef parentGadget = m_hierarchy.FindParent(m_highlightedGadget);
				while (parentGadget != null)
				{
					IEditingGadget parent = parentGadget.IEditingGadgetRef;

					if (parent != null)
					{
						List<GUIBase> parentEditingOptions = parent.ChildSelectedForEdit(m_highlightedGadget.GUIBaseRef, m_editArea.ContextMenu);

						parent.OnGadgetEdited += new EditingGadgetChanged(EditArea_OnGadgetEdited);
						m_currentEditingGadgets.Add(parent);

						if (parentEditingOptions != null)
							newEditGadgets.AddRange(parentEditingOptions);
					}

					parentGadget = m_hierarchy.FindParent(parentGadget);
				}
			}

			return newEditGadgets;
		}

		/// <summary>
		/// Shows the context menu or popup window that the new selection lives in, and detaches and
		/// disables the one the previous selection lived in. Each gadget climbs to its ancestor
		/// directly below the edit area. The new one may also stop at a detached top ancestor,
		/// which is how a context menu that is not yet shown is found. Nothing changes when both
		/// resolve to the same display unless _force is set.
		/// </summary>
		protected void UpdateHighlightedPopUp(GUIBase _oldGadget, GUIBase _newGadget, bool _force = false)
		{
			GUIBase oldPopUp = _oldGadget;
			GUIBase newPopUp = _newGadget;

			// If the old gadget's chain never reaches the edit area, the climb ends at null and
			// nothing is hidden.
			while (oldPopUp != null && oldPopUp.parent != m_editArea)
				oldPopUp = oldPopUp.parent;

			while (newPopUp != null && newPopUp.parent != null && newPopUp.parent != m_editArea)
				newPopUp = newPopUp.parent;

			GUIBase oldDisplay = oldPopUp is ContextMenu || oldPopUp is PopupWindow ? oldPopUp : null;
			GUIBase newDisplay = newPopUp is ContextMenu || newPopUp is PopupWindow ? newPopUp : null;

			if (oldDisplay != newDisplay || _force)
			{
				if (oldDisplay != null)
				{
					m_editArea.RemoveGadget(oldDisplay);
					oldDisplay.Layout.RequestDisabled = true;
					m_layoutRootGadgets.Remove(oldDisplay);
				}

				// Only a display with no parent is attached. It is placed 10 pixels in from the
				// visible corner by adding the scroll offsets; with a vertical scroll of 200, its
				// top becomes 210.
				if (newDisplay != null && newDisplay.parent == null)
				{
					m_editArea.AddChildGadget(newDisplay);
					newDisplay.Layout.RequestDisabled = false;

					newDisplay.Top = new GUIAlignmentInput(10f + m_editArea.VerticalScrollValue, eGUIAlignmentMode.eGUIAlignmentAbsolute);
					newDisplay.Left = new GUIAlignmentInput(10f + m_editArea.HorizontalScrollValue, eGUIAlignmentMode.eGUIAlignmentAbsolute);

					m_layoutRootGadgets.Add(newDisplay);
					// Newly shown gadgets need IDs and disabled mouse handling like the rest.
					InitialiseGadgetsForEdit();
				}
			}
		}

		/// <summary>
		/// An index inside the current list inserts at that position in both the edit area and the
		/// root list, keeping the two aligned. Any other index, including the default -1, appends.
		/// </summary>
		public void AddRootGadget(GUIBase _gadget, int _index = -1)
		{
			if (_index >= 0 && _index < m_layoutRootGadgets.Count)
			{
				m_editArea.AddChildGadget(_gadget, _index);
				m_layoutRootGadgets.Insert(_index, _gadget);
			}
			else
			{
				m_editArea.AddChildGadget(_gadget);
				m_layoutRootGadgets.Add(_gadget);
			}

			InitialiseGadgetsForEdit();

			m_hierarchy.UpdateHierarchy(SaveGadgets, HighlightedGadget, HighlightedSubLayout);
		}

		/// <summary>
		/// Destroys the gadgets first, then clears the selection so no panel keeps a reference to a
		/// destroyed gadget.
		/// </summary>
		public void ClearActiveLayoutGadgets()
		{
			foreach (GUIBase gadget in m_layoutRootGadgets)
			{
				gadget.Destroy();
			}

			m_layoutRootGadgets.Clear();
			HighlightedGadget = null;
		}

		/// <summary>
		/// Each root gadget writes its own element under _saveNode, and the whole set is then
		/// trimmed in one pass. _stripIDs removes only IDs made by AssignID.
		/// </summary>
		public void SaveActiveLayoutGadgets(XmlElement _saveNode, XmlDocument _saveDocument, bool _stripIDs)
		{
			foreach (IGadget iGadget in SaveGadgets)
			{
				iGadget.Save(_saveNode, _saveDocument);
			}

			PostProcessXML(_saveNode.ChildNodes, _stripIDs);
		}

		/// <summary>
		/// Walks the saved elements depth first. It drops group attributes, auto IDs when asked,
		/// and attributes equal to style defaults. Cells marked for removal are gathered and
		/// removed after the loop, because removing nodes from the list being enumerated would
		/// disturb the walk. A MissingMethodException anywhere in this level or below stops the
		/// level and is written to the console.
		/// </summary>
		protected void PostProcessXML(XmlNodeList _childnodes, bool _stripIDs)
		{
			try
			{
				List<XmlElement> cellsToRemove = new List<XmlElement>();
				foreach (XmlElement childNode in _childnodes)
				{
					if (_stripIDs)
					{ 
						StripAutoGeneratedIDs(childNode);
					}

					childNode.RemoveAttribute("group_name");
					childNode.RemoveAttribute("group_guid");

					StripDefaultValues(childNode);

					PostProcessXML(childNode.ChildNodes, _stripIDs);

					if (StripGridCells(childNode, _childnodes))
					{
						cellsToRemove.Add(childNode);
					}
				}

				foreach (XmlElement cell in cellsToRemove)
				{
					cell.ParentNode.RemoveChild(cell);
				}
			}
			catch (MissingMethodException ex)
			{
				Console.WriteLine("PostProcessXML: " + ex.Message);
			}
		}

		/// <summary>
		/// GetAttribute returns an empty string for a missing attribute, so an element without an
		/// ID is left alone.
		/// </summary>
		protected void StripAutoGeneratedIDs(XmlElement _node)
		{
			string id = _node.GetAttribute("layout_id");
			if (id != null && id.StartsWith(AutoGeneratedIDPrefix))
			{
				_node.RemoveAttribute("layout_id");
				_node.RemoveAttribute("layout_guid");
			}
		}

		/// <summary>
		/// Finds the style defaults by building a gadget from a bare copy of the element that keeps
		/// only its type and stylename, then reading that gadget's properties. An attribute is
		/// dropped when it equals its default or when a non-empty localise_ counterpart exists.
		/// stylename is always kept.
		/// </summary>
		protected void StripDefaultValues(XmlElement _node)
		{
			//Create a stripped node version - i.e. just type and style
			XmlElement newGadgetElement = (XmlElement)_node.CloneNode(false);
			string style = newGadgetElement.GetAttribute("stylename");
			newGadgetElement.Attributes.RemoveAll();
			newGadgetElement.SetAttribute("stylename", style);

			IGadget newGadget = m_ide.WindowManager.CreateGadget(newGadgetElement);
			if (newGadget != null)
			{
				//get the default stylemanager values from these properties
				XmlAttributeCollection defaults = m_properties.RetrieveProperties(newGadget);

				// i tracks the live count and j the index. After a removal both step back, so the
				// attribute that slid into slot j is checked next. With [stylename, width=10,
				// height=5] and a default width of 10: j=1 removes width, i becomes 2, and j
				// returns to 1 and reads height.
				for (int i = _node.Attributes.Count, j = 0; j < i; ++j)
				{
					XmlAttribute attribute = _node.Attributes[j];
					XmlAttribute localiseAttribute = _node.Attributes["localise_" + attribute.Name];

					XmlAttribute defaultValues = defaults[attribute.Name];
					bool removeAttribute = attribute.Name != "stylename" && 
																	((defaultValues != null && defaultValues.Value == attribute.Value) ||
																	(localiseAttribute != null && !string.IsNullOrEmpty(localiseAttribute.Value)));

					if (removeAttribute)
					{
						_node.Attributes.RemoveAt(j);
						i--; j--;
					}
				}
			}
		}

		/// <summary>
		/// Decides whether a Cell element can be dropped. A cell without an ID goes if it is empty
		/// and attached. A cell with an ID is compared with the cells of each Layout element among
		/// its siblings, matching ID, row, column and both spans. On a match, an empty cell is
		/// dropped; otherwise only its ID and GUID are removed and its content stays. Returning
		/// true only marks the cell; the caller removes it.
		/// </summary>
		protected bool StripGridCells(XmlElement _node, XmlNodeList _nodeList)
		{
			if (_node.LocalName == "Cell")
			{
				string layoutID = _node.GetAttribute("layout_id");
				if (string.IsNullOrEmpty(layoutID))
				{
					if (_node.IsEmpty && _node.ParentNode != null)
						return true;
				}
				else
				{
					foreach (XmlElement iter in _nodeList)
					{
						if (iter.LocalName == "Layout")
						{
							XmlElement layout = LayoutManager.RetrieveLayout(LayoutManager.RetrieveLayoutID(iter));
							if (layout != null)
							{
								foreach (XmlElement cell in layout.ChildNodes)
								{
									if (cell.LocalName == "Cell" &&
										cell.GetAttribute("layout_id") == layoutID && 
										cell.GetAttribute("row") == _node.GetAttribute("row") && 
										cell.GetAttribute("column") == _node.GetAttribute("column") && 
										cell.GetAttribute("rowspan") == _node.GetAttribute("rowspan") && 
										cell.GetAttribute("columnspan") == _node.GetAttribute("columnspan"))
									{
										if (_node.IsEmpty && _node.ParentNode != null)
										{
											return true;
										}
										else
										{
											_node.RemoveAttribute("layout_id");
											_node.RemoveAttribute("layout_guid");

											return false;
										}
									}
								}
							}
						}
					}
				}
			}

			return false;
		}

		/// <summary>
		/// A gadget counts as clipped if its own flag is set, or if its actual parent differs from
		/// its hierarchy parent and that actual parent is clipped.
		/// </summary>
		protected bool IsClipped(GUIBase _gadget, GUIBase _hierarchyParent)
		{
			return _gadget.Clipped || (_hierarchyParent != _gadget.parent && _gadget.parent != null && _gadget.parent.Clipped);
		}

		/// <summary>
		/// On a left press, records the position, decides when selection happens, and snapshots the
		/// highlighted gadget's layout inputs for the drag. A press outside the highlight with no
		/// resize edge under the cursor selects straight away; otherwise selection waits for the
		/// release.
		/// </summary>
		protected void EditArea_MouseDown(float _mousex, float _mousey, eMouseButtons _buttons)
		{
			if ((_buttons & eMouseButtons.eLeft) != 0)
			{
				m_mouseDown = true;
				m_mouseMoved = false;
				m_mouseDownPos.x = WindowManager.MouseX;
				m_mouseDownPos.y = WindowManager.MouseY;

				m_selectOnMouseUp = FindMouseOverGadget(m_layoutRootGadgets, m_mouseDownPos.x, m_mouseDownPos.y);

				if (!MouseOverHighlightedGadget() && m_currentResizeFlags == eResizeFlags.None)
				{
					HighlightedGadget = DialogEditorGadgetRef.GetRef(m_selectOnMouseUp);
					m_selectOnMouseUp = null;
				}
				
				if (HighlightedGadget != null)
				{
					GUIBase gadget = HighlightedGadget.GUIBaseRef;
					GUIAlignmentInput[] inputAnchors = gadget.Content;
					rect finalRect = gadget.RelativeContentRect;

					bool[] hasAnchors = new bool[4];
					for (int i = 0; i < 4; ++i)
					{
						GUIAlignmentInput input = inputAnchors[i];
						m_mouseDownInputAnchors[i] = input != null ? new GUIAlignmentInput(input) : null;
						hasAnchors[i] = m_mouseDownInputAnchors[i] != null;
					}

					GUIAlignmentInput inputWidth = gadget.Width;
					GUIAlignmentInput inputHeight = gadget.Height;

					m_mouseDownInputDimensions[WidthIndex] = inputWidth != null ? new GUIAlignmentInput(inputWidth) : null;
					m_mouseDownInputDimensions[HeightIndex] = inputHeight != null ? new GUIAlignmentInput(inputHeight) : null;

					m_mouseDownFinalDimensions[WidthIndex] = finalRect.w;
					m_mouseDownFinalDimensions[HeightIndex] = finalRect.h;

					// A gadget with neither a left nor a right anchor gets an absolute left anchor
					// at its current position, so a move has an anchor to shift. For example, a
					// gadget laid out at left 40 is given left 40, absolute.
					if (m_currentResizeFlags == eResizeFlags.None && 
						!hasAnchors[(int)eGUIEdge.eLeft] && 
						!hasAnchors[(int)eGUIEdge.eRight])
					{
						m_mouseDownInputAnchors[(int)eGUIEdge.eLeft] = new GUIAlignmentInput(finalRect.left, eGUIAlignmentMode.eGUIAlignmentAbsolute);
					}

					// A horizontal resize needs a width to change. If none is set and one
					// horizontal anchor is missing, the width starts from 100 percent.
					if ((m_currentResizeFlags & (eResizeFlags.Left | eResizeFlags.Right)) != 0 && m_mouseDownInputDimensions[WidthIndex] == null)
					{
						if (!hasAnchors[(int)eGUIEdge.eLeft] || !hasAnchors[(int)eGUIEdge.eRight])
							m_mouseDownInputDimensions[WidthIndex] = new GUIAlignmentInput(100, eGUIAlignmentMode.eGUIAlignmentPercentage);
					}

					if (m_currentResizeFlags == eResizeFlags.None && 
						!hasAnchors[(int)eGUIEdge.eTop] && 
						!hasAnchors[(int)eGUIEdge.eBottom])
					{
						m_mouseDownInputAnchors[(int)eGUIEdge.eTop] = new GUIAlignmentInput(finalRect.top, eGUIAlignmentMode.eGUIAlignmentAbsolute);
					}

					if ((m_currentResizeFlags & (eResizeFlags.Top | eResizeFlags.Bottom)) != 0 && m_mouseDownInputDimensions[HeightIndex] == null)
					{
						if (!hasAnchors[(int)eGUIEdge.eTop] || !hasAnchors[(int)eGUIEdge.eBottom])
							m_mouseDownInputDimensions[HeightIndex] = new GUIAlignmentInput(100, eGUIAlignmentMode.eGUIAlignmentPercentage);
					}
				}
			}
		}

		/// <summary>
		/// A release after a press with no movement and no resize makes the deferred gadget the
		/// selection; a drag keeps the current one.
		/// </summary>
		protected void EditArea_MouseUp(float _mousex, float _mousey, eMouseButtons _buttons)
		{
			if (m_mouseDown && (_buttons & eMouseButtons.eLeft) == 0)
			{
				if (m_selectOnMouseUp != null && !m_mouseMoved && m_currentResizeFlags == eResizeFlags.None)
				{
					//reselect to highlighted gadget if we selected a gadget and didn't move it
					HighlightedGadget = DialogEditorGadgetRef.GetRef(m_selectOnMouseUp);
					m_selectOnMouseUp = null;
				}

				m_mouseDown = false;
				m_mouseMoved = false;
			}
		}

		/// <summary>
		/// While pressed, any travel from the press point marks a drag, which moves or resizes
		/// according to the edges found before the press. With the button up, only the resize edges
		/// and cursor are refreshed, which keeps those edges fixed during a press.
		/// </summary>
		protected void EditArea_MouseMove(float _mousex, float _mousey, eMouseButtons _buttons)
		{
			if (m_mouseDown)
			{
				if (m_mouseDownPos.x != WindowManager.MouseX || m_mouseDownPos.y != WindowManager.MouseY)
				{
					m_mouseMoved = true;
				}

				if (m_mouseMoved && HighlightedGadget != null)
				{
					if (m_currentResizeFlags == eResizeFlags.None)
					{
						Mouse_RepositionHighlightedGadget();
					}
					else
					{
						Mouse_ResizeHighlightedGadget();
					}
				}
			}
			else
			{
				UpdateResizeFlags();
			}
		}

		/// <summary>
		/// Arrow keys pick an edge. Shift moves the highlight one pixel that way, Control resizes
		/// it, and both together do both. Any arrow key is reported as handled, even without a
		/// modifier; other keys are passed on.
		/// </summary>
		protected bool EditArea_KeyDown(Key _key, uint _scanCode, KeyModifiers _modifiers, bool _repeat)
		{
			eGUIEdge key_edge = eGUIEdge.eAll;
			switch (_key)
			{
			case Key.Right:
				key_edge = eGUIEdge.eRight;
				break;
			case Key.Left:
				key_edge = eGUIEdge.eLeft;
				break;
			case Key.Down:
				key_edge = eGUIEdge.eBottom;
				break;
			case Key.Up:
				key_edge = eGUIEdge.eTop;
				break;
			default:
				break;
			}

			if (key_edge != eGUIEdge.eAll)
			{
				if ((_modifiers & KeyModifiers.Shift) != 0)
				{
					Key_RepositionHighlightedGadget(key_edge);
				}

				if ((_modifiers & KeyModifiers.Control) != 0)
				{
					Key_ResizeHighlightedGadget(key_edge);
				}

				return true;
			}

			return false;
		}

		//==============================
		//
		//	Cursor
		//
		//==============================

		private bool HasResizeThickness()
		{
			for (int i = 0; i < m_settings.ResizeThickness.Length; i++)
			{
				if (m_settings.ResizeThickness[i] > 0)
					return true;
			}

			return false;
		}

		/// <summary>
		/// When every thickness is zero the flags are never touched and stay None. Otherwise the
		/// content rect is grown by the thickness on each side, and inside that area a cursor on or
		/// past an edge sets that edge. For example, with left 100, thickness 4 and cursor x 97,
		/// the cursor is inside and 97 ≤ 100, so Left is set.
		/// </summary>
		protected void UpdateResizeFlags()
		{
			if (HasResizeThickness())
			{
				m_currentResizeFlags = eResizeFlags.None;

				if (HighlightedGadget != null && HighlightedGadget.GUIBaseRef != null)
				{
					int mouseX = WindowManager.MouseX;
					int mouseY = WindowManager.MouseY;

					rect rc = HighlightedGadget.GUIBaseRef.AbsoluteContentRect;
					bool inside = mouseX >= rc.left - m_settings.ResizeThickness[(int)eGUIEdge.eLeft] &&
								  mouseX <= rc.right + m_settings.ResizeThickness[(int)eGUIEdge.eRight] &&
								  mouseY >= rc.top - m_settings.ResizeThickness[(int)eGUIEdge.eTop] &&
								  mouseY <= rc.bottom + m_settings.ResizeThickness[(int)eGUIEdge.eBottom];

					if (inside)
					{
						if (mouseX <= rc.left)
							m_currentResizeFlags |= eResizeFlags.Left;
						else if (mouseX >= rc.right)
							m_currentResizeFlags |= eResizeFlags.Right;

						if (mouseY <= rc.top)
							m_currentResizeFlags |= eResizeFlags.Top;
						else if (mouseY >= rc.bottom)
							m_currentResizeFlags |= eResizeFlags.Bottom;
					}
				}
			}

			ChangeCursor();
		}

		/// <summary>
		/// Maps the edges to a cursor name. Corner pairs share a diagonal cursor, single edges take
		/// the horizontal or vertical cursor, and anything else gets none. A changed name removes
		/// the current cursor; a non-empty name is then added and its handle kept.
		/// </summary>
		protected void ChangeCursor()
		{
			string cursorName = string.Empty;

			switch (m_currentResizeFlags)
			{
				case eResizeFlags.Left | eResizeFlags.Top:
				case eResizeFlags.Right | eResizeFlags.Bottom:
					cursorName = m_settings.DiagonalTopLeftCursor;
					break;
				case eResizeFlags.Left | eResizeFlags.Bottom:
				case eResizeFlags.Right | eResizeFlags.Top:
					cursorName = m_settings.DiagonalBottomLeftCursor;
					break;
				case eResizeFlags.Top:
				case eResizeFlags.Bottom:
					cursorName = m_settings.VerticalCursor;
					break;
				case eResizeFlags.Left:
				case eResizeFlags.Right:
					cursorName = m_settings.HorizontalCursor;
					break;
			}

			if (cursorName != m_cursorName && m_cursorID != -1)
			{
				m_ide.WindowManager.RemoveCursor(m_cursorID);
				m_cursorID = -1;
			}

			if (m_cursorID == -1 && cursorName != string.Empty && cursorName != null)
			{
				m_cursorID = m_ide.WindowManager.AddCursor(cursorName);
				m_cursorName = cursorName;
			}
		}

		//==============================
		//
		//	Reposition
		//
		//==============================

		protected void Key_RepositionHighlightedGadget(eGUIEdge _edge)
		{
			// One-pixel nudge. Left and top anchors move with the direction while right and bottom
			// move against it, so a gadget held by both edges slides without changing size.
			// Results are floored to whole pixels: Right with left 10.6 and right 20 gives left 11
			// and right 19. Null anchors stay null.
			if (HighlightedGadget != null)
			{
				GUIBase gadget = HighlightedGadget.GUIBaseRef;
				if (gadget != null)
				{
					switch (_edge)
					{
						case eGUIEdge.eLeft:
						case eGUIEdge.eRight:
							{
								float direction = _edge == eGUIEdge.eLeft ? -1 : 1;

								if (gadget.Left != null)
								{
									gadget.Left.value = (float)System.Math.Floor(gadget.Left.value + direction);
								}

								if (gadget.Right != null)
								{
									gadget.Right.value = (float)System.Math.Floor(gadget.Right.value - direction);
								}

								break;
							}
						case eGUIEdge.eTop:
						case eGUIEdge.eBottom:
							{
								float direction = _edge == eGUIEdge.eTop ? -1 : 1;

								if (gadget.Top != null)
								{
									gadget.Top.value = (float)System.Math.Floor(gadget.Top.value + direction);
								}

								if (gadget.Bottom != null)
								{
									gadget.Bottom.value = (float)System.Math.Floor(gadget.Bottom.value - direction);
								}

								break;
							}
					}

					// Marks the layout dirty so the new values take effect, then refreshes the
					// property panel with them.
					gadget.DirtyLayout();

					m_properties.UpdateProperties(HighlightedGadget, m_hierarchy.FindParent(HighlightedGadget));
				}
			}
		}

		/// <summary>
		/// Left and Right change the width by one pixel (Right grows, Left shrinks). When both
		/// horizontal anchors are set, both are shifted against the direction. Up adds one to the
		/// height and Down subtracts one, with both vertical anchors shifted the opposite way when
		/// both are set. For example, Up with height 30, top 5 and bottom 5 gives 31, 4 and 4.
		/// </summary>
		protected void Key_ResizeHighlightedGadget(eGUIEdge _edge)
		{
			if (HighlightedGadget != null)
			{
				GUIBase gadget = HighlightedGadget.GUIBaseRef;
				if (gadget != null)
				{
					switch (_edge)
					{
						case eGUIEdge.eLeft:
						case eGUIEdge.eRight:
							{
								float direction = _edge == eGUIEdge.eLeft ? -1 : 1;

								if (gadget.Width != null)
								{
									gadget.Width.value = (float)System.Math.Floor(gadget.Width.value + direction);
								}

								if (gadget.Left != null && gadget.Right != null)
								{
									gadget.Left.value = (float)System.Math.Floor(gadget.Left.value - direction);
									gadget.Right.value = (float)System.Math.Floor(gadget.Right.value - direction);
								}
								
								break;
							}
						case eGUIEdge.eTop:
						case eGUIEdge.eBottom:
							{
								float direction = _edge == eGUIEdge.eTop ? 1 : -1;

								if (gadget.Height != null)
								{
									gadget.Height.value = (float)System.Math.Floor(gadget.Height.value + direction);
								}
								
								if (gadget.Top != null && gadget.Bottom != null)
								{
									gadget.Top.value = (float)System.Math.Floor(gadget.Top.value - direction);
									gadget.Bottom.value = (float)System.Math.Floor(gadget.Bottom.value - direction);
								}
								
								break;
							}
					}
					
					gadget.DirtyLayout();

					m_properties.UpdateProperties(HighlightedGadget, m_hierarchy.FindParent(HighlightedGadget));
				}
			}
		}

		/// <summary>
		/// Each anchor is the press-time copy shifted by the total travel. Right and bottom use
		/// negated positions, so moving 12 pixels right adds 12 to left and takes 12 from right.
		/// Null anchors stay null, so only anchors that existed or were added on press move.
		/// </summary>
		protected void Mouse_RepositionHighlightedGadget()
		{
			int mouseX = WindowManager.MouseX;
			int mouseY = WindowManager.MouseY;

			GUIBase gadget = HighlightedGadget.GUIBaseRef;
			point parentDim = gadget.ParentDimensions;

			GUIAlignmentInput[] newAnchors = new GUIAlignmentInput[4];
			newAnchors[(int)eGUIEdge.eLeft] = CalculateDrag(m_mouseDownInputAnchors[(int)eGUIEdge.eLeft], mouseX, m_mouseDownPos.x, parentDim.x);
			newAnchors[(int)eGUIEdge.eTop] = CalculateDrag(m_mouseDownInputAnchors[(int)eGUIEdge.eTop], mouseY, m_mouseDownPos.y, parentDim.y);
			newAnchors[(int)eGUIEdge.eRight] = CalculateDrag(m_mouseDownInputAnchors[(int)eGUIEdge.eRight], -mouseX, -m_mouseDownPos.x, parentDim.x);
			newAnchors[(int)eGUIEdge.eBottom] = CalculateDrag(m_mouseDownInputAnchors[(int)eGUIEdge.eBottom], -mouseY, -m_mouseDownPos.y, parentDim.y);

			gadget.Content = newAnchors;

			m_properties.UpdateProperties(HighlightedGadget, m_hierarchy.FindParent(HighlightedGadget));
		}

		//==============================
		//
		//	Resize
		//
		//==============================

		protected void Mouse_ResizeHighlightedGadget()
		{
			// Starts from the current anchors and sizes and changes only the edges flagged at the
			// press. The dragged edge's anchor follows the mouse but moves at most the start
			// width. The size changes by the opposite travel and never loses more than the start
			// width. For example, dragging the left edge 15 right with start width 40 gives left
			// +15 and width -15; dragging it 60 right caps these at +40 and -40.
			int mouseX = WindowManager.MouseX;
			int mouseY = WindowManager.MouseY;

			GUIBase gadget = HighlightedGadget.GUIBaseRef;
			point parentDim = gadget.ParentDimensions;

			GUIAlignmentInput[] newAnchors = (GUIAlignmentInput[])gadget.Content.Clone();
			GUIAlignmentInput newWidth = gadget.Width;
			GUIAlignmentInput newHeight = gadget.Height;

			float startWidth = m_mouseDownFinalDimensions[WidthIndex];
			float startHeight = m_mouseDownFinalDimensions[HeightIndex];

			// With neither anchor on an axis, the size changes twice as fast: dragging the right
			// edge 10 pixels right adds 20 to the width.
			float widthMultiplier = m_mouseDownInputAnchors[(int)eGUIEdge.eLeft] == null && m_mouseDownInputAnchors[(int)eGUIEdge.eRight] == null ? 2 : 1;
			float heightMultiplier = m_mouseDownInputAnchors[(int)eGUIEdge.eTop] == null && m_mouseDownInputAnchors[(int)eGUIEdge.eBottom] == null ? 2 : 1;

			if ((m_currentResizeFlags & eResizeFlags.Left) != 0)
			{
				newAnchors[(int)eGUIEdge.eLeft] = CalculateDrag(m_mouseDownInputAnchors[(int)eGUIEdge.eLeft], mouseX, m_mouseDownPos.x, parentDim.x, 1, float.MinValue, startWidth);
				newWidth = CalculateDrag(m_mouseDownInputDimensions[WidthIndex], -mouseX, -m_mouseDownPos.x, parentDim.x, widthMultiplier, -startWidth, float.MaxValue);
			}
			else if ((m_currentResizeFlags & eResizeFlags.Right) != 0)
			{
				newAnchors[(int)eGUIEdge.eRight] = CalculateDrag(m_mouseDownInputAnchors[(int)eGUIEdge.eRight], -mouseX, -m_mouseDownPos.x, parentDim.x, 1, float.MinValue, startWidth);
				newWidth = CalculateDrag(m_mouseDownInputDimensions[WidthIndex], mouseX, m_mouseDownPos.x, parentDim.x, widthMultiplier, -startWidth, float.MaxValue);
			}

			if ((m_currentResizeFlags & eResizeFlags.Top) != 0)
			{
				newAnchors[(int)eGUIEdge.eTop] = CalculateDrag(m_mouseDownInputAnchors[(int)eGUIEdge.eTop], mouseY, m_mouseDownPos.y, parentDim.y, 1, float.MinValue, startHeight);
				newHeight = CalculateDrag(m_mouseDownInputDimensions[HeightIndex], -mouseY, -m_mouseDownPos.y, parentDim.y, heightMultiplier, -startHeight, float.MaxValue);
			}
			else if ((m_currentResizeFlags & eResizeFlags.Bottom) != 0)
			{
				newAnchors[(int)eGUIEdge.eBottom] = CalculateDrag(m_mouseDownInputAnchors[(int)eGUIEdge.eBottom], -mouseY, -m_mouseDownPos.y, parentDim.y, 1, float.MinValue, startHeight);
				newHeight = CalculateDrag(m_mouseDownInputDimensions[HeightIndex], mouseY, m_mouseDownPos.y, parentDim.y, heightMultiplier, -startHeight, float.MaxValue);
			}

			gadget.Content = newAnchors;
			gadget.Width = newWidth;
			gadget.Height = newHeight;

			m_properties.UpdateProperties(HighlightedGadget, m_hierarchy.FindParent(HighlightedGadget));
		}

		//==============================
		//
		//	Drag Calculation
		//
		//==============================

		protected GUIAlignmentInput CalculateDrag(GUIAlignmentInput _inputAnchor, int _mousePos, int _startMousePos, float _parentDim, float _multiplier = 1, float _minChange = float.MinValue, float _maxChange = float.MaxValue)
		{
			// Returns a copy of the anchor moved by _mousePos - _startMousePos, scaled by
			// _multiplier and clamped to the range; a null anchor gives null. Percentage inputs
			// convert the pixel change against the parent dimension and keep fractions, while
			// absolute inputs are floored. For example, absolute 50.4 with travel 12, multiplier 2
			// and max 20: the diff clamps from 24 to 20, giving 70.
			if (_inputAnchor != null)
			{
				GUIAlignmentInput newInput = new GUIAlignmentInput(_inputAnchor);

				bool isPercentage = _inputAnchor.mode == eGUIAlignmentMode.eGUIAlignmentPercentage;

				//find the difference from the mouse start pos to the mouse current pos
				float diff = _mousePos - _startMousePos;

				//multiple the diff be a multiplier
				diff = MathHelper.Clamp(diff * _multiplier, _minChange, _maxChange);

				//if the input is a percentage, convert it here
				if (isPercentage)
					diff = GUILayout.ConvertPixelToPercentage(diff, _parentDim);

				//add the difference
				newInput.value += diff;

				//if the input is not a percentage, round off the value
				if (!isPercentage)
					newInput.value = (float)Math.Floor(newInput.value);

				return newInput;
			}

			return null;
		}

		//==============================
		//
		//	Gadget Finding
		//
		//==============================

		protected bool MouseOverHighlightedGadget()
		{
			float x = WindowManager.MouseX;
			float y = WindowManager.MouseY;

			// A disabled or absent highlight never counts as under the cursor.
			if (HighlightedGadget != null && !HighlightedGadget.GUIBaseRef.Disabled)
			{
				rect gadgetRect = HighlightedGadget.GUIBaseRef.AbsoluteContentRect;
				return x >= gadgetRect.left && x <= gadgetRect.right && y > gadgetRect.top && y <= gadgetRect.bottom;
			}

			return false;
		}

		/// <summary>
		/// Searches the list from the last gadget backwards, so later siblings win, and prefers a
		/// hit child over its parent. Gadgets listed in the hierarchy return themselves. An inner
		/// part the hierarchy does not list resolves to the nearest listed ancestor passed down as
		/// _layoutParent, which an editing gadget may narrow with FindMouseOverLayoutGadget.
		/// Disabled gadgets and everything under them are skipped.
		/// </summary>
		protected GUIBase FindMouseOverGadget(List<GUIBase> gadgets, int _mousex, int _mousey, GUIBase _layoutParent = null)
		{
			for (int i = gadgets.Count - 1; i >= 0; --i)
			{
				GUIBase iter = gadgets[i];
				if (!iter.Disabled)
				{
					bool mouseOver = WindowManager.MouseIsOverGadget(iter, _mousex, _mousey);
					bool hierarchyCheck = m_hierarchy.Contains(iter);
					List<GUIBase> children = new List<GUIBase>();
					// Children are searched whether or not the cursor is over this gadget, so a
					// child drawn outside its parent can still be hit.
					iter.FindGadgets(typeof(GUIBase), children, false, true);

					GUIBase parent = hierarchyCheck ? iter : _layoutParent;
					GUIBase mouseOverChild = FindMouseOverGadget(children, _mousex, _mousey, parent);

					if (mouseOverChild != null)
						return mouseOverChild;

					if (mouseOver)
					{
						if (hierarchyCheck)
						{
							return iter;
						}
						else if (_layoutParent != null)
						{
							if (_layoutParent is IEditingGadget)
								_layoutParent = (_layoutParent as IEditingGadget).FindMouseOverLayoutGadget(iter);

							return _layoutParent;
						}
					}
				}
			}

			return null;
		}

		//==============================
		//
		//	Highlighted Gadget Info
		//
		//==============================

		protected void EditArea_PreProcess(TimeSpan _deltatime)
		{
			// Runs before each frame's processing. Drag state is cleared here, so it stays set
			// only while drag-over events keep arriving, and the size caption is refreshed to
			// follow layout changes.
			DraggedOverGadget = null;
			DraggingGadget = false;

			EditArea_UpdateGadgetInfo();
		}

		/// <summary>
		/// Shows the highlight's relative x, y, width and height with two decimals through a
		/// localised format string; with no highlight the caption is blanked.
		/// </summary>
		protected void EditArea_UpdateGadgetInfo()
		{
			string caption = string.Empty;
			if (HighlightedGadget != null && HighlightedGadget.GUIBaseRef != null)
			{
				rect contentRect = HighlightedGadget.GUIBaseRef.RelativeContentRect;
				caption = string.Format(Language.GetString("DialogEditor_HighlightedGadgetInfo"), contentRect.x.ToString("n2"), contentRect.y.ToString("n2"), contentRect.w.ToString("n2"), contentRect.h.ToString("n2"));
			}

			m_gadgetInfo.Caption = caption;
		}

		/// <summary>
		/// Called when a menu holding the clip entry changes active state, with _active true when
		/// it is shown. A Window or a gadget with no hierarchy parent cannot be reclipped, so the
		/// entry is disabled and its tick shows whether a parent exists. Otherwise the entry is
		/// enabled and ticked according to IsClipped.
		/// </summary>
		protected void EditArea_UpdateGadgetClipState(bool _active)
		{
			if (_active)
			{
				bool highlightedValid = HighlightedGadget != null;
				DialogEditorGadgetRef parentGadgetRef = highlightedValid ? m_hierarchy.FindParent(HighlightedGadget) : null;

				GUIBase highlightedRef = highlightedValid ? HighlightedGadget.GUIBaseRef : null;
				GUIBase parentRef = parentGadgetRef != null ? parentGadgetRef.GUIBaseRef : null;

				if (highlightedValid && (highlightedRef is Window || parentRef == null))
				{
					foreach (MenuEntry entry in m_clipToParentMenuEntries)
					{
						entry.CheckBox.Checked = parentRef != null;
						entry.Active = false;
					}

					return;
				}

				bool active = highlightedValid && IsClipped(highlightedRef, parentRef);

				foreach (MenuEntry entry in m_clipToParentMenuEntries)
				{
					entry.Active = highlightedValid;
					entry.Checked = active;
				}
			}
		}
		
		/// <summary>
		/// Draws overlays after the edit area's client content, in one of three modes. During a
		/// toolbox drag, the gadget under the cursor is outlined. With a selected gadget, its
		/// hierarchy parent is outlined, then the gadget itself and, if larger, its total bounds.
		/// With a selected sublayout, the union of its non-empty gadgets' rects is outlined. A
		/// colour whose Value is 0 draws nothing.
		/// </summary>
		protected void EditArea_RenderHighlight(TimeSpan _deltatime, rect _content)
		{
			if (DraggingGadget)
			{
				if (DraggedOverGadget != null && m_settings.ParentHighlightColour.Value != 0)
				{
					RenderGadgetAndBounds(DraggedOverGadget, m_settings.DragGadgetHighlightColour, m_settings.DragGadgetBoundsHighlightColour,
						m_settings.BoundsHighlightOffset, m_settings.BoundsHighlightOffset,
						m_settings.BoundsHighlightFrame, m_settings.BoundsHighlightFrame);
				}
			}
			else if (HighlightedGadget != null)
			{
				DialogEditorGadgetRef parent = m_hierarchy.FindParent(HighlightedGadget);
				if (parent != null && m_settings.ParentHighlightColour.Value != 0)
				{
					rect parentRect = parent.GUIBaseRef.AbsoluteContentRect;
					DrawGadgetHighlight(parentRect.Clone(), m_settings.ParentHighlightFrame, m_settings.ParentHighlightColour, m_settings.ParentHighlightOffset);
				}

				RenderGadgetAndBounds(HighlightedGadget.GUIBaseRef, m_settings.HighlightColour, m_settings.BoundsHighlightColour,
					m_settings.HighlightOffset, m_settings.BoundsHighlightOffset, 
					m_settings.HighlightFrame, m_settings.BoundsHighlightFrame);
			}
			else if (HighlightedSubLayout != null)
			{
				List<GUIBase> gadgets = new List<GUIBase>();
				foreach (GUIBase gadget in SaveGadgets)
				{
					gadgets.Add(gadget);
					gadget.FindGadgets(typeof(GUIBase), gadgets, true, true);
				}

				// Seeded with extremes and indexed by eGUIEdge, so the first counted child sets
				// every edge.
				float[] values = new float[4] { float.MaxValue, float.MaxValue, float.MinValue, float.MinValue };

				bool contentValid = false;
				foreach (GUIBase child in gadgets)
				{
					if (child.OwnerLayout == HighlightedSubLayout)
					{
						rect childRect = child.AbsoluteContentRect;
						if (childRect.w > 0 && childRect.h > 0)
						{
							values[(int)eGUIEdge.eTop] = Math.Min(childRect.top, values[(int)eGUIEdge.eTop]);
							values[(int)eGUIEdge.eLeft] = Math.Min(childRect.left, values[(int)eGUIEdge.eLeft]);
							values[(int)eGUIEdge.eBottom] = Math.Max(childRect.bottom, values[(int)eGUIEdge.eBottom]);
							values[(int)eGUIEdge.eRight] = Math.Max(childRect.right, values[(int)eGUIEdge.eRight]);
							contentValid = true;
						}
					}
				}

				if (contentValid)
				{
					rect subLayout = new rect(values[(int)eGUIEdge.eLeft], values[(int)eGUIEdge.eTop], values[(int)eGUIEdge.eRight], values[(int)eGUIEdge.eBottom]);
					DrawGadgetHighlight(subLayout, m_settings.BoundsHighlightFrame, m_settings.BoundsHighlightColour, m_settings.BoundsHighlightOffset);
				}
			}
		}

		/// <summary>
		/// Total bounds from CalculateBounds are shifted by the parent's absolute position and the
		/// layout's containing offset to make them absolute. They are drawn only when they differ
		/// from the content rect. The content rect is cloned because DrawGadgetHighlight changes
		/// the rect it is given.
		/// </summary>
		protected void RenderGadgetAndBounds(GUIBase _gadget, Colour _colour, Colour _boundsColour, float _offset, float _boundsOffset, GUIFrame _frame, GUIFrame _boundsFrame)
		{
			rect rect = _gadget.AbsoluteContentRect;

			if (_boundsColour.Value != 0)
			{
				float[] values = new float[4] { float.MaxValue, float.MaxValue, float.MinValue, float.MinValue };
				GUILayout.CalculateBounds(new List<GUIBase>() { _gadget }, eGUIArea.eGUIArea_Total, values);

				rect totalRect = new rect(values[(int)eGUIEdge.eLeft], values[(int)eGUIEdge.eTop], values[(int)eGUIEdge.eRight], values[(int)eGUIEdge.eBottom]);
				totalRect.x += _gadget.ParentAbsolutePosition.x + _gadget.Layout.ContainingOffset.x;
				totalRect.y += _gadget.ParentAbsolutePosition.y + _gadget.Layout.ContainingOffset.y;

				if (!totalRect.Equals(rect))
					DrawGadgetHighlight(totalRect, _boundsFrame, _boundsColour, _boundsOffset);
			}

			if (_colour.Value != 0)
				DrawGadgetHighlight(rect.Clone(), _frame, _colour, _offset);
		}

		/// <summary>
		/// Converts absolute coordinates into the edit area's scrolled drawing space and grows the
		/// rect by the margin on every side, changing _absolutebounds in place. For example, with x
		/// 150, clip x 100, offset 2 and scroll 30, x becomes 150 - (100 + 2 - 30) = 78 and the
		/// width grows by 4.
		/// </summary>
		protected void DrawGadgetHighlight(rect _absolutebounds, GUIFrame _frame, Colour _colour, float _offset)
		{
			_absolutebounds.x -= m_editArea.AbsoluteClipRect.x + _offset - m_editArea.HorizontalScrollValue;
			_absolutebounds.y -= m_editArea.AbsoluteClipRect.y + _offset - m_editArea.VerticalScrollValue;
			_absolutebounds.w += _offset * 2;
			_absolutebounds.h += _offset * 2;

			_frame.RenderFrame(_absolutebounds.x, _absolutebounds.y, _absolutebounds.w, _absolutebounds.h, _colour);
		}

		//==============================
		//
		//	Events - ContextMenu
		//
		//==============================

		protected void EditArea_DeleteGadget()
		{
			// Each editing ancestor is told through ChildSelectedForDelete before anything is
			// removed. Deleting a context menu also clears every root or descendant gadget that
			// pointed to it. After destruction, every root is re-laid out, the selection is
			// cleared and the panels are rebuilt.
			if (HighlightedGadget != null)
			{
				GUIBase gadget = HighlightedGadget.GUIBaseRef;
				if (gadget != null)
				{
					DialogEditorGadgetRef parentGadget = m_hierarchy.FindParent(HighlightedGadget);
					while (parentGadget != null)
					{
						IEditingGadget parent = parentGadget.IEditingGadgetRef;
						if (parent != null)
						{
							parent.ChildSelectedForDelete(gadget);
						}

						parentGadget = m_hierarchy.FindParent(parentGadget);
					}

					if (gadget is ContextMenu)
					{
						foreach (GUIBase _gadget in m_layoutRootGadgets)
						{
							if (_gadget.ContextMenu == gadget)
								_gadget.ContextMenu = null;

							List<GUIBase> children = new List<GUIBase>();
							_gadget.FindGadgets(typeof(GUIBase), children, true, true);
							foreach (GUIBase child in children)
							{
								if (child.ContextMenu == gadget)
									child.ContextMenu = null;
							}
						}
					}

					m_layoutRootGadgets.Remove(gadget);
					gadget.Destroy();

					foreach (GUIBase iter in m_layoutRootGadgets)
					{
						iter.DirtyLayout();
					}
				}

				HighlightedGadget = null;
			}

			PostUpdateProperties();
		}

		/// <summary>
		/// Saves the highlight into a fresh layout document for the active layout. It records in
		/// is_clipped whether the gadget was clipped under its hierarchy parent (false for a root),
		/// strips auto IDs and defaults, and puts the layout element's XML on the clipboard.
		/// Setting m_pasteToParent makes the next paste land beside the copied gadget.
		/// </summary>
		internal void EditArea_CopyGadget()
		{
			if (HighlightedGadget != null)
			{
				IGadget gadget = HighlightedGadget.IGadgetRef;
				if (gadget != null)
				{
					XmlDocument document = LayoutManager.CreateLayoutDocument();
					XmlElement layoutNode = LayoutManager.CreateLayoutNode(document, ActiveLayout);
					XmlElement gadgetElement = gadget.Save(layoutNode, document);

					//process the xml node
					DialogEditorGadgetRef parentGadget = m_hierarchy.FindParent(HighlightedGadget);
					gadgetElement.SetAttribute("is_clipped", parentGadget != null ? IsClipped(HighlightedGadget.GUIBaseRef, parentGadget.GUIBaseRef).ToString() : "false");

					if (layoutNode.ChildNodes.Count > 0)
					{
						PostProcessXML(layoutNode.ChildNodes, true);

						string text = null;
						SystemClipboard.SetText(layoutNode.OuterXml, ref text);
						m_pasteToParent = true;
					}
				}
			}
		}

		/// <summary>
		/// Copy must run first, because deleting clears the highlight that copying reads.
		/// </summary>
		internal void EditArea_CutGadget()
		{
			EditArea_CopyGadget();
			EditArea_DeleteGadget();
		}

		/// <summary>
		/// Clipboard text is parsed as XML, and text that fails to parse does nothing. The target
		/// is the highlight itself, or its hierarchy parent when m_pasteToParent is set. It is the
		/// root when there is no highlight, when the highlight is a root in sibling mode, or when
		/// it has no parent.
		/// </summary>
		internal void EditArea_PasteGadget()
		{
			string text = null;
			string xml = SystemClipboard.GetText(ref text);

			if (!string.IsNullOrEmpty(xml))
			{
				XmlDocument doc = new XmlDocument();

				try
				{
					// With no resolver, the parser fetches no external DTDs or entities named in
					// the clipboard text.
					doc.XmlResolver = null;
					doc.LoadXml(xml);
				}
				catch (System.Exception)
				{
					doc = null;
				}

				if(doc != null)
				{ 
					GUIBase insertParent = null;

					if (HighlightedGadget != null && HighlightedGadget.GUIBaseRef != null)
					{
						if (m_pasteToParent)
						{
							//if we select a root gadget, don't try and add it to another root gadget
							if (!m_layoutRootGadgets.Contains(HighlightedGadget.GUIBaseRef))
							{
								DialogEditorGadgetRef parentGadget = m_hierarchy.FindParent(HighlightedGadget);
								insertParent = parentGadget != null ? parentGadget.GUIBaseRef : null;
							}
						}
						else
						{
							insertParent = HighlightedGadget.GUIBaseRef;
						}
					}

					GUIBase lastInsert = null;
					if (insertParent == null)
					{
						foreach (XmlElement element in doc.DocumentElement.ChildNodes)
						{
							GUIBase newGadget = m_ide.WindowManager.CreateGadget(element) as GUIBase;
							if (newGadget != null)
							{
								AddRootGadget(newGadget);
								lastInsert = newGadget;
							}
						}
					}
					else
					{
						foreach (XmlElement element in doc.DocumentElement.ChildNodes)
						{
							GUIBase newGadget = m_ide.WindowManager.CreateGadget(element) as GUIBase;
							if (newGadget != null)
							{
								// Windows go in with AddWindow. An is_clipped value of "false"
								// uses AddGadget; anything else, including a missing attribute,
								// uses AddChildGadget, mirroring EditArea_ToggleClipping.
								if (newGadget is Window)
								{
									insertParent.AddWindow(newGadget);
								}
								else if (element.GetAttribute("is_clipped").ToLower() == "false")
								{
									insertParent.AddGadget(newGadget);
								}
								else
								{
									insertParent.AddChildGadget(newGadget);
								}
								
								lastInsert = newGadget;
							}
						}

						InitialiseGadgetsForEdit();
					}

					if (lastInsert != null)
					{
						HighlightedGadget = DialogEditorGadgetRef.GetRef(lastInsert);
						// The pasted gadget's ID name gets a random number from 0 to 99 appended.
						// m_pasteToParent is set after the selection change, because that change
						// clears it, so further pastes land beside this gadget.
						HighlightedGadget.GUIBaseRef.LayoutID = new LayoutID(HighlightedGadget.GUIBaseRef.LayoutID.Name + ((new Random().Next(0, 100))));
						m_pasteToParent = true;
					}

					m_hierarchy.UpdateHierarchy(SaveGadgets, HighlightedGadget, HighlightedSubLayout);
				}
			}
		}

		/// <summary>
		/// A new menu with one localised entry is attached to the highlight and then selected,
		/// which makes UpdateHighlightedPopUp display it for editing.
		/// </summary>
		protected void EditArea_AddContextMenu()
		{
			if (HighlightedGadget != null)
			{
				ContextMenu defaultMenu = new ContextMenu();
				defaultMenu.AddLocalisedEntry("DialogEditor_MenuEntry", null);

				HighlightedGadget.GUIBaseRef.ContextMenu = defaultMenu;
				HighlightedGadget = DialogEditorGadgetRef.GetRef(defaultMenu);

				PostUpdateProperties();
			}
		}

		protected void EditArea_EditContextMenu()
		{
			if (HighlightedGadget != null && HighlightedGadget.GUIBaseRef.ContextMenu != null)
			{
				HighlightedGadget = DialogEditorGadgetRef.GetRef(HighlightedGadget.GUIBaseRef.ContextMenu);
			}
		}

		/// <summary>
		/// When the tick disagrees with the current state, the gadget is taken from its actual
		/// parent and re-added to its hierarchy parent: as a child gadget when clipped, or as a
		/// plain gadget when not. Windows and parentless gadgets are left as they are.
		/// </summary>
		protected void EditArea_ToggleClipping(bool _checked)
		{
			if (HighlightedGadget != null && !(HighlightedGadget.GUIBaseRef is Window))
			{
				DialogEditorGadgetRef parentRef = m_hierarchy.FindParent(HighlightedGadget);
				GUIBase highlight = HighlightedGadget.GUIBaseRef;
				GUIBase parent = parentRef != null ? parentRef.GUIBaseRef : null;

				if (parent != null && _checked != IsClipped(highlight, parent))
				{
					highlight.parent.RemoveGadget(highlight);
					if (_checked)
						parent.AddChildGadget(highlight);
					else
						parent.AddGadget(highlight);
				}

				m_hierarchy.UpdateHierarchy(SaveGadgets, HighlightedGadget, HighlightedSubLayout);
			}
		}

		/// <summary>
		/// Gadgets owned by the sublayout lose that owner, and every SubLayouts list drops it, so
		/// its gadgets become plain parts of the active layout.
		/// </summary>
		protected void EditArea_FlattenSubLayout()
		{
			if (HighlightedSubLayout != null)
			{
				//find all gadgets with this sublayout and remove it
				List<GUIBase> gadgets = new List<GUIBase>();
				foreach (GUIBase gadget in SaveGadgets)
				{
					gadgets.Add(gadget);
					gadget.FindGadgets(typeof(GUIBase), gadgets, true, true);
				}

				//remove all references to the sublayout
				foreach (GUIBase gadget in gadgets)
				{
					if (gadget.OwnerLayout == HighlightedSubLayout)
						gadget.OwnerLayout = null;

					if (gadget.SubLayouts != null && gadget.SubLayouts.Contains(HighlightedSubLayout))
					{
						gadget.SubLayouts.Remove(HighlightedSubLayout);
					}
				}

				HighlightedSubLayout = null;
				m_hierarchy.UpdateHierarchy(SaveGadgets, HighlightedGadget, HighlightedSubLayout);
			}
		}

		/// <summary>
		/// Applies the property panel's attributes to the highlight. A style change first discards
		/// attributes that only repeat the old style's defaults. It then resets every saved CSS
		/// property to the value a fresh instance has under the new style, so the remaining
		/// attributes are the only explicit overrides.
		/// </summary>
		protected void EditArea_PropertiesChanged(Dictionary<string, string> _attributes)
		{
			if (HighlightedGadget != null)
			{
				GUIBase gadget = HighlightedGadget.GUIBaseRef;

				string id;
				_attributes.TryGetValue("layout_id", out id);

				string style;
				_attributes.TryGetValue("stylename", out style);

				if (gadget.StyleName != style)
				{
					//get all the default values from this gadget
					XmlAttributeCollection attributes = HighlightedGadgetDefaultAttributes();

					if (attributes != null)
					{
						//find all the properties that this gadget inherits
						List<string> attributesToRemove = new List<string>();
						foreach (KeyValuePair<string, string> _attribute in _attributes)
						{
							XmlAttribute defaultAttribute = attributes[_attribute.Key];

							if (defaultAttribute != null && defaultAttribute.Value == _attribute.Value)
							{
								attributesToRemove.Add(_attribute.Key);
							}
						}

						//remove those properties, allows for manual inheritence
						foreach (string defaultAttribute in attributesToRemove)
						{
							_attributes.Remove(defaultAttribute);
						}
					}

					gadget.StyleName = style;

					//create a new gadget from this gadget type
					Type type = gadget.GetType();
					GUIBase newGadget = (GUIBase)Activator.CreateInstance(type);
					newGadget.StyleName = gadget.StyleName;

					//apply the new default values from the new stylemanager to the gadget, ensures it will be
					//stylemanager controlled
					PropertyInfo[] properties = type.GetProperties();
					foreach (PropertyInfo property in properties)
					{
						CSS css = property.GetCustomAttribute<CSS>();
						if (css != null && css.mode != eCSSMode.ePropertyNoSave && property.GetMethod != null && property.SetMethod != null)
						{
							object[] args = new object[1] { (property.GetMethod.Invoke(newGadget, null)) };
							property.SetMethod.Invoke(gadget, args);
						}
					}
				}

				if (id != string.Empty)
				{
					gadget.LayoutID = new LayoutID(id);
				}
				else if(gadget.LayoutID == null || string.IsNullOrEmpty(gadget.LayoutID.Name) || !gadget.LayoutID.Name.StartsWith(AutoGeneratedIDPrefix))
				{
					gadget.LayoutID = null;
					AssignID(gadget);
				}
				
				ApplyGadgetProperties(SerialiseStyle(_attributes));

				// Editing ancestors receive the same attributes, so they can apply any extra
				// per-child properties they handle.
				DialogEditorGadgetRef parentRef = m_hierarchy.FindParent(HighlightedGadget);
				while (parentRef != null)
				{
					if (parentRef.IEditingGadgetRef != null)
					{
						parentRef.IEditingGadgetRef.UpdateAdditionalPropertiesForGadget(gadget, _attributes);
					}

					parentRef = m_hierarchy.FindParent(parentRef);
				}

				PostUpdateProperties();
				m_styleeditor.UpdateStyleEditor(gadget, ActiveLayout);
			}
		}

		/// <summary>
		/// Resets one property to the value the gadget's style gives a fresh instance of its type.
		/// </summary>
		protected void EditArea_PropertyReload(string _property)
		{
			if (HighlightedGadget != null)
			{
				XmlAttributeCollection attributes = HighlightedGadgetDefaultAttributes();

				if (attributes != null)
				{
					XmlAttribute attribute = attributes[_property];

					if (attribute != null)
					{
						List<StyleManager.StyleValue> newStyleValues = new List<StyleManager.StyleValue>();
						LayoutManager.ParseAttribute(attribute.Name, attribute.Value, newStyleValues);
						ApplyGadgetProperties(newStyleValues);
						PostUpdateProperties();
					}
				}
			}
		}

		/// <summary>
		/// Rebuilds the layout from XML so the saved styles take effect. The current roots are
		/// saved with their IDs kept, the style manager is updated, and new gadgets are created.
		/// Existing editor references are remapped to the new gadgets before the root list is
		/// replaced. SaveGadgets leaves popups out, so a selection that still resolves forces its
		/// popup to be shown again; one that no longer resolves is cleared.
		/// </summary>
		protected void EditArea_StylesUpdated(Dictionary<string, List<StyleManager.StyleValue>> _newstyles)
		{
			XmlDocument document = LayoutManager.CreateLayoutDocument();
			XmlElement layoutNode = LayoutManager.CreateLayoutNode(document, ActiveLayout);
			SaveActiveLayoutGadgets(layoutNode, document, false);

			m_styleeditor.UpdateStyleManager(_newstyles);

			List<IGadget> list = m_ide.WindowManager.CreateGadgets(layoutNode, ActiveLayout);
			List<GUIBase> newRootGadgets = list.ConvertAll(delegate(IGadget x) { return x as GUIBase; });

			DialogEditorGadgetRef.UpdateAllRefs(m_layoutRootGadgets, newRootGadgets);

			m_layoutRootGadgets.Clear();
			foreach (GUIBase iter in newRootGadgets)
			{
				m_layoutRootGadgets.Add(iter);
				m_editArea.AddChildGadget(iter);
			}

			if(HighlightedGadget != null)
			{
				if (HighlightedGadget.GUIBaseRef == null)
				{
					HighlightedGadget = null;
				}
				else
				{
					UpdateHighlightedPopUp(HighlightedGadget.GUIBaseRef, HighlightedGadget.GUIBaseRef, true);
				}
			}

			PostUpdateProperties();
		}

		/// <summary>
		/// Builds an unparented instance of the highlight's type with its style name and reads its
		/// property values, which serve as the style defaults for that type.
		/// </summary>
		protected XmlAttributeCollection HighlightedGadgetDefaultAttributes()
		{
			GUIBase gadget = HighlightedGadget.GUIBaseRef;
			GUIBase defaultGadget = (GUIBase)System.Activator.CreateInstance(gadget.GetType());
			defaultGadget.StyleName = gadget.StyleName;

			return defaultGadget != null ? m_properties.RetrieveProperties(defaultGadget as IGadget) : null;
		}

		/// <summary>
		/// A caption starting with "{" is kept as raw text instead of being parsed as an attribute.
		/// </summary>
		protected List<StyleManager.StyleValue> SerialiseStyle(Dictionary<string, string> _attributes)
		{
			List<StyleManager.StyleValue> attributeList = new List<StyleManager.StyleValue>();

			foreach (KeyValuePair<string, string> pair in _attributes)
			{
				if (pair.Key == "caption" && pair.Value.StartsWith("{"))
				{
					attributeList.Add(new StyleManager.StyleValue(pair.Key, pair.Value));
				}
				else
				{
					LayoutManager.ParseAttribute(pair.Key, pair.Value, attributeList);
				}
			}

			return attributeList;
		}

		/// <summary>
		/// Sets the values through StyleManager.Set on the highlight and marks its layout dirty so
		/// they show.
		/// </summary>
		protected void ApplyGadgetProperties(List<StyleManager.StyleValue> _attributes)
		{
			GUIBase gadget = HighlightedGadget.GUIBaseRef;
			StyleManager.Set(gadget, _attributes, true);
			gadget.DirtyLayout();
		}

		/// <summary>
		/// Refreshes the panels after an edit. The property panel waits for the next completed
		/// layout so it shows laid-out values, and it skips the refresh if the selection changed in
		/// the meantime. The handler removes itself after one run. Edit mode, menus and hierarchy
		/// update at once.
		/// </summary>
		protected void PostUpdateProperties()
		{
			DialogEditorGadgetRef currentHighlightedGadget = HighlightedGadget;
			WindowManager.OnPostLayout += delegate
			{
				if (currentHighlightedGadget == HighlightedGadget)
				{
					m_properties.UpdateProperties(currentHighlightedGadget, currentHighlightedGadget != null ? m_hierarchy.FindParent(currentHighlightedGadget) : null);
				}

				WindowManager.OnPostLayout.RemoveThis();
			};

			InitialiseGadgetsForEdit();
			UpdateGadgetMenuOptions();
			m_hierarchy.UpdateHierarchy(SaveGadgets, HighlightedGadget, HighlightedSubLayout);
		}

		/// <summary>
		/// Puts every root and descendant into edit mode. Mouse handling is turned off so gadgets
		/// do not react to clicks made while editing. Missing IDs are generated, including inside
		/// context menus. Ownership by the active layout itself is cleared, so only real sublayouts
		/// remain as owners.
		/// </summary>
		protected void InitialiseGadgetsForEdit()
		{
			foreach (GUIBase gadget in m_layoutRootGadgets)
			{
				gadget.HandleMouseEvents = false;

				AssignID(gadget);
				AssignIDToContextMenu(gadget);

				if (gadget.OwnerLayout != null && gadget.OwnerLayout.LayoutID == ActiveLayout)
					gadget.OwnerLayout = null;

				List<GUIBase> children = new List<GUIBase>();
				gadget.FindGadgets(typeof(GUIBase), children, true, true);
				foreach (GUIBase child in children)
				{
					child.HandleMouseEvents = false;

					AssignID(child);
					AssignIDToContextMenu(child);

					if (child.OwnerLayout != null && child.OwnerLayout.LayoutID == ActiveLayout)
						child.OwnerLayout = null;
				}
			}
		}

		/// <summary>
		/// Recursion also follows the context menus of menu items, since any child may carry its
		/// own.
		/// </summary>
		protected void AssignIDToContextMenu(GUIBase _gadget)
		{
			if (_gadget.ContextMenu != null)
			{
				AssignID(_gadget.ContextMenu);
				List<GUIBase> children = new List<GUIBase>();
				_gadget.ContextMenu.FindGadgets(typeof(GUIBase), children, true, true);
				foreach (GUIBase child in children)
				{
					AssignID(child);
					AssignIDToContextMenu(child);
				}
			}
		}


		/// <summary>
		/// Only empty IDs are filled, using the prefix, the type name and a shared counter. For
		/// example, a Label when the counter is 3 becomes __autogen_Label3, and the counter moves
		/// to 4.
		/// </summary>
		protected void AssignID(GUIBase _gadget)
		{
			if (_gadget.LayoutID == null || string.IsNullOrEmpty(_gadget.LayoutID.Name))
			{
				//generate a new layout id for names
				_gadget.LayoutID = new LayoutID(AutoGeneratedIDPrefix + _gadget.GetType().Name + ms_autoGeneratedIDSuffix++);
			}
		}

		/// <summary>
		/// A destroyed gadget picked in the hierarchy rebuilds the hierarchy with no selection
		/// instead of being selected.
		/// </summary>
		protected void EditArea_GadgetSelected(DialogEditorGadgetRef _gadget)
		{
			if (_gadget != null && _gadget.GUIBaseRef != null && _gadget.GUIBaseRef.Destroyed)
			{
				m_hierarchy.UpdateHierarchy(SaveGadgets, null, HighlightedSubLayout);
				HighlightedGadget = null;
			}
			else
			{
				HighlightedGadget = _gadget;
			}
		}

		protected void EditArea_SubLayoutSelected(LayoutInstanceID _layout)
		{
			HighlightedSubLayout = _layout;
		}

		/// <summary>
		/// Places a gadget by its position in the hierarchy. It goes after the preceding sibling if
		/// that succeeds, otherwise before the following one, otherwise into the parent's area
		/// named by _group at index 0. A "Client" drop on a Window goes through the window's own
		/// add calls with true. Without a parent, the gadget becomes a root just after the
		/// preceding root, or first.
		/// </summary>
		protected void InsertGadget(GUIBase _insertGadget, DialogEditorGadgetRef _parentGadget, DialogEditorGadgetRef _preceedingGadget, DialogEditorGadgetRef _succeedingGadget, string _group)
		{
			GUIBase preceedingGadget = _preceedingGadget != null ? _preceedingGadget.GUIBaseRef : null;
			if (_parentGadget != null && _parentGadget.GUIBaseRef != null)
			{
				bool gadgetAdded = preceedingGadget != null && preceedingGadget.AddGadgetToParentAfter(_insertGadget);
				if (!gadgetAdded)
				{
					GUIBase succeedingGadget = _succeedingGadget != null ? _succeedingGadget.GUIBaseRef : null;
					gadgetAdded = succeedingGadget != null && succeedingGadget.AddGadgetToParentBefore(_insertGadget);
				}

				if (!gadgetAdded)
				{
					GUIBase parentGadget = _parentGadget.GUIBaseRef;

					switch (_group)
					{
						case "Client":
							Window window = parentGadget as Window;
							if (window != null)
							{
								if (_insertGadget is Window)
								{
									window.AddWindow(_insertGadget, true);
								}
								else
								{
									window.AddChildGadget(_insertGadget, true);
								}
							}
							else if (_insertGadget is Window)
							{
								parentGadget.AddWindow(_insertGadget);
							}
							else
							{
								parentGadget.AddChildGadget(_insertGadget, 0);
							}

							break;
						case "Gadgets":
							if (_insertGadget is Window)
							{
								parentGadget.AddWindow(_insertGadget);
							}
							else
							{
								parentGadget.AddGadget(_insertGadget, 0);
							}

							break;
						case "ChildGadgets":
						case "ChildWindows":
						default :
							if (_insertGadget is Window)
							{
								parentGadget.AddWindow(_insertGadget);
							}
							else
							{
								parentGadget.AddChildGadget(_insertGadget, 0);
							}

							break;
					}
				}
			}
			else
			{
				if (preceedingGadget == null)
				{
					AddRootGadget(_insertGadget, 0);
				}
				else
				{
					AddRootGadget(_insertGadget, m_layoutRootGadgets.IndexOf(preceedingGadget) + 1);
				}
			}
		}

		/// <summary>
		/// A move onto itself is ignored; otherwise the gadget is detached from the roots and from
		/// its parent, then reinserted. It is selected before the move, so the panels follow it.
		/// </summary>
		protected void EditArea_GadgetMoved(DialogEditorGadgetRef _gadget, DialogEditorGadgetRef _parentGadget, DialogEditorGadgetRef _preceedingGadget, DialogEditorGadgetRef _succeedingGadget, string _group)
		{
			HighlightedGadget = _gadget;
			GUIBase gadget = _gadget != null ? _gadget.GUIBaseRef : null;

			if (gadget != null && _gadget != _parentGadget)
			{
				m_layoutRootGadgets.Remove(gadget);

				if (gadget.parent != null)
					gadget.parent.RemoveGadget(gadget);

				InsertGadget(gadget, _parentGadget, _preceedingGadget, _succeedingGadget, _group);
			}

			m_hierarchy.UpdateHierarchy(SaveGadgets, HighlightedGadget, HighlightedSubLayout);
		}

		/// <summary>
		/// A toolbox entry builds its gadget either from a constructor, followed by LayoutCreated,
		/// or from a layout node, taking the first gadget created. If neither path applies, the
		/// result is null.
		/// </summary>
		protected GUIBase CreateToolboxGadget(GadgetToolbox.GadgetInfo _info)
		{
			GUIBase newGadget = null;

			if (_info.Constructor != null)
			{
				newGadget = (GUIBase)_info.Constructor.Invoke();
                newGadget.LayoutCreated();
			}
			else if (_info.LayoutNode != null)
			{
				List<IGadget> list = m_ide.WindowManager.CreateGadgets(_info.LayoutNode, null);
				if (list.Count > 0)
				{ 
					newGadget = list[0] as GUIBase;
				}
			}

			return newGadget;
		}

		/// <summary>
		/// Adds the new gadget to the gadget under the cursor, or as a root, then selects it and
		/// focuses the canvas. When its first layout arrives, it is centred on the drop point on
		/// each axis where it does not fill its parent, and the handler removes itself.
		/// </summary>
		protected void EditArea_GadgetDropped(List<GUIBase> _dragList, float _mousex, float _mousey)
		{
			GUIBase gadget = _dragList[0];

			if (Active && gadget is TreeViewNode)
			{
				GadgetToolbox.GadgetInfo _info = m_toolbox[gadget as TreeViewNode];

				if (_info != null)
				{
					GUIBase newGadget = CreateToolboxGadget(_info);

					if (newGadget != null)
					{
						if (DraggedOverGadget != null)
						{
							if (newGadget is Window)
							{
								DraggedOverGadget.AddWindow(newGadget);
							}
							else
							{
								DraggedOverGadget.AddChildGadget(newGadget);
							}

							InitialiseGadgetsForEdit();
						}
						else
						{
							AddRootGadget(newGadget);
						}

						HighlightedGadget = DialogEditorGadgetRef.GetRef(newGadget);
						m_ide.WindowManager.SetFocus(m_editArea, true);

						int mouseX = WindowManager.MouseX;
						int mouseY = WindowManager.MouseY;

						m_hierarchy.UpdateHierarchy(SaveGadgets, HighlightedGadget, HighlightedSubLayout);
						newGadget.OnLayoutUpdate += delegate(bool _updated, rect _contentRect, rect _clipRect)
						{
							point parentDim = newGadget.ParentDimensions;

							float left = _contentRect.left;
							float top = _contentRect.top;

							if (_contentRect.w != parentDim.x)
							{
								// For example, a drop at x 300 with the parent at x 100 and width
								// 50 gives left = floor(200 - 25) = 175, and the right anchor is
								// cleared.
								float mousePos = mouseX - newGadget.ParentAbsolutePosition.x;
								left = (float)Math.Floor(mousePos - _contentRect.w * 0.5f);
								newGadget.Left = new GUIAlignmentInput(left, eGUIAlignmentMode.eGUIAlignmentAbsolute);
								newGadget.Right = null;
							}

							if (_contentRect.h != parentDim.y)
							{
								float mousePos = mouseY - newGadget.ParentAbsolutePosition.y;
								top = (float)Math.Floor(mousePos - _contentRect.h * 0.5f);
								newGadget.Top = new GUIAlignmentInput(top, eGUIAlignmentMode.eGUIAlignmentAbsolute);
								newGadget.Bottom = null;
							}

							// The already computed areas are shifted by the same change, so this
							// layout pass matches the new anchors.
							newGadget.Layout.AdjustAreaPositions(left - _contentRect.left, top - _contentRect.top);
							m_properties.UpdateProperties(HighlightedGadget, m_hierarchy.FindParent(HighlightedGadget));

							newGadget.OnLayoutUpdate.RemoveThis();
						};
					}
				}
			}

			DraggedOverGadget = null;
		}

		/// <summary>
		/// A drop on the hierarchy places the gadget by its tree position through InsertGadget,
		/// then prepares and selects it like a canvas drop.
		/// </summary>
		protected void EditArea_GadgetDroppedOnHierarchy(GadgetToolbox.GadgetInfo _info, DialogEditorGadgetRef _parentGadget, DialogEditorGadgetRef _preceedingGadget, DialogEditorGadgetRef _succeedingGadget, string _group)
		{
			if (Active && _info != null)
			{
				GUIBase newGadget = CreateToolboxGadget(_info);

				if (newGadget != null)
				{
					InsertGadget(newGadget, _parentGadget, _preceedingGadget, _succeedingGadget, _group);

					InitialiseGadgetsForEdit();

					HighlightedGadget = DialogEditorGadgetRef.GetRef(newGadget);
					m_ide.WindowManager.SetFocus(m_editArea, true);
					m_hierarchy.UpdateHierarchy(SaveGadgets, HighlightedGadget, HighlightedSubLayout);
				}
			}
		}

		/// <summary>
		/// Marks a drag as in progress on each event. For known toolbox entries, it also tracks the
		/// gadget under the cursor, which RenderHighlight outlines.
		/// </summary>
		protected void EditArea_DragGadgetOver(List<GUIBase> _dragList, float _mousex, float _mousey)
		{
			GUIBase gadget = _dragList[0];

			DraggingGadget = true;
			if (Active && gadget is TreeViewNode)
			{
				GadgetToolbox.GadgetInfo info = m_toolbox[gadget as TreeViewNode];

				if (info != null)
				{
					DraggedOverGadget = FindMouseOverGadget(m_layoutRootGadgets, WindowManager.MouseX, WindowManager.MouseY);
				}
			}
		}

		/// <summary>
		/// Handles a change reported by an editing gadget. A destroyed highlight is dropped,
		/// everything is refreshed, and the edited gadget is selected if the hierarchy lists it.
		/// </summary>
		protected void EditArea_OnGadgetEdited(GUIBase _gadget)
		{
			if (HighlightedGadget != null && HighlightedGadget.GUIBaseRef.Destroyed)
				HighlightedGadget = null;

			PostUpdateProperties();

			if (_gadget != null && m_hierarchy.Contains(_gadget))
			{
				HighlightedGadget = DialogEditorGadgetRef.GetRef(_gadget);
			}
		}
	}
}
