using System;
using System.IO;
using SolbeTec.App;
using SolbeTec.Plugins;
using SolbeTec.Plugins.DialogEditor;

namespace DialogEditorExample
{
    /// <summary>
    /// Does the host's part: starts the host, loads the dialog editor plug-in, runs its command,
    /// then acts out the user's actions, one a line, from the file named as the argument or from
    /// standard input.
    /// </summary>
    class Program
    {
        static void Main(string[] _args)
        {
            Host.Start();
            Host.LoadPlugins(typeof(DialogEditorPlugin).Assembly);
            Command.execute(DialogEditorPlugin.OpenDialogEditor);
            Host.RunFrame();

            using (TextReader input = _args.Length > 0 ? File.OpenText(_args[0]) : Console.In)
            {
                string line;
                while ((line = input.ReadLine()) != null)
                {
                    try
                    {
                        Devices.Perform(line);
                    }
                    catch (Exception e)
                    {
                        Console.Error.WriteLine("error in \"" + line + "\": " + e);
                    }
                }
            }
        }
    }
}
