using System;
using System.IO;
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
        /// <summary>
        /// A fresh host with the editor open; the user cache and any files go to a new
        /// temporary folder, which is returned.
        /// </summary>
        public static string Start()
        {
            string folder = Path.Combine(Path.GetTempPath(), "dialog_editor_tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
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
