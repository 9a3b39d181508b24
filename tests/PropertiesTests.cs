/*
 * Edits gadget properties through the properties panel and checks the panel text, the drawn
 * gadgets and the saved XML. Most tests open the shared Gadgets layout under their own name and
 * select a gadget in the hierarchy. They act on property controls with type and select. They read
 * results back through Editor.Property or Editor.Saved, which saves first.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Layout;
using SolbeTec.GUI.Styles;
using Xunit;

namespace DialogEditorTests
{
    public class PropertiesTests
    {
        /// <summary>
        /// Window main holds Button ok, ListBox list and Grid grid, whose rows list has two
        /// entries, the second quoted with &amp;quot;.
        /// </summary>
        private const string Gadgets = "<Window layout_id='main' left='100px' top='100px'><ChildGadgets><Button layout_id='ok' left='10px' top='10px' />"
            + "<ListBox layout_id='list' /><Grid layout_id='grid' rows=\"['10px', &quot;2*&quot;]\" /></ChildGadgets></Window>";

        [Fact]
        public void EditedPropertiesGoToTheGadgetAndReloadPutsBackTheDefault()
        {
            string file = Editor.Open(Editor.Start(), "properties", Gadgets);
            Editor.Do("select hierarchy_tree_view ok");

            Editor.Do("type caption Hello", "type left 50", "select left %", "type layout_id okay");
            // After 150 is typed, clicking the width label returns it to its default, which the
            // panel shows as 100px and which is saved as no attribute.
            Editor.Do("type width 150", "click width");

            Assert.Equal("100px", Editor.Property("width"));
            Assert.Contains("Button okay \"Hello\"", Editor.Show());
            XElement button = Editor.Saved(file, "okay");
            Assert.Equal(new[] { "Hello", "50%", null }, new[] { "caption", "left", "width" }.Select(x => (string)button.Attribute(x)));
        }

        [Fact]
        public void EnumCombosAndFlagsListsSetTheirValues()
        {
            string file = Editor.Open(Editor.Start(), "enums", Gadgets);

            Editor.Do("select hierarchy_tree_view list", "select selection_mode Multiple");
            // Each selected flag is toggled: Resizeable is added and Show taken away.
            Editor.Do("select hierarchy_tree_view main", "select window_flags Resizeable", "select window_flags Show");

            Assert.Equal("Multiple", (string)Editor.Saved(file, "list").Attribute("selection_mode"));
            Assert.Equal("Movable, Closeable, Resizeable", (string)Editor.Saved(file, "main").Attribute("window_flags"));
        }

        [Fact]
        public void TheAlignmentInputTakesAUnitOnlyAfterADigit()
        {
            Editor.Start();
            IInputGadget input = (IInputGadget)LayoutManager.GetGadgetConstructor("GUIAlignmentInputGadget")();
            // Each key is read in and the value is expected back. A number may carry dpi_px or %,
            // while letters alone, the unit em or an empty string read back empty.
            Dictionary<string, string> read = new Dictionary<string, string> { { "12dpi_px", "12dpi_px" }, { "7%", "7%" }, { "abcpx", "" }, { "10em", "" }, { "", "" } };

            foreach (KeyValuePair<string, string> value in read)
            {
                input.ValueFromString(value.Key);
                Assert.Equal(value.Value, input.ValueToString());
            }
        }

        [Fact]
        public void TheGridLayoutCountBoxPadsAndTrimsTheEntries()
        {
            string file = Editor.Open(Editor.Start(), "grid", Gadgets);
            Editor.Do("select hierarchy_tree_view grid");
            // Property joins the count box text with the entries' texts, so its first character is
            // the entry count, 2.
            Assert.Equal("2", Editor.Property("rows").Substring(0, 1));

            // Raising the count pads the list with 'auto', and the saved list writes every entry
            // in single quotes.
            Editor.Do("type rows 3");
            Assert.Equal("['10px', '2*', 'auto']", (string)Editor.Saved(file, "grid").Attribute("rows"));

            Editor.Do("type rows 1");
            Assert.Equal("['10px']", (string)Editor.Saved(file, "grid").Attribute("rows"));
            // The count box's 1, then the one entry left: 10px.
            Assert.Equal("110px", Editor.Property("rows"));

            // At zero the list is empty and the panel shows only the count.
            Editor.Do("type rows 0");
            Assert.Equal("[]", (string)Editor.Saved(file, "grid").Attribute("rows"));
            Assert.Equal("0", Editor.Property("rows"));
        }

        [Fact]
        public void AStyleChangeDropsValuesEqualToTheOldDefaults()
        {
            string file = Editor.Open(Editor.Start(), "restyle", Gadgets);
            // Registers a style whose width and caption the Button takes as defaults once it is
            // switched to it.
            StyleManager.SetStyleDictionary("wide_button", new List<StyleManager.StyleValue> { new StyleManager.StyleValue("width", "200px"), new StyleManager.StyleValue("caption", "Wide") });
            Editor.Do("select hierarchy_tree_view ok");

            Editor.Do("type stylename wide_button");

            Assert.Equal("200px", Editor.Property("width"));
            Assert.Equal("10px", Editor.Property("left"));
            XElement button = Editor.Saved(file, "ok");
            // left was set explicitly and is kept, while width and caption are not stored and come
            // from the new style.
            Assert.Equal(new[] { "wide_button", "10px", null, null }, new[] { "stylename", "left", "width", "caption" }.Select(x => (string)button.Attribute(x)));
        }

        [Fact]
        public void AnEmptiedLayoutIdGivesTheGadgetAnAutomaticIdAgain()
        {
            string file = Editor.Open(Editor.Start(), "unnamed", Gadgets);
            Editor.Do("select hierarchy_tree_view ok");

            Editor.Do("type layout_id \"\"");

            // With its id emptied the node shows only its type, and no saved gadget has the id ok
            // any more.
            Assert.Contains("\n      node \"Button\" (selected)\n", Editor.Show());
            Assert.Equal(string.Empty, Editor.Property("layout_id"));
            Assert.Null(Editor.Saved(file, "ok"));
        }
    }
}
