/*
 * Tests the style editor by driving a scripted Editor helper. Each test starts on a fresh folder,
 * opens a small gadget layout and sends text commands. It then checks the rendered screen text,
 * the text in a style tab, the JSON written under the folder's cache and the values the
 * StyleManager holds. Selecting a gadget opens a tab named after its style plus ".style". Saving
 * is done through the menu or ALT+S.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Styles;
using Xunit;

namespace DialogEditorTests
{
    /// <summary>
    /// "toolbox_label" (width 180px) and "hierarchy_label" are styles of the plug-in's own style
    /// file; edited styles are saved to that file's copy in the user cache.
    /// </summary>
    public class StyleEditorTests
    {
        /// <summary>
        /// A window holding three gadgets. tl uses toolbox_label, hl uses hierarchy_label at 30px
        /// down, and nb uses brand_new at 60px down; brand_new is the style whose save asks for a
        /// file.
        /// </summary>
        private const string Gadgets = "<Window layout_id='main' left='100px' top='100px'><ChildGadgets><Label layout_id='tl' stylename='toolbox_label' />"
            + "<Label layout_id='hl' stylename='hierarchy_label' top='30px' /><Button layout_id='nb' stylename='brand_new' top='60px' /></ChildGadgets></Window>";

        /// <summary>
        /// The plug-in style file's copy in the cache, where saves of toolbox_label and
        /// hierarchy_label are checked.
        /// </summary>
        private static string CacheCopy(string _folder)
        {
            return Path.Combine(_folder, "cache", "Modified", "Styles", "dialog_editor.json");
        }

        /// <summary>
        /// Finds the line naming the tab and takes each following line that contains "| ", stopping
        /// at the first that does not. It keeps the text after the first "| " and joins the kept
        /// lines with newlines. If the tab is absent, IndexOf gives -1 and Substring throws.
        /// </summary>
        private static string TabText(string _tab)
        {
            string screen = Editor.Show();
            int start = screen.IndexOf("tab \"" + _tab + "\"");
            return string.Join("\n", screen.Substring(start).Split('\n').Skip(1).TakeWhile(x => x.Contains("| ")).Select(x => x.Substring(x.IndexOf("| ") + 2)));
        }

        [Fact]
        public void ASavedStyleIsWrittenToTheCacheCopyAndUsedByTheEditArea()
        {
            string folder = Editor.Start();
            Editor.Open(folder, "savestyle", Gadgets);
            Editor.Do("select hierarchy_tree_view tl");
            // Before any edit the tab shows the 180px width from the plug-in's style file.
            Assert.Equal("\"toolbox_label\": {\n\twidth: \"180px\"\n}", TabText("toolbox_label.style"));

            // The doubled backslashes put the two-character sequences \n and \t into the command,
            // so the typed text stays on one command line.
            Editor.Do("type toolbox_label.style \"toolbox_label\": {\\n\\twidth: \"190px\"\\n}", "click menu_save_style");

            // The file wraps the entry in an outer object, indenting it one tab deeper than the
            // tab text.
            Assert.Equal("{\n\t\"toolbox_label\": {\n\t\twidth: \"190px\"\n\t}\n}", File.ReadAllText(CacheCopy(folder)));
            // One save updates both the edit area's property panel and the StyleManager.
            Assert.Equal("190px", Editor.Property("width"));
            Assert.Equal("190px", ((List<StyleManager.StyleValue>)StyleManager.GetStyleDictionary("toolbox_label")).Single().Value);
        }

        [Fact]
        public void TextThatDoesNotParseShowsTheInvalidJsonBoxAndWritesNothing()
        {
            string folder = Editor.Start();
            Editor.Open(folder, "badstyle", Gadgets);
            // "width:" has no value, so the text cannot parse as JSON.
            Editor.Do("select hierarchy_tree_view tl", "type toolbox_label.style \"toolbox_label\": { width: }", "key ALT+S");

            Assert.Contains("Label message \"The style toolbox_label is not valid JSON and was not saved.\"", Editor.Show());
            // A failed parse leaves the cache copy uncreated.
            Assert.False(File.Exists(CacheCopy(folder)));
        }

        [Fact]
        public void ASavedFileKeepsItsOtherStylesInOrderAndAppendsNewOnes()
        {
            string folder = Editor.Start();
            Editor.Open(folder, "stylefile", Gadgets);
            Editor.Do("select hierarchy_tree_view tl", "key ALT+S");
            // Replaces the cache copy with three entries, using unquoted keys and numeric widths.
            // The next saves must edit this content and not the plug-in's file.
            File.WriteAllText(CacheCopy(folder), "{ first: { width: 1 }, toolbox_label: { width: 2 }, last: { width: 3 } }");

            Editor.Do("type toolbox_label.style \"toolbox_label\": {\\n\\twidth: \"170px\"\\n}", "key ALT+S");
            // hierarchy_label is not yet in the file, so this save must add it after last.
            Editor.Do("select hierarchy_tree_view hl", "key ALT+S");

            Dictionary<string, object> saved = JsonHelper.DeserializeObject(File.ReadAllText(CacheCopy(folder)));
            Assert.Equal(new[] { "first", "toolbox_label", "last", "hierarchy_label" }, saved.Keys);
            Assert.Equal("170px", ((Dictionary<string, object>)saved["toolbox_label"])["width"]);
            // Numbers from the unquoted entries come back as long, so 3L is compared and not the
            // int 3.
            Assert.Equal(3L, ((Dictionary<string, object>)saved["last"])["width"]);
        }

        [Fact]
        public void AStyleWithNoKnownFileAsksForOne()
        {
            string folder = Editor.Start();
            Editor.Open(folder, "nofile", Gadgets);
            Editor.Do("select hierarchy_tree_view nb", "type brand_new.style \"brand_new\": {\\n\\tcaption: \"New\"\\n}", "key ALT+S");
            // The dialog names the style that needs a file.
            Assert.Contains("Label style_info_label \"brand_new\"", Editor.Show());

            // The chosen file does not hold the style yet, which a warning says first.
            Editor.Do("type filename_box " + Path.Combine(folder, "styles", "brand.json"), "click ok_button", "click ok_button");

            // Choosing styles/brand.json writes the style to cache/Modified/brand.json.
            string saved = File.ReadAllText(Path.Combine(folder, "cache", "Modified", "brand.json"));
            Assert.Equal("{\n\t\"brand_new\": {\n\t\tcaption: \"New\"\n\t}\n}", saved);
            // The button takes the caption from the newly saved style.
            Assert.Contains("Button nb \"New\"", Editor.Show());
        }

        [Fact]
        public void SaveAsWritesTheStyleUnderTheChosenNameAndFile()
        {
            string folder = Editor.Start();
            Editor.Open(folder, "saveas", Gadgets);
            Editor.Do("select hierarchy_tree_view tl", "type toolbox_label.style \"toolbox_label\": {\\n\\twidth: \"190px\"\\n}");
            // An empty style name is rejected before any file is written.
            Editor.Do("click menu_save_style_as", "type stylename_box \"\"", "click ok_button");
            Assert.Contains("Label message \"Please enter a style name.\"", Editor.Show());

            // The first click closes the message. An empty file name is then rejected in the same
            // way.
            Editor.Do("click ok_button", "type filename_box \"\"", "click ok_button");
            Assert.Contains("Label message \"Please choose a .json file.\"", Editor.Show());

            // After closing the message, a name and a .json file make the save go through.
            Editor.Do("click ok_button", "type stylename_box copied_label", "type filename_box " + Path.Combine(folder, "styles", "copied.json"), "click ok_button");
            string saved = File.ReadAllText(Path.Combine(folder, "cache", "Modified", "copied.json"));
            Assert.Equal("{\n\t\"copied_label\": {\n\t\twidth: \"190px\"\n\t}\n}", saved);
            // The style manager takes the new style; the old one keeps its values.
            Assert.Equal("190px", ((List<StyleManager.StyleValue>)StyleManager.GetStyleDictionary("copied_label")).Single().Value);
            Assert.Equal("180px", ((List<StyleManager.StyleValue>)StyleManager.GetStyleDictionary("toolbox_label")).Single().Value);
        }

        [Fact]
        public void RevertingPutsBackTheStyleManagersValuesOrTheFilesEntry()
        {
            string folder = Editor.Start();
            Editor.Open(folder, "revert", Gadgets);
            Editor.Do("select hierarchy_tree_view tl", "type toolbox_label.style \"toolbox_label\": {\\n\\twidth: \"190px\"\\n}", "key ALT+S");
            Editor.Do("type toolbox_label.style \"toolbox_label\": {\\n\\twidth: \"200px\"\\n}");

            // Reverting the single style gives back the last saved 190px and drops the unsaved
            // 200px.
            Editor.Do("click menu_revert_style");
            Assert.Equal("\"toolbox_label\": {\n\twidth: \"190px\"\n}", TabText("toolbox_label.style"));

            // Reverting all to original goes back past the save to the plug-in file's 180px.
            Editor.Do("click menu_revert_all_styles_to_original");
            Assert.Equal("\"toolbox_label\": {\n\twidth: \"180px\"\n}", TabText("toolbox_label.style"));
        }

        [Fact]
        public void StyleTextWrapsLongListsAndQuotesAllButNumbers()
        {
            Editor.Open(Editor.Start(), "formats", "<Label layout_id='formatted' stylename='formatted' />");
            // Nine items, enough to make the list wrap.
            List<object> nine = Enumerable.Range(1, 9).Cast<object>().ToList();
            StyleManager.SetStyleDictionary("formatted", new List<StyleManager.StyleValue> { new StyleManager.StyleValue("short", new List<object> { 1, 2 }),
                new StyleManager.StyleValue("long", nine), new StyleManager.StyleValue("flag", true), new StyleManager.StyleValue("mode", eListSelectionMode.Multiple),
                new StyleManager.StyleValue("ratio", 1.5) });

            // Numbers are written as JSON numbers under a culture with decimal commas too.
            CultureInfo culture = CultureInfo.CurrentCulture;
            // German uses a decimal comma, so this checks that ratio is not written as 1,5. The
            // select happens inside the try because the tab text is built then.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                Editor.Do("select hierarchy_tree_view formatted");
            }
            finally
            {
                // Restored in finally so a failing select does not leave German formatting for
                // later code on this thread.
                CultureInfo.CurrentCulture = culture;
            }

            // The two-item list stays on one line. The nine items wrap three per line, indented
            // four tabs, with the closing bracket at three tabs. The bool and the enum are quoted
            // as "True" and "Multiple", while 1.5 stays a bare number. Each entry ends with ", "
            // before its newline.
            Assert.Equal("\"formatted\": {\n\tshort: [1, 2], \n\tlong: [\n\t\t\t\t1, 2, 3, \n\t\t\t\t4, 5, 6, \n\t\t\t\t7, 8, 9\n\t\t\t], \n\tflag: \"True\", \n\tmode: \"Multiple\", \n\tratio: 1.5\n}",
                TabText("formatted.style"));
        }

        [Fact]
        public void TheSelectionSurvivesTheRebuildAfterASave()
        {
            Editor.Open(Editor.Start(), "keepselection", Gadgets);
            Editor.Do("select hierarchy_tree_view hl", "type hierarchy_label.style \"hierarchy_label\": {\\n\\theight: \"33px\"\\n}");

            // After this save the layout is rebuilt. hl must stay selected and the panel must show
            // the typed 33px height.
            Editor.Do("key ALT+SHIFT+S");

            Assert.Contains("node \"hl: Label\" (selected)", Editor.Show());
            Assert.Equal("33px", Editor.Property("height"));
        }
    }
}
