/*
 * Edits the structure of a layout through the hierarchy tree and the menus: context menus,
 * clipping, moving gadgets and sub-layouts. The shared Gadgets layout gives Window main one gadget
 * under Gadgets and three under ChildGadgets. Ticking Clip to Parent moves a gadget between those
 * two groups, and the entry shows ticked while it sits under ChildGadgets. Each test acts through
 * Editor.Do and checks the tree text from Editor.Hierarchy or the XML from Editor.Saved.
 */
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace DialogEditorTests
{
    public class StructureTests
    {
        /// <summary>
        /// Order matters to the drop tests: free is alone under Gadgets, and ok, note and panel
        /// follow one another under ChildGadgets.
        /// </summary>
        private const string Gadgets = "<Window layout_id='main' left='100px' top='100px'><Gadgets><Label layout_id='free' /></Gadgets>"
            + "<ChildGadgets><Button layout_id='ok' left='10px' top='10px' /><Label layout_id='note' left='10px' top='50px' /><StackPanel layout_id='panel' /></ChildGadgets></Window>";

        [Fact]
        public void AnAddedContextMenuHasOneEntryIsSelectedAndIsSaved()
        {
            string file = Editor.Open(Editor.Start(), "addmenu", Gadgets);

            // Adding a context menu to ok puts a ContextMenu node with one Menu Entry under it and
            // selects the menu.
            Editor.Do("select hierarchy_tree_view ok", "click menu_add_context_menu");
            Assert.Contains("node \"ok: Button\"\n          node \"ContextMenu\" (selected)\n            node \"Menu Entry\"\n", Editor.Hierarchy());

            // With ok selected again, Select Context Menu jumps back to its menu.
            Editor.Do("select hierarchy_tree_view ok", "click menu_select_context_menu");
            Assert.Contains("node \"ContextMenu\" (selected)", Editor.Hierarchy());
            XElement entry = Editor.Saved(file, "ok").Element("ContextMenu").Element("Gadgets").Element("MenuEntry");
            // The new entry's caption is saved as a localisation key, not as plain text.
            Assert.Equal("DialogEditor_MenuEntry", (string)entry.Attribute("localise_caption"));
        }

        [Fact]
        public void DeletingAContextMenuClearsTheReferenceToIt()
        {
            string file = Editor.Open(Editor.Start(), "delmenu", Gadgets);
            // The context menu is still selected right after it is added, so Delete Gadget removes
            // it.
            Editor.Do("select hierarchy_tree_view ok", "click menu_add_context_menu", "click menu_delete_gadget");

            Editor.Do("select hierarchy_tree_view ok");
            // Once ok has no menu, Select Context Menu is disabled.
            Assert.Contains("MenuEntry menu_select_context_menu \"Select Context Menu\" (inactive)", Editor.Show());
            Assert.DoesNotContain("ContextMenu", Editor.Hierarchy());
            Assert.Null(Editor.Saved(file, "ok").Element("ContextMenu"));
        }

        [Fact]
        public void TickingClipMovesTheSelectionBetweenItsParentsClippedAndUnclippedChildren()
        {
            string file = Editor.Open(Editor.Start(), "clip", Gadgets);
            Editor.Do("select hierarchy_tree_view note");

            // note starts under ChildGadgets, so the first tick moves it to Gadgets and the second
            // one moves it back.
            Editor.Do("click menu_clip_gadget");
            Assert.Equal("Gadgets", Editor.Saved(file, "note").Parent.Name.LocalName);

            Editor.Do("click menu_clip_gadget");
            Assert.Equal("ChildGadgets", Editor.Saved(file, "note").Parent.Name.LocalName);
            // Back under ChildGadgets the entry shows ticked.
            Assert.Contains("MenuEntry menu_clip_gadget \"Clip to Parent\" [x]", Editor.Show());
        }

        [Fact]
        public void ClippingCannotBeToggledOnAWindowOrARootGadget()
        {
            // A bare Label before Window main makes a second root gadget.
            string file = Editor.Open(Editor.Start(), "noclip", "<Label layout_id='root' />" + Gadgets);

            foreach (string id in new[] { "main", "root" })
            {
                // For the window and for the root label the entry stays disabled and unticked, and
                // the click leaves each directly under Layout.
                Editor.Do("select hierarchy_tree_view " + id, "click menu_clip_gadget");
                Assert.Contains("MenuEntry menu_clip_gadget \"Clip to Parent\" [ ] (inactive)", Editor.Show());
                Assert.Equal("Layout", Editor.Saved(file, id).Parent.Name.LocalName);
            }
        }

        [Fact]
        public void AHierarchyNodeDraggedUnderAnotherGadgetOrToTheTopMovesItsGadget()
        {
            string file = Editor.Open(Editor.Start(), "hierarchymove", Gadgets);

            // Dropping note on panel at position 0 makes it panel's child, so its saved element's
            // grandparent is panel.
            Editor.Do("drop hierarchy_tree_view note panel 0");
            Assert.Equal("panel", (string)Editor.Saved(file, "note").Parent.Parent.Attribute("layout_id"));

            // The - target is the top level, so panel becomes the first root node.
            Editor.Do("drop hierarchy_tree_view panel - 0");
            Assert.Equal("Layout", Editor.Saved(file, "panel").Parent.Name.LocalName);
            Assert.StartsWith("TreeView hierarchy_tree_view\n    node \"panel: Stack Panel\"", Editor.Hierarchy());
        }

        [Fact]
        public void ANodeDroppedOnAGroupNodeGoesIntoThatGroup()
        {
            string file = Editor.Open(Editor.Start(), "group", Gadgets);

            // Dropping on main's Gadgets group node at position 1 puts ok after free.
            Editor.Do("drop hierarchy_tree_view ok Gadgets 1");

            Assert.Equal(new[] { "free", "ok" }, Editor.Saved(file, "main").Element("Gadgets").Elements().Select(x => (string)x.Attribute("layout_id")));
        }

        [Fact]
        public void ANodeDroppedBetweenTwoNodesGoesBetweenTheirGadgets()
        {
            string file = Editor.Open(Editor.Start(), "between", Gadgets);

            // Position 1 among ChildGadgets puts free between ok and note.
            Editor.Do("drop hierarchy_tree_view free ChildGadgets 1");

            Assert.Equal(new[] { "ok", "free", "note", "panel" }, Editor.Saved(file, "main").Element("ChildGadgets").Elements().Select(x => (string)x.Attribute("layout_id")));
        }

        [Fact]
        public void ADroppedLayoutEntryIsASubLayoutUntilItIsFlattened()
        {
            string file = Editor.Open(Editor.Start(), "sublayout", Gadgets);

            // Dropping the toolbox entry OK and Cancel Buttons into panel inserts a dialog_buttons
            // sub-layout and selects its panel.
            Editor.Do("drop hierarchy_tree_view \"OK and Cancel Buttons\" panel 0");
            Assert.Matches("node \"panel: Stack Panel\"\n +node \"dialog_buttons\"\n +node \"dialog_buttons_panel: Stack Panel\" \\(selected\\)\n", Editor.Hierarchy());
            XElement reference = Editor.Saved(file, "panel").Element("ChildGadgets").Element("Layout");
            Assert.Equal("dialog_buttons", (string)reference.Attribute("layout_name"));
            // The reference is saved as a nested Layout that holds the sub-layout's ok and cancel
            // buttons.
            Assert.Equal(new[] { "ok_button", "cancel_button" }, reference.Descendants("Button").Select(x => (string)x.Attribute("layout_id")));

            // Flattening replaces the reference with its gadgets: dialog_buttons_panel becomes
            // panel's only child, and no Layout is left inside the outer one.
            Editor.Do("select hierarchy_tree_view dialog_buttons", "click menu_flatten_sublayout");
            Assert.DoesNotContain("\"dialog_buttons\"", Editor.Hierarchy());
            Assert.Equal("dialog_buttons_panel", (string)Editor.Saved(file, "panel").Element("ChildGadgets").Elements().Single().Attribute("layout_id"));
            Assert.Empty(XDocument.Load(file).Descendants("Layout").Skip(1));
        }

        [Fact]
        public void FlatteningTakesTheSubLayoutFromEveryGadgetThatHeldIt()
        {
            // {0} is filled with 1 and 2, so the two copies of dialog_buttons have different ids.
            string reference = "<Layout layout_name='dialog_buttons'><StackPanel layout_id='buttons_{0}'><Gadgets><Button layout_id='button_{0}' /></Gadgets></StackPanel></Layout>";
            string file = Editor.Open(Editor.Start(), "flatten", "<StackPanel layout_id='left'><Gadgets>" + string.Format(reference, 1) + "</Gadgets></StackPanel>"
                + "<StackPanel layout_id='right'><Gadgets>" + string.Format(reference, 2) + "</Gadgets></StackPanel>");

            // Two references share the name dialog_buttons, and the select acts on one of them.
            Editor.Do("select hierarchy_tree_view dialog_buttons", "click menu_flatten_sublayout");

            // Afterwards buttons_1 and its button sit directly in left's Gadgets, while buttons_2
            // is still under a Layout element.
            Assert.Equal("Gadgets", Editor.Saved(file, "button_1").Parent.Name.LocalName);
            Assert.Equal("Gadgets", Editor.Saved(file, "buttons_1").Parent.Name.LocalName);
            Assert.Equal("Layout", Editor.Saved(file, "buttons_2").Parent.Name.LocalName);
        }
    }
}
