/*
 * Starts the editor with no layout open and checks the screen text. It looks for the desktop tab,
 * the editor window, the menu entries in their first states, the toolbox groups in order, and an
 * empty hierarchy and properties tree.
 */
using System.Linq;
using Xunit;

namespace DialogEditorTests
{
    public class OpenEditorTests
    {
        [Fact]
        public void TheEditorOpensWithItsMenusToolboxAndEmptyHierarchy()
        {
            Editor.Start();
            string screen = Editor.Show();

            Assert.Contains("desktop tab \"Dialog Editor\"", screen);
            Assert.Contains("Window dialog_editor_window \"Dialog Editor\"", screen);
            Assert.Contains("MenuEntry menu_new_layout \"New Layout...\"", screen);
            // (inactive) marks a disabled entry, and [ ] an unticked check entry.
            Assert.Contains("MenuEntry menu_save_layout \"Save Layout\" (inactive)", screen);
            Assert.Contains("MenuEntry menu_clip_gadget \"Clip to Parent\" [ ]", screen);
            Assert.Contains("MenuEntry \"English\"", screen);

            // The toolbox holds the groups and entries of gadget_toolbox.xml, in its order.
            string toolbox = screen.Substring(screen.IndexOf("TreeView toolbox_tree_view"));
            string[] expected = { "node \"Containers\"", "node \"Window\"", "node \"Controls\"", "node \"Button\"", "node \"Menus\"", "node \"Layouts\"", "node \"OK and Cancel Buttons\"" };
            int[] positions = expected.Select(x => toolbox.IndexOf(x)).ToArray();
            // IndexOf returns -1 for a missing label, and sorting the positions must not change
            // them, so the labels appear in this order.
            Assert.DoesNotContain(-1, positions);
            Assert.Equal(positions.OrderBy(x => x), positions);

            // Nothing is in the hierarchy or the properties yet.
            Assert.Contains("TreeView hierarchy_tree_view\n  TreeView properties_tree_view\n  TabControl style_editor", screen);
        }
    }
}
