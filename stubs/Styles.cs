// Stand-in for the host IDE's style system: named styles read from JSON files, applied to [CSS]
// properties by reflection, and the text forms that layout XML uses for property values.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using SolbeTec.Core;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Serialisation;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Layout;
using SolbeTec.Graphics;

namespace SolbeTec.GUI.Styles
{
    public enum eCSSMode
    {
        eMode_Normal,
        eMode_Polled,
        ePropertyNoSave,
    }

    /// <summary>
    /// Marks a style-able property: its style and layout XML name, and how it is kept.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class CSS : Attribute
    {
        public CSS(string _name, string _description, eCSSMode _mode = eCSSMode.eMode_Normal)
        {
            name = _name;
            mode = _mode;
        }

        public string name { get; private set; }
        public eCSSMode mode { get; private set; }
    }

    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public class CSSFlags : Attribute
    {
        [Flags]
        public enum Type
        {
            PossibleStyle = 1,
            Container = 2,
        }

        public CSSFlags(eCSSFlags _flags)
        {
            Ignore = (_flags & eCSSFlags.Ignore) != 0;
        }

        public CSSFlags(Type _flags)
        {
            Flags = _flags;
        }

        public Type Flags { get; private set; }

        /// <summary>
        /// The style system leaves the property alone when it applies a style.
        /// </summary>
        internal bool Ignore { get; private set; }
    }

    /// <summary>
    /// Something a style applies to: every gadget is one.
    /// </summary>
    public class GUIStyle
    {
        private string m_styleName = string.Empty;

        [CSSFlags(CSSFlags.Type.PossibleStyle)]
        public string StyleName
        {
            get { return m_styleName; }
            set { Set(value); }
        }

        public virtual void Set(string _name)
        {
            m_styleName = _name ?? string.Empty;
            StyleManager.Set(this, m_styleName);
        }
    }

    public static class StyleManager
    {
        public class StyleValue
        {
            public StyleValue(string _name, object _value)
            {
                Name = _name;
                Value = _value;
            }

            public string Name { get; private set; }
            public object Value { get; private set; }
        }

        private static Dictionary<string, List<StyleValue>> ms_styles = new Dictionary<string, List<StyleValue>>();
        private static string ms_userCacheDirectory;

        /// <summary>
        /// The folder that style image names are relative to.
        /// </summary>
        public static string DefaultPath { get; internal set; } = AppContext.BaseDirectory;

        public static string DefaultStyleDirectory { get; internal set; } = Path.Combine(AppContext.BaseDirectory, "Styles");

        /// <summary>
        /// A setting: the SOLBETEC_USER_CACHE environment variable, else a folder under the user's
        /// local application data.
        /// </summary>
        public static string DefaultUserCacheDirectory
        {
            get { return ms_userCacheDirectory ?? Environment.GetEnvironmentVariable("SOLBETEC_USER_CACHE") ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SolbeTec"); }
            set { ms_userCacheDirectory = value; }
        }

        /// <summary>
        /// Reads every style file of the style folder, then the user cache's Modified copies; a
        /// later file's style replaces an earlier one of the same name.
        /// </summary>
        internal static void Load()
        {
            ms_styles.Clear();
            foreach (string folder in new[] { DefaultStyleDirectory, Path.Combine(DefaultUserCacheDirectory, "Modified") })
            {
                if (Directory.Exists(folder))
                {
                    foreach (string file in Directory.GetFiles(folder, "*.json", SearchOption.AllDirectories).OrderBy(x => x, StringComparer.Ordinal))
                    {
                        foreach (KeyValuePair<string, object> style in JsonHelper.DeserializeObject(File.ReadAllText(file)))
                        {
                            Dictionary<string, object> values = style.Value as Dictionary<string, object> ?? new Dictionary<string, object>();
                            SetStyleDictionary(style.Key, values.Select(x => new StyleValue(x.Key, x.Value)).ToList());
                        }
                    }
                }
            }
        }

        public static object GetStyleDictionary(string _stylename)
        {
            List<StyleValue> values;
            ms_styles.TryGetValue(_stylename ?? string.Empty, out values);
            return values;
        }

        public static void SetStyleDictionary(string _stylename, List<StyleValue> _values)
        {
            ms_styles[_stylename] = _values;
        }

        public static void Set(object _target, string _stylename)
        {
            List<StyleValue> values = GetStyleDictionary(_stylename) as List<StyleValue>;
            if (values != null)
            {
                Set(_target, values, false);
            }
        }

        /// <summary>
        /// Puts each value into the target's [CSS] property of that name; names the target does
        /// not have, and values that do not read as the property's type, are left out.
        /// </summary>
        public static void Set(object _target, List<StyleValue> _values, bool _explicit)
        {
            Dictionary<string, PropertyInfo> properties = CSSProperties(_target.GetType()).ToDictionary(x => x.GetCustomAttribute<CSS>().name);
            foreach (StyleValue value in _values)
            {
                PropertyInfo property;
                if (properties.TryGetValue(value.Name, out property))
                {
                    CSSFlags flags = property.GetCustomAttribute<CSSFlags>();
                    if (flags == null || !flags.Ignore)
                    {
                        try
                        {
                            property.SetValue(_target, Convert(value.Value, property.PropertyType));
                        }
                        catch (Exception e) when (e is FormatException || e is ArgumentException || e is InvalidCastException || e is OverflowException || e is Newtonsoft.Json.JsonException)
                        {
                            Log.WriteLine(eLog.WARNING, "{0} is not a value for {1}", value.Value, value.Name);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Every [CSS] property of a type with a getter and a setter, each name once, base classes
        /// first.
        /// </summary>
        internal static IEnumerable<PropertyInfo> CSSProperties(System.Type _type)
        {
            HashSet<string> names = new HashSet<string>();
            List<System.Type> chain = new List<System.Type>();
            for (System.Type type = _type; type != null; type = type.BaseType)
            {
                chain.Insert(0, type);
            }
            foreach (System.Type type in chain)
            {
                foreach (PropertyInfo property in type.GetProperties(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    CSS css = property.GetCustomAttribute<CSS>();
                    if (css != null && property.CanRead && property.CanWrite && names.Add(css.name))
                    {
                        yield return property;
                    }
                }
            }
        }

        /// <summary>
        /// Reads attribute text or a JSON value as the given type.
        /// </summary>
        internal static object Convert(object _value, System.Type _type)
        {
            string text = _value as string;
            if (_value == null || (text != null && text.Trim().Length == 0 && _type != typeof(string)))
            {
                return _type.IsValueType ? Activator.CreateInstance(_type) : null;
            }
            if (_type.IsInstanceOfType(_value))
            {
                return _value;
            }
            if (_type.IsArray || _type == typeof(irect))
            {
                IList list = text != null ? (IList)JsonHelper.Parse(text) : (IList)_value;
                if (_type == typeof(irect))
                {
                    int[] edges = (int[])Convert(list, typeof(int[]));
                    return new irect(edges[0], edges[1], edges[2], edges[3]);
                }
                System.Type element = _type.GetElementType();
                Array array = Array.CreateInstance(element, list.Count);
                for (int i = 0; i < list.Count; ++i)
                {
                    array.SetValue(Convert(list[i], element), i);
                }
                return array;
            }
            if (_type == typeof(string))
            {
                return _value is IEnumerable ? Newtonsoft.Json.JsonConvert.SerializeObject(_value) : System.Convert.ToString(_value, CultureInfo.InvariantCulture);
            }
            if (_type.IsEnum)
            {
                return text != null ? Enum.Parse(_type, text, true) : Enum.ToObject(_type, _value);
            }
            if (_type == typeof(GUIAlignmentInput))
            {
                return GUIAlignmentInput.Parse(text ?? System.Convert.ToString(_value, CultureInfo.InvariantCulture));
            }
            if (_type == typeof(GridLayout))
            {
                return GridLayout.Parse(text ?? System.Convert.ToString(_value, CultureInfo.InvariantCulture));
            }
            if (_type == typeof(Colour))
            {
                return text != null ? Colour.Parse(text) : new Colour(System.Convert.ToUInt32(_value));
            }
            return System.Convert.ChangeType(text != null ? text.Trim() : _value, _type, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// A property value as layout XML writes it: numbers in invariant culture, bools as
        /// True/False, enums by name, arrays as [a, b] with text entries quoted, null as empty.
        /// </summary>
        internal static string ToAttributeText(object _value, bool _quoteText = false)
        {
            if (_value == null)
            {
                return string.Empty;
            }
            if (_value is Array)
            {
                return "[" + string.Join(", ", ((Array)_value).Cast<object>().Select(x => ToAttributeText(x, true))) + "]";
            }
            string text = _value is IFormattable ? ((IFormattable)_value).ToString(null, CultureInfo.InvariantCulture) : _value.ToString();
            bool quote = _quoteText && (_value is string || _value is GridLayout || _value is GUIAlignmentInput || _value is Enum);
            return quote ? "'" + text + "'" : text;
        }
    }
}
