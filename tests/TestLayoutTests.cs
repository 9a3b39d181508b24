/*
 * Tests test-layout windows, image reloading and language choice through the same scripted Editor
 * helper. The checks read the rendered screen text: how many test windows are listed, and whether
 * the remove entry is active or marked " (inactive)". Test windows opened from one layout stay
 * listed until ALT+SHIFT+T or a click on the window closes them.
 */
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Styles;
using Xunit;

namespace DialogEditorTests
{
    public class TestLayoutTests
    {
        /// <summary>
        /// The remove entry is active when followed directly by a newline and disabled when
        /// followed by " (inactive)".
        /// </summary>
        private const string RemoveEntry = "MenuEntry menu_remove_test_layout \"Remove Test Layouts\"";

        /// <summary>
        /// Counts the regex matches in the screen text.
        /// </summary>
        private static int Count(string _screen, string _pattern)
        {
            return Regex.Matches(_screen, _pattern).Count;
        }

        [Fact]
        public void TestWindowsShowTheLayoutAsEditedUntilTheyAreRemoved()
        {
            Editor.Open(Editor.Start(), "tested", "<Window layout_id='main'><ChildGadgets><Button layout_id='ok' /></ChildGadgets></Window>");
            // Drags a Label in at 260,200, then opens two test windows, one by shortcut and one by
            // menu.
            Editor.Do("drag Label 260 200", "key ALT+T", "click menu_test_layout");

            string screen = Editor.Show();
            // Both windows must show the edited layout: ok plus the dragged label, whose generated
            // id ends in digits. The lookahead makes the id end at a line break.
            Assert.Equal(2, Count(screen, "\n  Window main\n    Button ok\n    Label __autogen_Label[0-9]+(?=\n)"));
            Assert.Contains(RemoveEntry + "\n", screen);

            Editor.Do("key ALT+SHIFT+T");
            screen = Editor.Show();
            Assert.Equal(0, Count(screen, "\n  Window main"));
            Assert.Contains(RemoveEntry + " (inactive)", screen);
        }

        [Fact]
        public void ALayoutThatIsNotOneWindowIsTestedInsideAWrapperWindow()
        {
            // Two top-level gadgets are not one window, so they are placed inside a window titled
            // "Test Layout".
            Editor.Open(Editor.Start(), "wrapped", "<Button layout_id='one' /><Label layout_id='two' />");

            Editor.Do("click menu_test_layout");

            Assert.Contains("\n  Window \"Test Layout\"\n    Button one\n    Label two\n", Editor.Show());
        }

        [Fact]
        public void ClosingATestWindowItselfTakesItOffTheList()
        {
            Editor.Open(Editor.Start(), "closed", "<Window layout_id='main' />");
            Editor.Do("key ALT+T", "key ALT+T");

            // Closing one of two test windows keeps the remove entry active; closing the second
            // disables it.
            Editor.Do("click main");
            Assert.Contains(RemoveEntry + "\n", Editor.Show());

            Editor.Do("click main");
            Assert.Contains(RemoveEntry + " (inactive)", Editor.Show());
        }

        [Fact]
        public void ReloadingImagesReadsTheFrameImagesAgain()
        {
            // The file holds plain text and not a real PNG. The GUID keeps runs from sharing a
            // file.
            string image = Path.Combine(Path.GetTempPath(), "dialog_editor_tests", Guid.NewGuid().ToString("N") + ".png");
            Directory.CreateDirectory(Path.GetDirectoryName(image));
            File.WriteAllText(image, "first");
            // The settings take the image path relative to the program folder, with forward
            // slashes.
            string name = Path.GetRelativePath(AppContext.BaseDirectory, image).Replace('\\', '/');
            string folder = Editor.Start("{ dialog_editor_edit_area_settings: { resize_thickness: [4, 4, 4, 4], highlight_frame_name: '" + name + "' } }");
            // The key ImageManager holds the frame image under.
            string held = YoYoPath.Combine(StyleManager.DefaultPath, name);
            Assert.Contains("MenuEntry reload_images \"Reload Images\" (inactive)", Editor.Show());

            Editor.Open(folder, "images", "<Label />");
            File.WriteAllText(image, "second");
            // Changing the file does not change the bytes already loaded.
            Assert.Equal("first", Encoding.UTF8.GetString(ImageManager.GetImage(held)));

            Editor.Do("click reload_images");
            Assert.Equal("second", Encoding.UTF8.GetString(ImageManager.GetImage(held)));
        }

        [Fact]
        public void APickedLanguageGivesTheStringsLookedUpAfterwards()
        {
            Editor.Start();
            // The language menu lists English and Test.
            Assert.Matches("MenuBarEntry menu_language \"Language\"\n +ContextMenu\n +MenuEntry \"English\"\n +MenuEntry \"Test\"\n", Editor.Show());

            Editor.Do("click Test");

            string screen = Editor.Show();
            // Strings looked up after the choice, such as the window title and menu titles, come
            // from the Test language.
            Assert.Contains("desktop tab \"Test Editor\"\nWindow dialog_editor_window \"Test Editor\"", screen);
            Assert.Contains("MenuBarEntry menu_layout \"Test Layout Menu\"", screen);
            Assert.Contains("MenuEntry menu_new_layout \"DialogEditor_NewLayout\"", screen);
        }
    }
}
