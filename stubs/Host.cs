// Stand-in for the host IDE itself: it starts from a resource folder, loads plug-ins and steps
// frames. It has no window system.
using System;
using System.IO;
using System.Reflection;
using SolbeTec.Core.Utils;
using SolbeTec.FileAPI;
using SolbeTec.GUI;
using SolbeTec.GUI.Layout;
using SolbeTec.GUI.Styles;
using SolbeTec.Plugins;

namespace SolbeTec.App
{
    public static class Host
    {
        /// <summary>
        /// Starts the host afresh: layouts from the resource folder's Layouts/, styles from its
        /// Styles/ and the user cache, strings from its Languages/. The default resource folder
        /// is the build output folder.
        /// </summary>
        public static void Start(string _resourceFolder = null)
        {
            string folder = _resourceFolder ?? AppContext.BaseDirectory;
            FileSystem.ResourceDirectory = folder;
            FileSystem.ms_picks.Clear();
            WindowManager.Reset();
            Command.Reset();
            ImageManager.Clear();
            LayoutManager.Register(Path.Combine(folder, "Layouts"));
            StyleManager.DefaultPath = folder;
            StyleManager.DefaultStyleDirectory = Path.Combine(folder, "Styles");
            StyleManager.Load();
            Language.Load(Path.Combine(folder, "Languages"));
        }

        /// <summary>
        /// Loads every plug-in of an assembly: the host keeps the commands each one's
        /// configuration registers.
        /// </summary>
        public static void LoadPlugins(Assembly _assembly)
        {
            foreach (Type type in _assembly.GetTypes())
            {
                if (typeof(IPlugin).IsAssignableFrom(type) && !type.IsAbstract)
                {
                    Command.Register(((IPlugin)Activator.CreateInstance(type)).Initialise());
                }
            }
        }

        public static void RunFrame()
        {
            WindowManager.Instance.RunFrame();
        }
    }
}
