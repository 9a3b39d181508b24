using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using SolbeTec.App;
using SolbeTec.GUI.Styles;
using SolbeTec.Plugins;
using SolbeTec.Plugins.DialogEditor;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DialogEditorTests
{
    /// <summary>
    /// Starts the host and the plug-in the way the example does, and acts as the user.
    /// </summary>
    static class Editor
    {
        private static HashSet<string> ms_layoutNames = new HashSet<string>();

        /// <summary>
        /// A fresh host with the editor open; the user cache and any files go to a new
        /// temporary folder, which is returned. Edited styles can be put in the cache first.
        /// </summary>
        public static string Start(string _editedStyles = null)
        {
            string folder = Path.Combine(Path.GetTempPath(), "dialog_editor_tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(folder, "cache", "Modified"));
            if (_editedStyles != null)
            {
                File.WriteAllText(Path.Combine(folder, "cache", "Modified", "edited.json"), _editedStyles);
            }
            StyleManager.DefaultUserCacheDirectory = Path.Combine(folder, "cache");
            Host.Start();
            Host.LoadPlugins(typeof(DialogEditorPlugin).Assembly);
            Command.execute(DialogEditorPlugin.OpenDialogEditor);
            Host.RunFrame();
            return folder;
        }

        /// <summary>
        /// Acts out each line, failing when one finds nothing to act on.
        /// </summary>
        public static void Do(params string[] _lines)
        {
            foreach (string line in _lines)
            {
                Assert.True(Devices.Perform(line), "nothing to act on: " + line);
            }
        }

        /// <summary>
        /// Writes a file holding one layout of those gadgets and opens it in the editor.
        /// Layouts stay registered with the plug-in for the whole run, so each test names its own.
        /// </summary>
        public static string Open(string _folder, string _name, string _gadgets)
        {
            Assert.True(ms_layoutNames.Add(_name), "another test opened a layout named " + _name);
            string file = Path.Combine(_folder, _name + ".xml");
            File.WriteAllText(file, "<Layouts><Layout layout_name='" + _name + "'>" + _gadgets + "</Layout></Layouts>");
            OpenFile(file, _name);
            return file;
        }

        /// <summary>
        /// Loads a layout file in the open dialog and opens the layout of that name.
        /// </summary>
        public static void OpenFile(string _file, string _name)
        {
            Do("key CTRL+O", "pick " + _file, "click load_layout_file", "select open_layout_list " + _name, "click ok_button");
        }

        /// <summary>
        /// The value the properties panel shows for a property: the text box's text, followed by
        /// the unit chosen in its combo box if it has one.
        /// </summary>
        public static string Property(string _name)
        {
            string[] lines = Show().Split('\n');
            int row = Array.FindIndex(lines, x => x.Trim() == "Label \"" + _name + "\"");
            string text = string.Empty;
            string unit = string.Empty;
            for (int i = row + 1; row >= 0 && i < lines.Length && !lines[i].Contains("node "); ++i)
            {
                Match value = Regex.Match(lines[i], "^ *(\\w+) \"(.*)\"$");
                text += value.Success && value.Groups[1].Value.EndsWith("TextBox") ? value.Groups[2].Value : string.Empty;
                unit += value.Success && value.Groups[1].Value == "ComboBox" ? value.Groups[2].Value : string.Empty;
            }
            return text + unit;
        }

        /// <summary>
        /// The hierarchy tree view as the screen shows it now.
        /// </summary>
        public static string Hierarchy()
        {
            string screen = Show();
            int start = screen.IndexOf("TreeView hierarchy_tree_view");
            return screen.Substring(start, screen.IndexOf("TreeView properties_tree_view") - start);
        }

        /// <summary>
        /// Saves the layout and reads back the element of the gadget with that id, if any.
        /// </summary>
        public static XElement Saved(string _file, string _id)
        {
            Do("key CTRL+S");
            return XDocument.Load(_file).Descendants().SingleOrDefault(x => (string)x.Attribute("layout_id") == _id);
        }

        /// <summary>
        /// What the screen shows now.
        /// </summary>
        public static string Show()
        {
            StringWriter screen = new StringWriter();
            Devices.Screen = screen;
            Devices.Perform("show");
            return screen.ToString().Replace("\r\n", "\n");
        }
    }
}
