// Stand-in for the host IDE's core libraries (SolbeTec.Core and friends): headless, no renderer.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using Newtonsoft.Json.Linq;

namespace Core.CoreOS.FileAPI
{
    public enum FileError
    {
        OK,
        NO_ACCESS,
        PATH_NOT_FOUND,
        INVALID_FORMAT,
    }
}

// Namespaces the plug-in imports without using anything from them; a namespace is only seen in
// another assembly when it holds a type.
namespace Graphics { internal static class Imported { } }
namespace SolbeTec.App.Utils { internal static class Imported { } }
namespace SolbeTec.Core.Graphics { internal static class Imported { } }
namespace SolbeTec.Core.Utils.FileAPI { internal static class Imported { } }

namespace SolbeTec.Core
{
    public class ipoint
    {
        public int x;
        public int y;
    }

    public struct irect
    {
        public int x;
        public int y;
        public int w;
        public int h;

        public irect(int _x, int _y, int _w, int _h)
        {
            x = _x;
            y = _y;
            w = _w;
            h = _h;
        }

        public override string ToString()
        {
            return "[" + x + ", " + y + ", " + w + ", " + h + "]";
        }
    }

    public class point
    {
        public float x;
        public float y;

        public point(float _x, float _y)
        {
            x = _x;
            y = _y;
        }
    }

    /// <summary>
    /// A float rectangle; the four-float constructor takes its edges (left, top, right, bottom).
    /// </summary>
    public class rect
    {
        public float x;
        public float y;
        public float w;
        public float h;

        public rect(float _left, float _top, float _right, float _bottom)
        {
            x = _left;
            y = _top;
            w = _right - _left;
            h = _bottom - _top;
        }

        public float left { get { return x; } }
        public float top { get { return y; } }
        public float right { get { return x + w; } }
        public float bottom { get { return y + h; } }

        public rect Clone()
        {
            return new rect(left, top, right, bottom);
        }

        public override bool Equals(object _obj)
        {
            rect other = _obj as rect;
            return other != null && other.x == x && other.y == y && other.w == w && other.h == h;
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(x, y, w, h);
        }
    }

    /// <summary>
    /// The operating system clipboard, kept in this process.
    /// </summary>
    public static class SystemClipboard
    {
        private static string ms_text;

        /// <summary>
        /// Keeps the text in a static field of this process and never sets _error, so, unlike the
        /// operating system clipboard, text set here never reaches other programs and text they
        /// copy is never read.
        /// </summary>
        public static void SetText(string _text, ref string _error)
        {
            ms_text = _text;
        }

        public static string GetText(ref string _error)
        {
            return ms_text;
        }
    }

    public static class YYDebug
    {
        public static void BreakDebugger()
        {
            if (System.Diagnostics.Debugger.IsAttached)
            {
                System.Diagnostics.Debugger.Break();
            }
        }
    }
}

namespace SolbeTec.Core.Utils.Serialisation
{
    [Flags]
    public enum eCSSFlags
    {
        Ignore = 1,
    }
}

namespace SolbeTec.Core.Utils
{
    public enum eLog
    {
        eERROR,
        WARNING,
        URGENT,
    }

    public static class Log
    {
        public static void WriteLine(eLog _level, string _format, params object[] _args)
        {
            string text = _args != null && _args.Length > 0 ? string.Format(_format, _args) : _format;
            Console.Error.WriteLine("[" + _level + "] " + text);
        }
    }

    /// <summary>
    /// A multicast event whose handlers are held strongly. Throw calls them in order and returns
    /// the last result; a handler may remove itself with RemoveThis while it runs.
    /// </summary>
    public class WeakEvent<T> where T : Delegate
    {
        private List<T> m_handlers = new List<T>();
        private T m_current;

        public static WeakEvent<T> operator +(WeakEvent<T> _event, T _handler)
        {
            WeakEvent<T> result = _event ?? new WeakEvent<T>();
            if (_handler != null)
            {
                result.m_handlers.Add(_handler);
            }
            return result;
        }

        public static WeakEvent<T> operator -(WeakEvent<T> _event, T _handler)
        {
            if (_event != null && _handler != null)
            {
                int index = _event.m_handlers.LastIndexOf(_handler);
                if (index >= 0)
                {
                    _event.m_handlers.RemoveAt(index);
                }
            }
            return _event;
        }

        public object Throw(params object[] _args)
        {
            object result = null;
            T previous = m_current;
            foreach (T handler in m_handlers.ToArray())
            {
                if (!m_handlers.Exists(x => ReferenceEquals(x, handler)))
                {
                    continue;
                }

                m_current = handler;
                try
                {
                    result = handler.DynamicInvoke(_args ?? new object[] { null });
                }
                catch (TargetInvocationException e)
                {
                    ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                }
                finally
                {
                    m_current = previous;
                }
            }
            return result;
        }

        public void RemoveThis()
        {
            int index = m_handlers.FindIndex(x => ReferenceEquals(x, m_current));
            if (index >= 0)
            {
                m_handlers.RemoveAt(index);
            }
        }
    }

    public class UniqueIDHelper<T>
    {
        public UniqueIDHelper(T _name, string _guid)
        {
            Name = _name;
            Guid = _guid ?? string.Empty;
        }

        public T Name { get; private set; }
        public string Guid { get; private set; }

        public override bool Equals(object _obj)
        {
            UniqueIDHelper<T> other = _obj as UniqueIDHelper<T>;
            return other != null && Equals(other.Name, Name) && other.Guid == Guid;
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(Name, Guid);
        }
    }

    public static class YoYoPath
    {
        public static char DirectorySeparatorChar { get { return Path.DirectorySeparatorChar; } }

        public static string GetFileName(string _path)
        {
            return Path.GetFileName(_path);
        }

        public static string GetExtension(string _path)
        {
            return Path.GetExtension(_path);
        }

        public static string GetDirectoryName(string _path)
        {
            return Path.GetDirectoryName(_path) ?? string.Empty;
        }

        /// <summary>
        /// Joins the parts with one separator between each, so a later part that starts with a
        /// separator stays below the earlier ones.
        /// </summary>
        public static string Combine(params string[] _parts)
        {
            string result = string.Empty;
            foreach (string part in _parts)
            {
                if (string.IsNullOrEmpty(part))
                {
                    continue;
                }
                result = result.Length == 0 ? part : result.TrimEnd('/', '\\') + DirectorySeparatorChar + part.TrimStart('/', '\\');
            }
            return result;
        }
    }

    /// <summary>
    /// Relaxed JSON (unquoted keys, single quotes) read into plain values: dictionaries, lists,
    /// strings, longs, doubles and bools.
    /// </summary>
    public static class JsonHelper
    {
        public static Dictionary<string, object> DeserializeObject(string _json)
        {
            return (Dictionary<string, object>)ToPlain(JObject.Parse(_json));
        }

        internal static object Parse(string _json)
        {
            return ToPlain(JToken.Parse(_json));
        }

        private static object ToPlain(JToken _token)
        {
            switch (_token.Type)
            {
                case JTokenType.Object:
                    Dictionary<string, object> dictionary = new Dictionary<string, object>();
                    foreach (JProperty property in ((JObject)_token).Properties())
                    {
                        dictionary[property.Name] = ToPlain(property.Value);
                    }
                    return dictionary;
                case JTokenType.Array:
                    return _token.Select(ToPlain).ToList();
                case JTokenType.Null:
                case JTokenType.Undefined:
                    return null;
                default:
                    return ((JValue)_token).Value;
            }
        }
    }

    /// <summary>
    /// String tables, one JSON file a language in the resource folder's Languages/ (key to text,
    /// with "LanguageName" as the display name).
    /// </summary>
    public static class Language
    {
        private const string NameKey = "LanguageName";
        private static SortedDictionary<string, Dictionary<string, object>> ms_languages = new SortedDictionary<string, Dictionary<string, object>>();
        private static Dictionary<string, object> ms_current = new Dictionary<string, object>();

        internal static void Load(string _folder)
        {
            ms_languages.Clear();
            if (Directory.Exists(_folder))
            {
                foreach (string file in Directory.GetFiles(_folder, "*.json"))
                {
                    ms_languages[Path.GetFileNameWithoutExtension(file)] = JsonHelper.DeserializeObject(File.ReadAllText(file));
                }
            }
            ms_current = ms_languages.Count > 0 ? ms_languages.Values.First() : new Dictionary<string, object>();
            Select("english");
        }

        public static string GetString(string _key, params object[] _args)
        {
            object text;
            if (_key == null || !ms_current.TryGetValue(_key, out text) || text == null)
            {
                return _key ?? string.Empty;
            }

            try
            {
                return _args != null && _args.Length > 0 ? string.Format(text.ToString(), _args) : text.ToString();
            }
            catch (FormatException)
            {
                return text.ToString();
            }
        }

        public static List<KeyValuePair<string, string>> GetLanguages()
        {
            return ms_languages.Select(x => new KeyValuePair<string, string>(x.Key, x.Value.TryGetValue(NameKey, out object name) ? name.ToString() : x.Key)).ToList();
        }

        public static void Select(string _language)
        {
            Dictionary<string, object> strings;
            if (_language != null && ms_languages.TryGetValue(_language, out strings))
            {
                ms_current = strings;
            }
        }
    }

    /// <summary>
    /// The images that frames and gadgets name, read from disk; nothing is decoded or drawn.
    /// </summary>
    public static class ImageManager
    {
        private static Dictionary<string, byte[]> ms_images = new Dictionary<string, byte[]>();

        internal static void Clear()
        {
            ms_images.Clear();
        }

        internal static void Load(string _path)
        {
            if (!string.IsNullOrEmpty(_path) && !ms_images.ContainsKey(_path))
            {
                ms_images[_path] = Read(_path);
            }
        }

        /// <summary>
        /// The bytes of a held image file, or null when it is missing.
        /// </summary>
        public static byte[] GetImage(string _path)
        {
            byte[] data;
            ms_images.TryGetValue(_path, out data);
            return data;
        }

        public static void ReloadAll()
        {
            foreach (string path in ms_images.Keys.ToList())
            {
                ms_images[path] = Read(path);
            }
        }

        private static byte[] Read(string _path)
        {
            return File.Exists(_path) ? File.ReadAllBytes(_path) : null;
        }
    }
}

namespace SolbeTec.Graphics
{
    public enum eColour : uint
    {
        eWhite = 0xFFFFFFFF,
    }

    /// <summary>
    /// A packed colour; a Value of 0 draws nothing. Its text form is "#AARRGGBB".
    /// </summary>
    public class Colour
    {
        public Colour(eColour _colour)
        {
            Value = (uint)_colour;
        }

        public Colour(uint _value)
        {
            Value = _value;
        }

        public uint Value { get; private set; }

        internal static Colour Parse(string _text)
        {
            return new Colour(uint.Parse(_text.Trim().TrimStart('#'), NumberStyles.HexNumber, CultureInfo.InvariantCulture));
        }
    }
}
