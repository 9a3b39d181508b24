/*
 * Drives the editor's layout-file commands with simulated keys and clicks: creating, opening,
 * saving, save-as and deleting layouts, and the error boxes its dialogs raise. Each test calls
 * Editor.Start for a fresh host and temporary folder and writes any input files with WriteLayouts.
 * It then acts through Editor.Do, NewLayout or OpenFile. Finally it checks the screen text from
 * Editor.Show, or the XML that Layout reads back from disk. Layout names differ between tests
 * because layouts stay registered with the plug-in for the whole run.
 */
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace DialogEditorTests
{
    public class LayoutFileTests
    {
        // Layouts stay registered with the plug-in for the whole run, so each test names its own.
        private static string Alpha(string _name)
        {
            // Window main has an explicit height of 120px and holds Button ok at left 5px under
            // ChildGadgets; the save tests check that these values survive.
            return "<Layout layout_name='" + _name + "'><Window layout_id='main' height='120px'><ChildGadgets><Button layout_id='ok' left='5px' /></ChildGadgets></Window></Layout>";
        }

        private static string Beta(string _name)
        {
            // A one-gadget layout whose caption 'kept' shows whether this layout was rewritten or
            // lost when another layout in the same file is saved.
            return "<Layout layout_name='" + _name + "'><Label layout_id='note' caption='kept' /></Layout>";
        }

        /// <summary>
        /// Wraps the given Layout elements in one Layouts root and writes them to _name inside
        /// _folder. _name carries its own extension. Returns the full path.
        /// </summary>
        private static string WriteLayouts(string _folder, string _name, params string[] _layouts)
        {
            string file = Path.Combine(_folder, _name);
            File.WriteAllText(file, "<Layouts>" + string.Concat(_layouts) + "</Layouts>");
            return file;
        }

        /// <summary>
        /// Fills in and confirms the new-layout dialog that CTRL+N opens; when the editor refuses
        /// the input the dialog stays open, which the error test relies on.
        /// </summary>
        private static void NewLayout(string _name, string _file)
        {
            Editor.Do("key CTRL+N", "type layoutname_box " + _name, "type filename_box " + _file, "click ok_button");
        }

        /// <summary>
        /// Loads the file from disk on every call and returns the top-level Layout of that name, or
        /// null if there is none; SingleOrDefault throws if the name occurs twice.
        /// </summary>
        private static XElement Layout(string _file, string _name)
        {
            return XDocument.Load(_file).Root.Elements("Layout").SingleOrDefault(x => (string)x.Attribute("layout_name") == _name);
        }

        [Fact]
        public void ANewLayoutBecomesActiveAndIsSavedToItsFile()
        {
            string folder = Editor.Start();
            string file = Path.Combine(folder, "new.xml");

            NewLayout("fresh", file);
            string screen = Editor.Show();
            Assert.Contains("Label status_layoutname \"fresh: new.xml\"", screen);
            // The trailing newline proves the Save Layout entry has no (inactive) marker, unlike
            // in a freshly started editor.
            Assert.Contains("MenuEntry menu_save_layout \"Save Layout\"\n", screen);
            Assert.DoesNotContain("new_layout_dialog", screen);

            Editor.Do("click menu_save_layout");
            Assert.NotNull(Layout(file, "fresh"));
        }

        [Fact]
        public void ANewLayoutOpensInASecondEditorWhileOneIsActive()
        {
            string folder = Editor.Start();
            NewLayout("first", Path.Combine(folder, "first.xml"));
            NewLayout("second", Path.Combine(folder, "second.xml"));

            string screen = Editor.Show();
            // Each new layout gets its own editor window, and each window's status line shows its
            // layout name and file.
            Assert.Equal(2, screen.Split('\n').Count(x => x.StartsWith("Window dialog_editor_window")));
            Assert.Contains("status_layoutname \"first: first.xml\"", screen);
            Assert.Contains("status_layoutname \"second: second.xml\"", screen);
        }

        [Fact]
        public void OpeningListsTheLayoutsOfTheLoadedFilesAndShowsTheChosenOne()
        {
            string folder = Editor.Start();
            string file = WriteLayouts(folder, "both.xml", Alpha("open_a"), Beta("open_b"));

            Editor.Do("key CTRL+O", "pick " + file, "click load_layout_file");
            string list = Editor.Show();
            // Both layouts of the loaded file are listed, in file order, before either is opened.
            Assert.Contains("      item \"open_a\"\n      item \"open_b\"\n", list);

            Editor.Do("select open_layout_list open_a", "click ok_button");
            string screen = Editor.Show();
            Assert.Contains("status_layoutname \"open_a: both.xml\"", screen);
            // The edit area draws the chosen layout's gadgets nested by parent, and the hierarchy
            // shows them as id: type nodes.
            Assert.Contains("  GUIBase edit_area\n", screen);
            Assert.Contains("    Window main\n      Button ok\n", screen);
            Assert.Contains("TreeView hierarchy_tree_view\n    node \"main: Window\"\n      node \"ok: Button\"\n", screen);

            // Clearing the list drops the layouts of the loaded files from the open dialog.
            Editor.Do("key CTRL+O", "click clear_layout_list");
            Assert.DoesNotContain("item \"open_a\"", Editor.Show());
        }

        [Fact]
        public void SavingWritesTheActiveLayoutAsEdited()
        {
            string folder = Editor.Start();
            string file = WriteLayouts(folder, "save_a.xml", Alpha("save_a"));
            Editor.OpenFile(file, "save_a");

            // Dragging a Button from the toolbox to 20,20 adds it at the top level of the layout,
            // beside Window main.
            Editor.Do("drag Button 20 20", "key CTRL+S");

            XElement layout = Layout(file, "save_a");
            // The opened layout's own attributes and ids come back unchanged after the save.
            Assert.Equal("120px", (string)layout.Element("Window").Attribute("height"));
            Assert.Equal("ok", (string)layout.Element("Window").Element("ChildGadgets").Element("Button").Attribute("layout_id"));
            XElement added = layout.Elements("Button").Single();
            // A gadget added in the editor has no id of its own, so it is saved without layout_id;
            // its offsets are pinned to what the editor writes for this drop.
            Assert.Null(added.Attribute("layout_id"));
            Assert.Equal(new[] { "-30px", "8px" }, new[] { (string)added.Attribute("left"), (string)added.Attribute("top") });
        }

        [Fact]
        public void SavingAFileKeepsItsOtherLayoutsAndLeavesOtherFilesOut()
        {
            string folder = Editor.Start();
            string file = WriteLayouts(folder, "both.xml", Alpha("keep_a"), Beta("keep_b"));
            string other = WriteLayouts(folder, "other.xml", "<Layout layout_name='keep_c' />");
            // pick takes both files at once, so the list holds layouts from two files while only
            // keep_a is opened.
            Editor.Do("key CTRL+O", "pick " + file + " " + other, "click load_layout_file", "select open_layout_list keep_a", "click ok_button");

            Editor.Do("key CTRL+S");

            // The active file still holds exactly its two layouts and keep_b is unchanged, while
            // other.xml, loaded but not active, keeps its layout.
            Assert.Equal(new[] { "keep_a", "keep_b" }, XDocument.Load(file).Root.Elements("Layout").Select(x => (string)x.Attribute("layout_name")).OrderBy(x => x));
            Assert.Equal("kept", (string)Layout(file, "keep_b").Element("Label").Attribute("caption"));
            Assert.NotNull(Layout(other, "keep_c"));
        }

        [Fact]
        public void SaveAsWritesTheEditedLayoutUnderTheNewNameAndMakesItActive()
        {
            string folder = Editor.Start();
            string file = WriteLayouts(folder, "saveas_a.xml", Alpha("saveas_a"));
            string copy = Path.Combine(folder, "copy.xml");
            Editor.OpenFile(file, "saveas_a");

            Editor.Do("click menu_save_as_layout", "type layoutname_box saveas_b", "type filename_box " + copy, "click ok_button");

            Assert.Contains("status_layoutname \"saveas_b: copy.xml\"", Editor.Show());
            Assert.Equal("ok", (string)Layout(copy, "saveas_b").Descendants("Button").Single().Attribute("layout_id"));
            // The original file gains no copy under the new name.
            Assert.Null(Layout(file, "saveas_b"));
        }

        [Fact]
        public void DeletingTakesTheLayoutOutOfItsFileAndEmptiesTheEditor()
        {
            string folder = Editor.Start();
            string file = WriteLayouts(folder, "both.xml", Alpha("delete_a"), Beta("delete_b"));
            Editor.OpenFile(file, "delete_a");

            // ok_button confirms the delete dialog.
            Editor.Do("click menu_delete_layout", "click ok_button");

            Assert.Null(Layout(file, "delete_a"));
            Assert.NotNull(Layout(file, "delete_b"));
            string screen = Editor.Show();
            Assert.DoesNotContain("Window main", screen);
            // With no active layout the status label has no text, and Save Layout is disabled
            // again.
            Assert.Contains("Label status_layoutname\n", screen);
            Assert.Contains("MenuEntry menu_save_layout \"Save Layout\" (inactive)", screen);
        }

        [Fact]
        public void DeletingTakesTheLayoutTheDialogWasOpenedFor()
        {
            string folder = Editor.Start();
            string file = WriteLayouts(folder, "confirmed.xml", Alpha("confirmed_a"));
            string copy = Path.Combine(folder, "confirmed_copy.xml");
            Editor.OpenFile(file, "confirmed_a");

            // Save as makes another layout active while the delete dialog waits.
            Editor.Do("click menu_delete_layout", "click menu_save_as_layout", "type layoutname_box confirmed_b", "type filename_box " + copy, "click ok_button");
            // This confirms the delete dialog opened before the save-as. The checks below expect
            // it to remove confirmed_a, the layout active when that dialog opened, and not the now
            // active confirmed_b.
            Editor.Do("click ok_button");

            Assert.Null(Layout(file, "confirmed_a"));
            Assert.NotNull(Layout(copy, "confirmed_b"));
            Assert.Contains("status_layoutname \"confirmed_b: confirmed_copy.xml\"", Editor.Show());

            // Of two delete dialogs, the second finds its layout gone.
            Editor.Do("click menu_delete_layout", "click menu_delete_layout", "click ok_button", "click ok_button");
            // Both confirmations go through without Editor.Do failing, and confirmed_b is gone
            // from its file.
            Assert.Null(Layout(copy, "confirmed_b"));
        }

        [Fact]
        public void MistakesInTheLayoutDialogsShowAnErrorBoxAndKeepTheDialog()
        {
            string folder = Editor.Start();
            // A first layout named used makes the name-taken check further down reachable.
            NewLayout("used", Path.Combine(folder, "used.xml"));

            // A file name not ending in .xml is refused with an error box, and the new-layout
            // dialog stays open behind it.
            NewLayout("other", Path.Combine(folder, "other.txt"));
            string screen = Editor.Show();
            Assert.Contains("Window info_box \"Error\"\n      Label message \"Please choose a file name ending in .xml.\"", screen);
            Assert.Contains("Window new_layout_dialog", screen);

            // ok_button first closes the error box; the fixed file name then passes, so the taken
            // layout name is what gets refused.
            Editor.Do("click ok_button", "type filename_box " + Path.Combine(folder, "other.xml"), "type layoutname_box used", "click ok_button");
            Assert.Contains("Label message \"A layout of that name already exists.\"", Editor.Show());

            // Closes the error, cancels the new-layout dialog, and then confirms the open dialog
            // with no layout selected.
            Editor.Do("click ok_button", "click cancel_button", "key CTRL+O", "click ok_button");
            screen = Editor.Show();
            Assert.Contains("Label message \"Please select a layout to open.\"", screen);
            Assert.Contains("Window open_layout_dialog", screen);
        }

        [Fact]
        public void SavingStripsAutomaticIdsStyleDefaultsAndGroupNames()
        {
            string folder = Editor.Start();
            // The Window and Button carry widths, the Button has no id, and the nested Layout
            // reference carries group_name and group_guid.
            string file = WriteLayouts(folder, "strip.xml", "<Layout layout_name='strip'><Window layout_id='main' width='300px' height='120px'><ChildGadgets>"
                + "<Button width='100px' left='5px' /><Layout layout_name='dialog_buttons' group_name='buttons' group_guid='1'><StackPanel layout_id='dialog_buttons_panel' /></Layout>"
                + "</ChildGadgets></Window></Layout>");
            Editor.OpenFile(file, "strip");

            Editor.Do("key CTRL+S");

            XElement window = Layout(file, "strip").Element("Window");
            // Attribute order is checked too. The Window keeps its id and height and gains
            // layout_guid and stylename. Its width is dropped, as is the Button's.
            Assert.Equal(new[] { "layout_id", "layout_guid", "stylename", "height" }, window.Attributes().Select(x => x.Name.LocalName));
            XElement button = window.Element("ChildGadgets").Element("Button");
            Assert.Equal(new[] { "stylename", "left" }, button.Attributes().Select(x => x.Name.LocalName));
            XElement reference = window.Element("ChildGadgets").Element("Layout");
            // The sub-layout reference keeps its name and gains layout_guid but loses both group
            // attributes, while its StackPanel keeps its explicit id.
            Assert.Equal(new[] { "layout_name", "layout_guid" }, reference.Attributes().Select(x => x.Name.LocalName));
            Assert.Equal("dialog_buttons_panel", (string)reference.Element("StackPanel").Attribute("layout_id"));
        }
    }
}
