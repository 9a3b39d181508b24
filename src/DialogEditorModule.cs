/*
 * Lets the IDE edit dialog layouts stored in XML files, and save, delete and test them. Two static
 * tables are shared by every editor instance: one maps each editable layout ID to its XML element
 * and file path, the other lists the layouts offered in the open dialog. Menu entries, keyboard
 * commands and small modal windows feed user actions into these tables and into the edit area,
 * which holds the gadgets being edited. Saving rebuilds a whole file from every registered layout
 * that shares its path, taking the active layout from the edit area's live gadgets. Initialise
 * must run before any command, because most handlers use the editor window, edit area or IDE
 * package it sets up.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using Core.CoreOS.FileAPI;
using Graphics;
using SolbeTec.Core.Utils;
using SolbeTec.FileAPI;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Input;
using SolbeTec.GUI.Layout;
using SolbeTec.GUI.Styles;
using SolbeTec.Plugins;
using SolbeTec.Plugins.Attributes;

namespace SolbeTec.Plugins.DialogEditor
{
    [ModuleName("Dialog Editor", "Allows creation of dialogs for use inside the IDE for pluging developers")]
    class DialogEditorModule : IModule, IDisposable
    {
        // layouts that we're allowed to edit
        static Dictionary<LayoutID, LayoutInfo> ms_editableLayouts = new Dictionary<LayoutID, LayoutInfo>();
        /// <summary>
        /// Layout IDs shown in the open dialog, in any order until PopulateLayoutListBox sorts them
        /// by name and drops any no longer in ms_editableLayouts.
        /// </summary>
        static List<LayoutID> ms_openLayoutList = new List<LayoutID>();
        /// <summary>
        /// The last known XML of one editable layout and the file it is saved to; several layouts
        /// may share one FilePath and are then written back together.
        /// </summary>
        class LayoutInfo
        {
            public XmlElement   Layout;
            public string       FilePath;
        }

        // instance variables
        private ModulePackage                   m_ide               = null;
        /// <summary>
        /// Root window of this editor instance; error boxes, dialogs and test windows are added to
        /// it as children.
        /// </summary>
        private Window                          m_editorWindow      = null;
        private GadgetToolbox                   m_toolBox           = null;
        public LayoutHierarchy                  m_hierarchy         = null;
        public GadgetProperties                 m_properties        = null;
        private EditArea                        m_editArea          = null;
        private StyleEditor                     m_styleeditor       = null;
        private Label                           m_statusLabel       = null;
        /// <summary>
        /// Entries that need an active layout; the ActiveLayout setter turns them all on or off
        /// together.
        /// </summary>
        private List<MenuEntry>                 m_activeLayoutMenuEntries   = new List<MenuEntry>();
        /// <summary>
        /// Entries that remove test windows; UpdateTestLayoutMenuEntries enables them only while at
        /// least one test window is open.
        /// </summary>
        private List<MenuEntry>                 m_activeTestLayoutMenuEntries   = new List<MenuEntry>();
        /// <summary>
        /// Test windows still open, kept so they can be closed together and so the remove-test
        /// entries can be enabled.
        /// </summary>
        private List<Window>                    m_activeTestLayoutWindows       = new List<Window>();

        /// <summary>
        /// The layout shown in the edit area, or null when the editor is empty.
        /// </summary>
        LayoutID ActiveLayout
        {
            get
            {
                return m_editArea.ActiveLayout;
            }

            // Only a value registered in ms_editableLayouts becomes active; null or an
            // unregistered ID clears the active layout, turns off the entries that need one and
            // empties the status label.
            set
            {
                LayoutID layoutid = null;
                string identifier = string.Empty;

                LayoutInfo layoutinfo;
                // For a layout named "Main" saved as "c:/ui/main.xml", the status label becomes
                // "Main: main.xml".
                if (value != null && ms_editableLayouts.TryGetValue(value, out layoutinfo))
                {
                    layoutid = value;
                    identifier = ": " + YoYoPath.GetFileName(layoutinfo.FilePath);
                }

                bool active = layoutid != null;
                foreach (MenuEntry entry in m_activeLayoutMenuEntries)
                {
                    entry.Active = active;
                }

                // The edit area is updated before the status label, which may be missing from the
                // window and is then skipped.
                m_editArea.ActiveLayout = layoutid;

                if (m_statusLabel != null)
                {
                    m_statusLabel.Caption = layoutid != null ? layoutid.Name + identifier : string.Empty;
                }
            }
        }

        /// <summary>
        /// Keyboard commands from here to ReloadImages only forward to the edit area, the style
        /// editor or the menu handlers below; those that touch the edit area do nothing before
        /// Initialise has created it.
        /// </summary>
        [Function("cut_gadget", "", "cut gadget to the clipboard", "command", null)]
        [InputDefault("CTRL+X", eInputLevel.Application, "")]
        public void CutGadget()
        {
            if (m_editArea != null)
            {
                m_editArea.EditArea_CutGadget();
            }
        }

        [Function("copy_gadget", "", "copy gadget to the clipboard", "command", null)]
        [InputDefault("CTRL+C", eInputLevel.Application, "")]
        public void CopyGadget()
        {
            if (m_editArea != null)
            {
                m_editArea.EditArea_CopyGadget();
            }
        }

        [Function("paste_gadget", "", "paste gadget from the clipboard", "command", null)]
        [InputDefault("CTRL+V", eInputLevel.Application, "")]
        public void PasteGadget()
        {
            if (m_editArea != null)
            {
                m_editArea.EditArea_PasteGadget();
            }
        }

        [Function("test_layout", "", "test the active layout", "command", null)]
        [InputDefault("ALT+T", eInputLevel.Application, "")]
        public void TestLayout()
        {
            TestLayout_Selected();
        }

        [Function("remove_test_layout", "", "remove the active test layout windows", "command", null)]
        [InputDefault("ALT+SHIFT+T", eInputLevel.Application, "")]
        public void RemoveTestLayout()
        {
            RemoveTestLayout_Selected();
        }

        [Function("new_layout", "", "open a new layout", "command", null)]
        [InputDefault("CTRL+N", eInputLevel.Application, "")]
        public void NewLayout()
        {
            NewLayout_Selected();
        }

        [Function("open_layout", "", "open a layout", "command", null)]
        [InputDefault("CTRL+O", eInputLevel.Application, "")]
        public void OpenLayout()
        {
            OpenLayout_Selected();
        }

        [Function("save_layout", "", "save the active layout", "command", null)]
        [InputDefault("CTRL+S", eInputLevel.Application, "")]
        public void SaveLayout()
        {
            SaveLayout_Selected();
        }

        [Function("save_style", "", "save the active style", "command", null)]
        [InputDefault("ALT+S", eInputLevel.Application, "")]
        public void SaveStyle()
        {
            m_styleeditor.SaveActiveStyle();
        }

        [Function("save_all_styles", "", "save all selected styles", "command", null)]
        [InputDefault("ALT+SHIFT+S", eInputLevel.Application, "")]
        public void SaveAllStyles()
        {
            m_styleeditor.SaveAllStyles();
        }

        /// <summary>
        /// Reloads every image through the shared image manager; it does not depend on the active
        /// layout.
        /// </summary>
        [Function("reload_images", "", "reload images from disk", "command", null)]
        [InputDefault("CTRL+SHIFT+I", eInputLevel.Application, "")]
        public void ReloadImages()
        {
            SolbeTec.Core.Utils.ImageManager.ReloadAll();
        }

        //------------------------------------------------------
        public void Initialise(ModulePackage _ide)
        {
            // store ide interface
            m_ide = _ide;

            // create and setup editor window
            List<IGadget> layoutwindows = m_ide.WindowManager.CreateLayout("DialogEditor");
            // The "DialogEditor" layout has to resolve to exactly one Window; any other result
            // stops initialisation with an exception.
            if (layoutwindows == null || layoutwindows.Count != 1 || layoutwindows[0] as Window == null)
            {
                throw new Exception();
            }

            m_editorWindow = layoutwindows[0] as Window;

            // retrieve gadgets from the window
            GUIBase caption_editarea = m_editorWindow.FindGadget("edit_area", true);
            // Gadgets are looked up by name in the window; the casts give null when a gadget is
            // missing or of another type.
            m_statusLabel = m_editorWindow.FindGadget("status_layoutname", true) as Label;

            Label label_status_gadgetinfo  = m_editorWindow.FindGadget("status_gadgetinfo", true) as Label;
            MenuBar menubar_dialog_editor = m_editorWindow.FindGadget("dialog_editor_menu", true) as MenuBar;
            ContextMenu contextmenu_dialog_editor = caption_editarea.ContextMenu;

            // Menu callbacks are only attached here; they run later, after the edit area below
            // exists.
            AttachLayoutManagementOptions(menubar_dialog_editor, contextmenu_dialog_editor);
            AttachLanguageOptions(menubar_dialog_editor);

            // setup desktop tab
            TabItem editortab = m_ide.WindowManager.OpenLocalisedDesktopTab("DialogEditor_Title", -1);
            // The desktop tab is excluded from layout serialization.
            editortab.IgnoreLayoutSerialization = true;

            // add floaters
            m_ide.WindowManager.AddWindow(m_editorWindow, true, false, -1);
            m_ide.WindowManager.SetFocus(m_editorWindow, true);

            // create sub-tabs
            m_toolBox = new GadgetToolbox(m_editorWindow);
            m_hierarchy = new LayoutHierarchy(m_editorWindow, m_toolBox);
            m_properties = new GadgetProperties(m_editorWindow, m_toolBox);

            // style editor
            m_styleeditor = new StyleEditor(m_editorWindow, m_hierarchy, menubar_dialog_editor, m_ide);

            // create an editor, which will free-ride off the rails of all the above
            m_editArea = new EditArea(caption_editarea, label_status_gadgetinfo,
                                      menubar_dialog_editor, m_ide, m_hierarchy, m_properties, m_toolBox,
                                      m_styleeditor);

            // if we've been passed a layout, put it straight in the editor
            if (m_ide.Params.Length > 0 && m_ide.Params[0] as LayoutID != null)
            {
                // A LayoutID passed as the first parameter, for example by Command.execute from
                // another editor, is opened at once; a layout that is not registered is ignored by
                // OpenLayoutForEdit.
                OpenLayoutForEdit(m_ide.Params[0] as LayoutID);
            }
        }

        //-------------------------
        //-------------------------
        public void Dispose()
        {
            // Standard dispose pattern: the explicit call runs the shared cleanup once and stops
            // the finalizer from running it again.
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        //-------------------------
        //-------------------------
        bool disposed = false;
        /// <summary>
        /// The disposed flag makes repeated calls to Dispose do nothing after the first.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                }
                
                disposed = true;
            }
        }

        //-------------------------
        //-------------------------
        ~DialogEditorModule()
        {
            Dispose(false);
        }



        //-------------------------
        //-------------------------
        private void AttachLanguageOptions(MenuBar _menubar)
        {
            // Fills the language menu with one entry per available language; a missing menu bar or
            // language entry leaves the menu unchanged.
            if (_menubar != null)
            {
                MenuBarEntry menuentry_language = _menubar.RetrieveBarEntry("menu_language", true);
                if (menuentry_language != null)
                {
                    List<KeyValuePair<string, string>> langs = Language.GetLanguages();
                    foreach (KeyValuePair<string, string> pair in langs)
                    {
                        // Each pair shows its Value as the caption and passes its Key to
                        // Language.Select when clicked.
                        menuentry_language.Menu.AddEntry(pair.Value, () => { Language.Select(pair.Key); });
                    }
                }
            }
        }

        //-------------------------
        private void AttachMenuCallback(MenuEntry _entry, ButtonClick _callback, bool _requiresActiveLayout)
        {
            // A null entry, such as a menu item the layout does not define, is skipped without
            // error.
            if (_entry != null)
            {
                _entry.OnButtonClick += _callback;

                // disable entries requiring an active layout
                if (_requiresActiveLayout)
                {
                    // Entries needing a layout start disabled and are tracked so the ActiveLayout
                    // setter can enable them once a layout is open.
                    _entry.Active = false;
                    m_activeLayoutMenuEntries.Add(_entry);
                }
            }
        }

        //-------------------------
        private void AttachLayoutManagementOptions(MenuBar _menubar, ContextMenu _contextmenu)
        {
            // Menu bar and context menu are wired separately, and either may be null; both end up
            // driving the same handlers.
            if (_menubar != null)
            {
                // management
                MenuEntry menuentry_new = _menubar.RetrieveMenuEntry("menu_new_layout", true);
                MenuEntry menuentry_open = _menubar.RetrieveMenuEntry("menu_open_layout", true);
                MenuEntry menuentry_save = _menubar.RetrieveMenuEntry("menu_save_layout", true);
                MenuEntry menuentry_saveas = _menubar.RetrieveMenuEntry("menu_save_as_layout", true);
                MenuEntry menuentry_delete = _menubar.RetrieveMenuEntry("menu_delete_layout", true);
                MenuEntry menuentry_test = _menubar.RetrieveMenuEntry("menu_test_layout", true);
                MenuEntry menuentry_loadimages = _menubar.RetrieveMenuEntry("reload_images", true);

                // The last argument marks entries that need an active layout: new and open are
                // always available, while save, save as, delete, test and reload images start
                // disabled.
                AttachMenuCallback(menuentry_new, NewLayout_Selected, false);
                AttachMenuCallback(menuentry_open, OpenLayout_Selected, false);
                AttachMenuCallback(menuentry_save, SaveLayout_Selected, true);
                AttachMenuCallback(menuentry_saveas, SaveAsLayout_Selected, true);
                AttachMenuCallback(menuentry_delete, DeleteLayout_Selected, true);
                AttachMenuCallback(menuentry_test, TestLayout_Selected, true);
                AttachMenuCallback(menuentry_loadimages, ReloadImages, true);

                // Remove-test entries need no active layout; they are tracked in their own list
                // and enabled only while test windows exist.
                MenuEntry menuentry_removetest = _menubar.RetrieveMenuEntry("menu_remove_test_layout", true);
                if (menuentry_removetest != null)
                {
                    AttachMenuCallback(menuentry_removetest, RemoveTestLayout_Selected, false);
                    m_activeTestLayoutMenuEntries.Add(menuentry_removetest);
                }
            }

            // The context menu offers only the commands that act on the active layout, so new,
            // open and reload images are absent here.
            if (_contextmenu != null)
            {
                // management
                MenuEntry menuentry_save = _contextmenu.RetrieveEntry("menu_save_layout", true);
                MenuEntry menuentry_saveas = _contextmenu.RetrieveEntry("menu_save_as_layout", true);
                MenuEntry menuentry_delete = _contextmenu.RetrieveEntry("menu_delete_layout", true);
                MenuEntry menuentry_test = _contextmenu.RetrieveEntry("menu_test_layout", true);

                AttachMenuCallback(menuentry_save, SaveLayout_Selected, true);
                AttachMenuCallback(menuentry_saveas, SaveAsLayout_Selected, true);
                AttachMenuCallback(menuentry_delete, DeleteLayout_Selected, true);
                AttachMenuCallback(menuentry_test, TestLayout_Selected, true);

                MenuEntry menuentry_removetest = _contextmenu.RetrieveEntry("menu_remove_test_layout", true);
                if (menuentry_removetest != null)
                {
                    AttachMenuCallback(menuentry_removetest, RemoveTestLayout_Selected, false);
                    m_activeTestLayoutMenuEntries.Add(menuentry_removetest);
                }
            }

            // Sets the remove-test entries to match the current count of test windows, which
            // starts at zero.
            UpdateTestLayoutMenuEntries();
        }

        //-------------------------
        private void NewLayout_Selected()
        {
            // Shows the new-layout dialog; the layout is created only when OK succeeds, and the
            // dialog stays open when validation fails.
            List<IGadget> windows = m_ide.WindowManager.CreateLayout("DialogEditor_NewLayout");
            Window window = windows[0] as Window;

            Button okbutton = window.FindGadget("ok_button", true) as Button;
            TextBox filenamebox = window.FindGadget("filename_box", true) as TextBox;
            TextBox layoutnamebox = window.FindGadget("layoutname_box", true) as TextBox;

            AttachCancelButton(window);
            AttachSaveFileBrowseButton(m_ide, window, filenamebox, "xml files (*.xml)|*.xml", "DialogEditor_NoXMLSelected");

            if (okbutton != null)
            {
                okbutton.OnButtonClick += () =>
                {
                    if (layoutnamebox != null && filenamebox != null)
                    {
                        string layoutname = layoutnamebox.Text;
                        string filename = filenamebox.Text;

                        // CreateEditableLayout shows its own error box and returns null for a
                        // non-XML file name or a duplicate layout name.
                        LayoutID newlayout = CreateEditableLayout(window, layoutname, filename);
                        if (newlayout != null)
                        {
                            // An empty editor takes the new layout itself; otherwise another
                            // editor instance is opened on it, so the current layout stays in
                            // place.
                            if (ActiveLayout == null)
                            {
                                OpenLayoutForEdit(newlayout);
                            }
                            else
                            {
                                // open up another editor, with this new layout active
                                Command.execute(DialogEditorPlugin.OpenDialogEditor, newlayout);
                            }

                            // The dialog is closed only after a layout has been created, letting
                            // the user correct bad input.
                            window.Close(eWindowCloseReason.Force);
                        }
                    }
                };
            }

            // add the new window now
            m_editorWindow.AddWindow(window, true);
        }

        //-------------------------
        private void OpenLayout_Selected()
        {
            // Shows the open-layout dialog: its list is filled from ms_openLayoutList, which can
            // be extended from files or cleared, and OK opens the chosen layout.
            List<IGadget> windows = m_ide.WindowManager.CreateLayout("DialogEditor_OpenLayout");
            Window window = windows[0] as Window;

            ListBox openlist = window.FindGadget("open_layout_list", true) as ListBox;
            // Fills the list before any handler is attached, so the dialog opens showing every
            // layout loaded so far.
            PopulateLayoutListBox(openlist);

            Button openfile = window.FindGadget("load_layout_file", true) as Button;
            Button okbutton = window.FindGadget("ok_button", true) as Button;
            Button clearbutton = window.FindGadget("clear_layout_list", true) as Button;

            if (openfile != null)
            {
                openfile.OnButtonClick += () =>
                {
                    if (openlist != null)
                    {
                        // Several XML files may be chosen at once; each is loaded and its layouts
                        // are added to the shared tables before the list is refreshed.
                        IOpenFileDialog fd = FileSystem.OpenFileDialog();
                        fd.Filters.Add(new Tuple<string, string>(Language.GetString("FileFilters_Info", "XML"), "*.xml"));
                        fd.MultiSelect = true;
                        fd.InitialDirectory = null;
                        // On success the result is read as a list of file paths; on failure an
                        // error box is shown over the open dialog.
                        fd.ShowDialog((result, userdata) =>
                        {
                            List<string> files = (List<string>)result;
                            foreach (string file in files)
                            {
                                LoadFile(file);
                            }

                            PopulateLayoutListBox(openlist);
                        }, (error, message, userdata) =>
                        {
                            ShowErrorBox(m_ide, window, "DialogEditor_NoXMLSelected");
                        });
                    }
                };
            }

            if (okbutton != null)
            {
                // OK needs a selected label whose Tag is a registered LayoutID; otherwise an error
                // box is shown and the dialog stays open.
                okbutton.OnButtonClick += () =>
                {
                    if (openlist != null)
                    {
                        // collect the first selected label widget
                        LayoutID layoutname = null;
                        // The loop overwrites layoutname on every selected label, so with several
                        // labels selected the last one in GadgetSelections is used.
                        foreach (GUIBase gadget in openlist.GadgetSelections)
                        {
                            if (gadget is Label)
                            {
                                layoutname = gadget.Tag as LayoutID;
                            }
                        }

                        // exit if we have one, and it's editable
                        if (layoutname != null && ms_editableLayouts.ContainsKey(layoutname))
                        {
                            // open editor with the new layout
                            if (ActiveLayout == null)
                            {
                                OpenLayoutForEdit(layoutname);
                            }
                            else
                            {
                                // open up another editor, with this layout active
                                Command.execute(DialogEditorPlugin.OpenDialogEditor, layoutname);
                            }
                            // As with a new layout, an empty editor takes the layout itself and a
                            // busy one starts another editor instance.
                            window.Close(eWindowCloseReason.Force);
                        }
                        else
                        {
                            ShowErrorBox(m_ide, window, "DialogEditor_NoLayoutSelected");
                        }
                    }
                };
            }

            if (clearbutton != null)
            {
                // Clearing empties only the list of layouts offered; registered layouts stay
                // editable and a file load adds them back.
                clearbutton.OnButtonClick += () =>
                {
                    ms_openLayoutList.Clear();
                    PopulateLayoutListBox(openlist);
                };
            }

            AttachCancelButton(window);


            // add the new window now
            m_editorWindow.AddWindow(window, true);
        }

        //-------------------------
        public void PopulateLayoutListBox(ListBox _list)
        {
            // Rebuilds the list from ms_openLayoutList while keeping the current selection, and
            // prunes IDs that are no longer editable.
            if (_list != null)
            {
                // Selected IDs are saved before the list is emptied, so the matching rows can be
                // selected again once they are recreated.
                List<LayoutID> preserve = _list.GadgetSelections.ConvertAll<LayoutID>((x) => { return x.Tag as LayoutID; });

                _list.RemoveAllListItems(false);

                // The shared list is sorted in place by name, so every editor instance sees the
                // same order afterwards.
                ms_openLayoutList.Sort((a, b) => { return String.Compare(a.Name, b.Name); });
                for (int i = 0; i < ms_openLayoutList.Count; ++i)
                {
                    LayoutID layout = ms_openLayoutList[i];
                    // Layouts removed from ms_editableLayouts, for example by deletion, are
                    // dropped from the list here instead of being shown.
                    if (ms_editableLayouts.ContainsKey(layout))
                    {
                        Label gadget = new Label(layout.Name);
                        gadget.Tag = layout;
                        gadget.StyleName = "dialog_editor_list_label";

                        _list.AddListItem(gadget, -1);

                        // A row is reselected when its ID was selected before; the false argument
                        // is passed on to SelectListItem unchanged.
                        if (preserve.Contains(layout))
                        {
                            _list.SelectListItem(_list.GetListItemIndex(gadget), false);
                        }
                    }
                    else
                    {
                        // The index is moved back one step after the removal so the item that
                        // slides into slot i is not skipped; removing the only item at i = 0
                        // leaves i at 0 and ends the loop.
                        ms_openLayoutList.RemoveAt(i);
                        --i;
                    }
                }
            }
        }

        //-------------------------
        private void SaveLayout_Selected()
        {
            SaveActiveLayout();
        }

        //-------------------------
        private void SaveAsLayout_Selected()
        {
            // Save As registers a new layout under the given name and file, makes it active, and
            // writes the edit area's current gadgets to it.
            List<IGadget> windows = m_ide.WindowManager.CreateLayout("DialogEditor_SaveAsLayout");

            Window window = windows[0] as Window;

            Button okbutton = window.FindGadget("ok_button", true) as Button;
            TextBox filenamebox = window.FindGadget("filename_box", true) as TextBox;
            TextBox layoutnamebox = window.FindGadget("layoutname_box", true) as TextBox;

            LayoutInfo layoutinfo;
            // The dialog is prefilled with the active layout's file path and name so the user only
            // edits what changes.
            if (ActiveLayout != null && ms_editableLayouts.TryGetValue(ActiveLayout, out layoutinfo))
            {
                filenamebox.Text = layoutinfo.FilePath;
                layoutnamebox.Text = ActiveLayout.Name;
            }

            AttachCancelButton(window);
            AttachSaveFileBrowseButton(m_ide, window, filenamebox, "xml files (*.xml)|*.xml", "DialogEditor_NoXMLSelected");

            if (okbutton != null)
            {
                okbutton.OnButtonClick += () =>
                {
                    if (layoutnamebox != null && filenamebox != null)
                    {
                        string layoutname = layoutnamebox.Text;
                        string filename = filenamebox.Text;

                        // check for duplicate layout names...
                        // checking names only because we do NOT want the same name, even if in different files
                        LayoutID newlayout = CreateEditableLayout(window, layoutname, filename);
                        // The new ID is made active before saving, so SaveFile serializes the edit
                        // area's gadgets under the new layout.
                        if (newlayout != null)
                        {
                            ActiveLayout = newlayout;
                            SaveActiveLayout();

                            window.Close(eWindowCloseReason.Force);
                        }
                    }
                };
            }

            // add the new window now
            m_editorWindow.AddWindow(window, true);
        }

        //-------------------------
        private void DeleteLayout_Selected()
        {
            // Delete works only with an active layout, and asks for confirmation through a dialog
            // before anything changes.
            if (ActiveLayout != null)
            {
                List<IGadget> windows = m_ide.WindowManager.CreateLayout("DialogEditor_DeleteLayout");
                Window window = windows[0] as Window;
                // The layout active when the dialog opened is the one deleted on OK.
                LayoutID layoutid = ActiveLayout;

                Button okbutton = window.FindGadget("ok_button", true) as Button;
                if (okbutton != null)
                {
                    okbutton.OnButtonClick += () =>
                    {
                        LayoutInfo layoutinfo;
                        // The lookup runs again when OK is clicked, so a layout already removed by
                        // then is ignored and the dialog stays open.
                        if (ms_editableLayouts.TryGetValue(layoutid, out layoutinfo))
                        {
                            // grab layout path because LayoutID probably wont exist after this
                            string filename = layoutinfo.FilePath;

                            // clear the editor if it still shows the layout, remove and save
                            if (layoutid == ActiveLayout)
                            {
                                // The edit area is cleared only if the deleted layout is still the
                                // one shown, since the active layout may have changed while the
                                // dialog was open.
                                m_editArea.ClearActiveLayoutGadgets();
                                ActiveLayout = null;
                            }
                            // After removal the layout is no longer registered, so the following
                            // SaveFile rewrites its file with every other layout from that path
                            // and without this one.
                            ms_editableLayouts.Remove(layoutid);

                            // save the file
                            SaveFile(window, filename);

                            // exit window
                            window.Close(eWindowCloseReason.Force);
                        }
                    };
                }

                AttachCancelButton(window);
                m_editorWindow.AddWindow(window, true);
            }
        }

        //-------------------------
        private void TestLayout_Selected()
        {
            // Builds a live copy of the active layout from the edit area's current state, so
            // unsaved changes can be tried without saving.
            if (ActiveLayout != null)
            {
                // get the current state of the active layout and recreate it
                XmlDocument document = LayoutManager.CreateLayoutDocument();
                // The layout node is built in a fresh document, filled from the edit area, and
                // then turned into gadgets.
                XmlElement xml = LayoutManager.CreateLayoutNode(document, ActiveLayout);
                // The same call is used by SaveFile with true as the last argument; here false is
                // passed.
                m_editArea.SaveActiveLayoutGadgets(xml, document, false);
                // The created gadgets belong to the test copy, not to the edit area, so testing
                // does not change the gadgets being edited.
                List<IGadget> windows = m_ide.WindowManager.CreateGadgets(xml, ActiveLayout);

                Window rootWindow = null;

                // the layout resolves to one window, so add that
                if(windows.Count == 1 && windows[0] as Window != null)
                {
                    // A layout that yields a single window is shown as is.
                    rootWindow = windows[0] as Window;
                    m_editorWindow.AddWindow(rootWindow, true);
                }

                // nah, then we'll make a dummy window and put everything inside it
                else
                {
                    // Otherwise the gadgets are placed in a new movable, closeable and resizable
                    // window with a localised title.
                    rootWindow = new Window(eWindowFlags.Show | eWindowFlags.Movable | eWindowFlags.Closeable | eWindowFlags.Resizeable);
                    rootWindow.LocaliseTitle = "DialogEditor_TestLayout";
                    m_editorWindow.AddWindow(rootWindow, true);

                    foreach (GUIBase gadget in windows)
                    {
                        rootWindow.AddChildGadget(gadget, true);
                    }
                }

                // Each test window is tracked until it starts closing, keeping the remove-test
                // menu entries in step with the open windows.
                if (rootWindow != null)
                {
                    // Tracking starts before the close handler is attached, so the handler's
                    // Remove always finds the window.
                    m_activeTestLayoutWindows.Add(rootWindow);
                    UpdateTestLayoutMenuEntries();

                    // Closing a test window in any way removes it from the tracking list and
                    // updates the menu entries.
                    rootWindow.OnCloseBegin += () =>
                    {
                        m_activeTestLayoutWindows.Remove(rootWindow);
                        UpdateTestLayoutMenuEntries();
                    };
                }
            }
        }

        //-------------------------
        private void RemoveTestLayout_Selected()
        {
            // we can't process this list directly as the OnCloseBegin function will modify it
            // so lets make a copy
            List<Window> testwindows = new List<Window>(m_activeTestLayoutWindows);

            // close the windows!
            foreach (Window window in testwindows)
            {
                // Each forced close raises OnCloseBegin, which removes the window from
                // m_activeTestLayoutWindows; that is why the loop runs over a copy.
                window.Close(eWindowCloseReason.Force);
            }

            // Clearing afterwards also drops any window whose close did not remove it through the
            // handler.
            m_activeTestLayoutWindows.Clear();
            UpdateTestLayoutMenuEntries();
        }

        //-------------------------
        protected void UpdateTestLayoutMenuEntries()
        {
            // The entries are enabled with one or more test windows open and disabled with none.
            bool active = m_activeTestLayoutWindows.Count > 0;
            foreach (MenuEntry entry in m_activeTestLayoutMenuEntries)
            {
                entry.Active = active;
            }
        }

        //-------------------------
        //-------------------------
        private void RegisterEditableLayout(LayoutID _layoutid, string _filepath, XmlElement _layout)
        {
            // if this is the first time saving, add a guid!
            if (String.IsNullOrEmpty(_layout.GetAttribute("layout_guid")))
            {
                // A layout without a layout_guid attribute, or with an empty one, gets its ID's
                // value, so the saved file carries it from then on.
                _layout.SetAttribute("layout_guid", _layoutid.ID.ToString());
            }

            // add to the collection
            LayoutInfo layoutinfo = new LayoutInfo { Layout = _layout, FilePath = _filepath };
            // Dictionary.Add throws on an existing key, so both callers check for duplicates
            // before calling this.
            ms_editableLayouts.Add(_layoutid, layoutinfo);
        }

        //-------------------------
        private LayoutID CreateEditableLayout(Window _window, string _layoutname, string _filename)
        {
            // ensure we've got a valid filename we can use
            if (_filename == null || YoYoPath.GetExtension(_filename).ToLower() != ".xml")
            {
                // A null file name or an extension other than ".xml" in any case is rejected;
                // "Dialog.XML" passes because the extension is compared in lower case.
                ShowErrorBox(m_ide, _window, "DialogEditor_NoXMLSelected");
                return null;
            }

            // load in the file
            LoadFile(_filename);

            // The file is loaded before the duplicate check so layouts already stored in it are
            // registered; they then take part in the check and are kept when the file is saved
            // again.
            LayoutID layoutid = new LayoutID(_layoutname);

            // check for duplicate layout names...
            // checking names only because we do NOT want the same name, even if in different files
            if (ms_editableLayouts.Any(x => x.Key.Name == _layoutname) || ms_editableLayouts.ContainsKey(layoutid))
            {
                // A name already used by any registered layout is refused, even if that layout is
                // in another file.
                ShowErrorBox(m_ide, _window, "DialogEditor_DuplicateLayoutName");
                return null;
            }

            // otherwise, create a document and a layout to put it in
            XmlDocument document = new XmlDocument();
            // The new layout starts as an empty Layout element holding only its name; its gadgets
            // come from the edit area on the next save.
            XmlElement layout = document.CreateElement("Layout");
            layout.SetAttribute("layout_name", _layoutname);

            // RegisterEditableLayout adds the guid attribute from the new ID before the layout is
            // stored.
            RegisterEditableLayout(layoutid, _filename, layout);

            return layoutid;
        }

        //-------------------------
        //-------------------------
        private bool OpenLayoutForEdit(LayoutID _layoutname)
        {
            // Returns false, and leaves the editor unchanged, for null or for a layout not
            // registered in ms_editableLayouts.
            LayoutInfo layoutinfo;
            if (_layoutname != null && ms_editableLayouts.TryGetValue(_layoutname, out layoutinfo))
            {
                // Existing gadgets are cleared before the new layout is made active so the edit
                // area never mixes gadgets from two layouts.
                m_editArea.ClearActiveLayoutGadgets();
                // Setting ActiveLayout also enables the menu entries that need a layout and
                // updates the status label.
                ActiveLayout = _layoutname;

                // create the list of gadgets
                List<IGadget> windows = m_ide.WindowManager.CreateGadgets(layoutinfo.Layout, _layoutname);

                // add them to the edit area!
                foreach (GUIBase gadget in windows)
                {
                    // Every created gadget becomes a root gadget of the edit area; -1 is passed
                    // through as the position argument.
                    m_editArea.AddRootGadget(gadget, -1);
                }

                return true;
            }

            return false;
        }

        //-------------------------
        private void LoadFile(string _filepath)
        {
            // load in the file
            ConcurrentDictionary<LayoutID, XmlElement> layouts = new ConcurrentDictionary<LayoutID, XmlElement>();
            // LoadLayout fills both maps: layouts maps each ID to its XML, files maps the same ID
            // to the file it was read from.
            Dictionary<LayoutID, string> files = new Dictionary<LayoutID, string>();
            // The false argument is passed through to LoadLayout unchanged.
            LayoutManager.LoadLayout(_filepath, layouts, files, false);

            // register all the editable layouts
            foreach (KeyValuePair<LayoutID, XmlElement> pair in layouts)
            {
                // make sure we dont put duplicates in
                if (!ms_editableLayouts.ContainsKey(pair.Key))
                {
                    // An ID already registered is not replaced, so layouts already in memory,
                    // including those changed in the editor, keep their state when a file is
                    // loaded again.
                    RegisterEditableLayout(pair.Key, files[pair.Key], pair.Value);
                }

                // and it as an open layout as well..
                if (!ms_openLayoutList.Contains(pair.Key))
                {
                    // The layout is offered in the open dialog even when it was registered before,
                    // unless it is already listed.
                    ms_openLayoutList.Add(pair.Key);
                }
            }
        }

        //-------------------------
        private void SaveFile(Window _window, string _filepath)
        {
            // Builds a fresh document with every registered layout whose FilePath equals the given
            // path, so saving one layout rewrites all the others sharing that file.
            XmlDocument document = LayoutManager.CreateLayoutDocument();
            foreach (KeyValuePair<LayoutID, LayoutInfo> pair in ms_editableLayouts)
            {
                // Paths are compared as exact strings, so two spellings of the same file count as
                // different files.
                if (pair.Value.FilePath == _filepath)
                {
                    XmlNode layoutnode = null;

                    // override with the current state of the active layout
                    if (pair.Key == ActiveLayout)
                    {
                        // get the current state of the active layout
                        XmlElement xml = LayoutManager.CreateLayoutNode(document, ActiveLayout);
                        // The active layout is taken from the edit area's gadgets rather than from
                        // the stored XML, which may be out of date.
                        m_editArea.SaveActiveLayoutGadgets(xml, document, true);

                        // note that we're saving the edited layout data
                        pair.Value.Layout = xml;
                        // The stored XML is replaced by the freshly saved node, so later saves of
                        // other layouts in this file use the new content.
                        layoutnode = xml;
                    }
                    else
                    {
                        // Layouts that are not active keep their stored XML, imported because that
                        // element belongs to another document.
                        layoutnode = document.ImportNode(pair.Value.Layout, true);
                    }

                    // Layout nodes are appended under the document's first child, so
                    // CreateLayoutDocument is expected to return a document whose first child is
                    // the container element.
                    document.FirstChild.AppendChild(layoutnode);
                }
            }

            // save the document
            string xmlstring = document.OuterXml;

            // The document is written to a string and parsed again so it can be saved with the
            // writer settings below.
            XmlDocument doc = new XmlDocument();
            XmlWriterSettings settings = new XmlWriterSettings();
            // Layouts are appended in the dictionary's enumeration order.
            doc.LoadXml(xmlstring);

            // Output is indented with two spaces per level and uses CRLF line breaks, with any
            // newlines inside the content replaced by CRLF too.
            settings.Indent = true;
            settings.IndentChars = "  ";
            settings.NewLineChars = "\r\n";
            settings.NewLineHandling = NewLineHandling.Replace;

            // The XML is written into memory first and the file is then replaced in one call;
            // eFileMode.Truncate is passed so the file gets only the new bytes.
            using (MemoryStream ms = new MemoryStream())
            using (StreamWriter sw = new StreamWriter(ms, Encoding.UTF8))
            using (XmlWriter writer = XmlWriter.Create(sw, settings))
            {
                doc.Save(writer);
                // A write error shows a localised error box over the given window, with the error
                // code and message as caption arguments.
                FileSystem.WriteBinary(_filepath, ms.ToArray(), null, (error, message, userdata) =>
                {
                    ShowErrorBox(m_ide, _window, "DialogEditor_SaveFailed", error.ToString(), message);
                }, eFileMode.Truncate);
            }
        }

        //-------------------------
        private void SaveActiveLayout()
        {
            // Saves the whole file that holds the active layout; nothing happens when no
            // registered layout is active.
            LayoutInfo layout;
            // The file comes from the layout's registration, so Save never asks for a path; Save
            // As is used to change it.
            if (ActiveLayout != null && ms_editableLayouts.TryGetValue(ActiveLayout, out layout))
            {
                SaveFile(m_editorWindow, layout.FilePath);
            }
        }

        //-------------------------
        //-------------------------
        static public void AttachCancelButton(Window _window)
        {
            // Connects the window's cancel_button to the window's own close handling.
            if (_window != null)
            {
                Button cancelbutton = _window.FindGadget("cancel_button", true) as Button;
                // The cancel_button is used without a null check, so every window passed here
                // needs a button with that name.
                cancelbutton.OnButtonClick += _window.OnCloseButtonClick;
            }
        }

        //-------------------------
        static public void AttachSaveFileBrowseButton(ModulePackage _ide, Window _window, TextBox _filenamebox, string _filter, string _errormessage, BrowseSelectedCallback _callback = null)
        {
            // Adds a save-file browser to a dialog's file_browse_button; a window without that
            // button is left unchanged.
            Button filebrowse = _window.FindGadget("file_browse_button", true) as Button;
            if (filebrowse != null)
            {
                filebrowse.OnButtonClick += () =>
                {
                    if (_filenamebox != null)
                    {
                        string directory;
                        string filename;
                        // The dialog starts in the folder and file named in the text box; path
                        // methods can throw ArgumentException for malformed text.
                        try
                        {
                            directory = YoYoPath.GetDirectoryName(_filenamebox.Text);
                            filename = YoYoPath.GetFileName(_filenamebox.Text);
                        }
                        catch (ArgumentException)
                        {
                            // Any text the path methods reject opens the dialog with no initial
                            // folder or file name.
                            directory = string.Empty;
                            filename = string.Empty;
                        }

                        // A new dialog is created on each click, so edits made to the text box
                        // between clicks are picked up.
                        ISaveFileDialog fd = FileSystem.SaveFileDialog();
                        fd.InitialDirectory = directory;
                        fd.FileName = filename;

                        // The filter alternates description and pattern: "xml files (*.xml)|*.xml"
                        // splits into two parts and adds one filter.
                        string[] filterstrings = _filter.Split('|');
                        for (int i = 0; i < filterstrings.Length; i += 2)
                        {
                            // Each step of the loop reads a description at i and its pattern at i
                            // + 1, so the split yields an even count of parts.
                            fd.Filters.Add(new Tuple<string, string>(filterstrings[i], filterstrings[i + 1]));
                        }

                        // The chosen path goes into the text box and then to the optional callback
                        // along with that box; on failure the given error message is shown.
                        fd.ShowDialog((result, userdata) =>
                        {
                            string filepath = (string)result;
                            _filenamebox.Text = filepath;
                            if (_callback != null)
                            {
                                _callback(filepath, _filenamebox);
                            }
                        }, (error, message, userdata) =>
                        {
                            // The error box is shown over the dialog that owns the browse button.
                            ShowErrorBox(_ide, _window, _errormessage);
                        });
                    }
                };
            }
        }

        //-------------------------
        static public void ShowErrorBox(ModulePackage _ide, Window _parentWindow, string _localisecaption, params string[] _arguments)
        {
            // An error box is an info box with the error style added; the caption key and
            // arguments are localised by the message label.
            Window errorbox = ShowInfoBox(_ide, _parentWindow, _localisecaption, _arguments);
            // The style is set after the box has been added to the parent window.
            errorbox.StyleName = "dialog_editor_error";
        }

        //-------------------------
        static public void ShowWarningBox(ModulePackage _ide, Window _parentWindow, string _localisecaption, params string[] _arguments)
        {
            // Same as ShowErrorBox except for the warning style.
            Window errorbox = ShowInfoBox(_ide, _parentWindow, _localisecaption, _arguments);
            errorbox.StyleName = "dialog_editor_warning";
        }

        //-------------------------
        static public Window ShowInfoBox(ModulePackage _ide, Window _parentWindow, string _localisecaption, params string[] _arguments)
        {
            // The "DialogEditor_InfoBox" layout is expected to yield a window as its first item; a
            // message label or OK button it lacks is skipped.
            List<IGadget> windows = _ide.WindowManager.CreateLayout("DialogEditor_InfoBox");

            Window window = windows[0] as Window;

            Label messagelabel = window.FindGadget("message", true) as Label;
            Button okbutton = window.FindGadget("ok_button", true) as Button;

            if (messagelabel != null)
            {
                // The caption is a localisation key; the arguments fill that string's
                // placeholders, as with the error code and message from SaveFile.
                messagelabel.LocalisationCaption = _localisecaption;
                messagelabel.LocalisationArguments = _arguments;
            }

            if (okbutton != null)
            {
                // OK only closes the box; the caller gets no result back.
                okbutton.OnButtonClick += window.OnCloseButtonClick;
            }

            // add the new window now
            _parentWindow.AddWindow(window, true);

            // The window is returned so callers can restyle it, as ShowErrorBox and ShowWarningBox
            // do.
            return window;
        }
    }
}
