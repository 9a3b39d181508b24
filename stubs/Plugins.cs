// Stand-in for the host IDE's plug-in system: commands, modules and their key bindings.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using SolbeTec.GUI;
using SolbeTec.GUI.Input;
using SolbeTec.Plugins.Attributes;

namespace SolbeTec.GUI.Input
{
    public enum eInputLevel
    {
        Application,
    }
}

namespace SolbeTec.Plugins.Attributes
{
    [AttributeUsage(AttributeTargets.Method)]
    public class FunctionAttribute : Attribute
    {
        public FunctionAttribute(string _name, string _a, string _description, string _category, string _b)
        {
            Name = _name;
        }

        public string Name { get; private set; }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class InputDefaultAttribute : Attribute
    {
        public InputDefaultAttribute(string _keys, eInputLevel _level, string _c)
        {
            Keys = _keys;
        }

        public string Keys { get; private set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class ModuleNameAttribute : Attribute
    {
        public ModuleNameAttribute(string _name, string _description)
        {
        }
    }
}

namespace SolbeTec.Plugins
{
    public interface IPlugin
    {
        PluginConfig Initialise();
    }

    public interface IModule
    {
        void Initialise(ModulePackage _ide);
    }

    public class ModulePackage
    {
        internal ModulePackage(WindowManager _windowManager, object[] _params)
        {
            WindowManager = _windowManager;
            Params = _params ?? new object[0];
        }

        public WindowManager WindowManager { get; private set; }
        public object[] Params { get; private set; }
    }

    public class PluginConfig
    {
        internal class CommandInfo
        {
            public string Name;
            public string Input;
            public Type ModuleType;
        }

        public PluginConfig(string _name, string _description, bool _flag)
        {
        }

        internal List<CommandInfo> Commands { get; } = new List<CommandInfo>();

        public void AddCommand(string _command, string _input, string _description, string _category, Type _moduleType)
        {
            Commands.Add(new CommandInfo { Name = _command, Input = _input, ModuleType = _moduleType });
        }
    }

    /// <summary>
    /// The host's commands by name, and the keys bound to them.
    /// </summary>
    public static class Command
    {
        private static Dictionary<string, Action<object[]>> ms_commands = new Dictionary<string, Action<object[]>>();
        private static Dictionary<string, Action> ms_keys = new Dictionary<string, Action>();

        internal static void Reset()
        {
            ms_commands.Clear();
            ms_keys.Clear();
        }

        /// <summary>
        /// Keeps a plug-in's commands: each one constructs its module and initialises it.
        /// </summary>
        internal static void Register(PluginConfig _config)
        {
            foreach (PluginConfig.CommandInfo command in _config.Commands)
            {
                Type moduleType = command.ModuleType;
                ms_commands[command.Name] = (parameters) => StartModule(moduleType, parameters);
                string input = command.Input ?? string.Empty;
                if (input.StartsWith("key(") && input.EndsWith(")"))
                {
                    string name = command.Name;
                    ms_keys[NormaliseKeys(input.Substring(4, input.Length - 5))] = () => execute(name);
                }
            }
        }

        /// <summary>
        /// The module's [Function] methods become commands, bound to their [InputDefault] keys;
        /// a later module takes over keys an earlier one had.
        /// </summary>
        private static void StartModule(Type _moduleType, object[] _params)
        {
            IModule module = (IModule)Activator.CreateInstance(_moduleType, true);
            module.Initialise(new ModulePackage(WindowManager.Instance, _params));

            foreach (MethodInfo method in _moduleType.GetMethods(BindingFlags.Instance | BindingFlags.Public))
            {
                FunctionAttribute function = method.GetCustomAttribute<FunctionAttribute>();
                if (function != null)
                {
                    Action action = () => Invoke(method, module);
                    ms_commands[function.Name] = (parameters) => action();
                    InputDefaultAttribute input = method.GetCustomAttribute<InputDefaultAttribute>();
                    if (input != null)
                    {
                        ms_keys[NormaliseKeys(input.Keys)] = action;
                    }
                }
            }
        }

        private static void Invoke(MethodInfo _method, object _target)
        {
            try
            {
                _method.Invoke(_target, null);
            }
            catch (TargetInvocationException e)
            {
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
            }
        }

        public static void execute(string _command, params object[] _params)
        {
            Action<object[]> command;
            if (!ms_commands.TryGetValue(_command, out command))
            {
                throw new ArgumentException("no command " + _command);
            }
            command(_params);
        }

        /// <summary>
        /// Runs the command bound to the keys; false when none is.
        /// </summary>
        internal static bool PressKeys(string _keys)
        {
            Action action;
            if (!ms_keys.TryGetValue(NormaliseKeys(_keys), out action))
            {
                return false;
            }
            action();
            return true;
        }

        /// <summary>
        /// "shift+ctrl+n" and "CTRL+SHIFT+N" are the same keys.
        /// </summary>
        internal static string NormaliseKeys(string _keys)
        {
            string[] modifiers = { "CTRL", "ALT", "SHIFT" };
            List<string> parts = _keys.Split('+').Select(x => x.Trim().ToUpperInvariant()).ToList();
            return string.Join("+", modifiers.Where(parts.Contains).Concat(parts.Where(x => !modifiers.Contains(x))));
        }
    }
}
