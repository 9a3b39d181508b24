/*
 * Drives the editor's edit area through text commands and checks the results. Each test passes the
 * result of Editor.Start, a name and gadget XML to Editor.Open, and replays mouse, key, select,
 * drop and click commands through Editor.Do. It then checks the text of one property, the
 * hierarchy dump or the screen dump. Mouse coordinates in the commands line up with edit-area
 * positions, so the button of Gadgets covers 110..210 x 110..134 and its window covers 100..400 x
 * 100..300. Hierarchy text indents top-level nodes by four spaces and their children by six, and
 * the exact strings and regexes below depend on that.
 */
using System.Linq;
using System.Text.RegularExpressions;
using SolbeTec.Core;
using Xunit;

namespace DialogEditorTests
{
    /// <summary>
    /// The edit area is 780 x 552 px. In these layouts the window "main" (300 x 200) sits at
    /// 100,100 of it and its button "ok" (100 x 24) at 10,10 of the window.
    /// </summary>
    public class EditAreaTests
    {
        /// <summary>
        /// Only positions are given here; the 300 x 200 and 100 x 24 sizes the tests count on are
        /// not set in this XML.
        /// </summary>
        private const string Gadgets = "<Window layout_id='main' left='100px' top='100px'><ChildGadgets><Button layout_id='ok' left='10px' top='10px' /></ChildGadgets></Window>";

        [Fact]
        public void ToolboxEntriesDroppedOnTheEditAreaOrTheHierarchyAddGadgets()
        {
            Editor.Open(Editor.Start(), "add", Gadgets);

            // Centred at the drop point inside the window, selected and listed.
            Editor.Do("drag Label 250 160");
            // The drop point 250,160 is 150,60 inside the window, and a centred top-left of 100px,
            // 50px means the new Label is expected to be 100 x 20.
            Assert.Equal("100px", Editor.Property("left"));
            Assert.Equal("50px", Editor.Property("top"));
            // A drop on the edit area adds the Label after ok, the window's existing child.
            Assert.Contains("    node \"main: Window\"\n      node \"ok: Button\"\n      node \"Label\" (selected)\n", Editor.Hierarchy());

            // Placed at the index under the hierarchy node.
            Editor.Do("drop hierarchy_tree_view \"Text Box\" main 0");
            // Index 0 puts the Text Box ahead of ok.
            Assert.Contains("    node \"main: Window\"\n      node \"Text Box\" (selected)\n      node \"ok: Button\"\n", Editor.Hierarchy());
        }

        [Fact]
        public void ClickingAGadgetOrANodeSelectsIt()
        {
            Editor.Open(Editor.Start(), "select", Gadgets);

            // 130,120 lies inside ok at 110..210 x 110..134, so the click picks the button rather
            // than the window under it.
            Editor.Do("mouse down 130 120", "mouse up 130 120");
            Assert.Contains("node \"ok: Button\" (selected)", Editor.Hierarchy());
            // The status line gives the position relative to the parent, 10,10 for ok, followed by
            // the size.
            Assert.Contains("Label status_gadgetinfo \"x: 10.00  y: 10.00  w: 100.00  h: 24.00\"", Editor.Show());
            Assert.Equal("10px", Editor.Property("left"));

            Editor.Do("select hierarchy_tree_view main");
            Assert.Contains("Label status_gadgetinfo \"x: 100.00  y: 100.00  w: 300.00  h: 200.00\"", Editor.Show());
            Assert.Equal("100px", Editor.Property("left"));
        }

        [Fact]
        public void DraggingTheSelectionMovesItAndThePropertiesFollow()
        {
            Editor.Open(Editor.Start(), "move", Gadgets);

            // Only where the mouse ends counts. The press at 300,200 is on the window but off ok,
            // and the end point is 20 right and 15 down from it, so left becomes 120 and top 115.
            Editor.Do("mouse down 300 200", "mouse move 310 220", "mouse move 320 215", "mouse up 320 215");

            Assert.Equal("120px", Editor.Property("left"));
            Assert.Equal("115px", Editor.Property("top"));
        }

        [Fact]
        public void ADragMovesPercentageAnchorsByTheDeltaInPercent()
        {
            Editor.Open(Editor.Start(), "percent", "<Button layout_id='wide' left='10%' bottom='5%' />");

            // The button spans 78..178 x 500.4..524.4; it is dragged 78 px right and 69 px up.
            Editor.Do("mouse down 100 510", "mouse move 178 441", "mouse up 178 441");

            // 78 px of the 780 px width is 10 %, so left goes from 10% to 20%. 69 px of the 552 px
            // height is 12.5 %, so moving up raises bottom from 5% to 17.5%.
            Assert.Equal("20%", Editor.Property("left"));
            Assert.Equal("17.5%", Editor.Property("bottom"));
        }

        [Fact]
        public void AnEdgeWithinTheResizeThicknessResizesAndStopsAtZeroWidth()
        {
            Editor.Open(Editor.Start(), "resize", Gadgets);
            Editor.Do("select hierarchy_tree_view ok");

            // The right edge is at x 210; 3 px outside it is within the thickness of 4.
            Editor.Do("mouse move 213 120");
            Assert.Contains("cursor \"size_we\"", Editor.Show());
            // Dragging the right edge 20 px adds 20 to the width and leaves left where it was.
            Editor.Do("mouse down 213 120", "mouse move 233 120", "mouse up 233 120");
            Assert.Equal("120px", Editor.Property("width"));
            Assert.Equal("10px", Editor.Property("left"));

            // The left edge dragged past the right one leaves no width.
            Editor.Do("mouse move 108 120", "mouse down 108 120", "mouse move 400 120", "mouse up 400 120");
            // The right edge stays at 10 + 120 = 130 inside the window. The left edge, grabbed 2
            // px outside at 108, stops there, so left becomes 130 and width 0 however far past it
            // the mouse goes.
            Assert.Equal("0px", Editor.Property("width"));
            Assert.Equal("130px", Editor.Property("left"));
        }

        [Fact]
        public void ShiftArrowsMoveAndCtrlArrowsResizeByOnePixel()
        {
            Editor.Open(Editor.Start(), "nudge", Gadgets);
            Editor.Do("mouse down 130 120", "mouse up 130 120");

            // Each SHIFT key moves by one pixel: left goes 10 to 11, and two Downs take top from
            // 10 to 12. Each CTRL key resizes: width goes 100 to 101 and, per the assertion below,
            // height goes 24 to 25 after CTRL+Up.
            Editor.Do("key SHIFT+Right", "key SHIFT+Down", "key SHIFT+Down", "key CTRL+Right", "key CTRL+Up");

            Assert.Equal("11px", Editor.Property("left"));
            Assert.Equal("12px", Editor.Property("top"));
            Assert.Equal("101px", Editor.Property("width"));
            Assert.Equal("25px", Editor.Property("height"));
        }

        [Fact]
        public void AClickInsideTheSelectionSelectsTheChildOnlyOnMouseUpWithoutAMove()
        {
            Editor.Open(Editor.Start(), "defer", Gadgets);
            Editor.Do("select hierarchy_tree_view main");

            // The press lands on ok, yet the window keeps the selection until the release shows
            // there was no move.
            Editor.Do("mouse down 130 120");
            Assert.Contains("node \"main: Window\" (selected)", Editor.Hierarchy());
            Editor.Do("mouse up 130 120");
            Assert.Contains("node \"ok: Button\" (selected)", Editor.Hierarchy());

            // Inside the window again, but moved: the window moves and stays selected.
            Editor.Do("select hierarchy_tree_view main", "mouse down 130 120", "mouse move 140 120", "mouse up 140 120");
            Assert.Contains("node \"main: Window\" (selected)", Editor.Hierarchy());
            // The 10 px move from 130 to 140 takes the window's left from 100 to 110.
            Assert.Equal("110px", Editor.Property("left"));
        }

        [Fact]
        public void DeleteCutCopyAndPasteTakeAndBringBackGadgets()
        {
            Editor.Open(Editor.Start(), "clipboard", Gadgets + "<Label layout_id='note' left='5px' top='5px' />");

            Editor.Do("select hierarchy_tree_view note", "click menu_delete_gadget");
            Assert.DoesNotContain("note", Editor.Hierarchy());

            // A copy pastes beside the original, with a new id.
            Editor.Do("select hierarchy_tree_view ok", "key CTRL+C", "key CTRL+V");
            // The pasted copy gets a new id, and the regex accepts any digits after ok because the
            // test does not fix the number.
            Assert.Matches("node \"main: Window\"\n      node \"ok: Button\"\n      node \"ok[0-9]+: Button\" \\(selected\\)\n", Editor.Hierarchy());

            // Cutting main takes both of its buttons with it, leaving no node at all.
            Editor.Do("select hierarchy_tree_view main", "key CTRL+X");
            Assert.DoesNotContain("node", Editor.Hierarchy());
            Editor.Do("click menu_paste_gadget");
            // The paste brings main back under a new id with both buttons, and the pasted root is
            // selected.
            Assert.Matches("node \"main[0-9]+: Window\" \\(selected\\)\n      node \"ok: Button\"\n      node \"ok[0-9]+: Button\"\n", Editor.Hierarchy());
        }

        [Fact]
        public void PasteGoesIntoTheSelectionAfterASelectionAndBesideItAfterACopy()
        {
            Editor.Open(Editor.Start(), "paste", Gadgets);

            // With main selected after the copy, the pasted button becomes main's child, listed
            // after ok.
            Editor.Do("select hierarchy_tree_view ok", "key CTRL+C", "select hierarchy_tree_view main", "key CTRL+V");
            Assert.Matches("node \"main: Window\"\n      node \"ok: Button\"\n      node \"ok[0-9]+: Button\" \\(selected\\)\n", Editor.Hierarchy());

            Editor.Do("select hierarchy_tree_view main", "key CTRL+C", "key CTRL+V");
            // Copying main and pasting without changing the selection adds a second top-level
            // window. The four-space indent counts only top-level nodes, and main[0-9]* matches
            // both the original and the copy.
            Assert.Equal(2, Regex.Matches(Editor.Hierarchy(), "\n    node \"main[0-9]*: Window\"").Count);
        }

        [Fact]
        public void PastingTextThatIsNotXmlDoesNothing()
        {
            Editor.Open(Editor.Start(), "notxml", Gadgets);
            string before = Editor.Hierarchy();
            string error = null;
            // An unclosed tag is text that does not parse as XML.
            SystemClipboard.SetText("<Window", ref error);

            Editor.Do("select hierarchy_tree_view main", "key CTRL+V");

            // Selection marks are stripped from both dumps because the select command changes
            // them; any other difference, such as an added node, still fails.
            Assert.Equal(before.Replace(" (selected)", string.Empty), Editor.Hierarchy().Replace(" (selected)", string.Empty));
        }
    }
}
