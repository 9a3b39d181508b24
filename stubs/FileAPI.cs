// Stand-in for the host IDE's file API: requests run at once on the calling thread, and the file
// dialogs are answered by the user's "pick" action.
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using Core.CoreOS.FileAPI;
using SolbeTec.Core.Utils;

namespace SolbeTec.FileAPI
{
    public delegate void FileSuccessCallback(object _result, object _userData);
    public delegate void FileErrorCallback(FileError _error, string _message, object _userData);
    public delegate void DirectoryEntriesCallback(IEnumerable<string> _entries, object _userData);

    public enum eFileMode
    {
        Truncate,
    }

    public interface IFileRequest
    {
        void wait();
        void done(FileSuccessCallback _success, FileErrorCallback _error = null);
        FileError Result { get; }
    }

    public interface IOpenFileDialog
    {
        string InitialDirectory { get; set; }
        bool MultiSelect { get; set; }
        List<Tuple<string, string>> Filters { get; }
        void ShowDialog(FileSuccessCallback _success, FileErrorCallback _error);
    }

    public interface ISaveFileDialog
    {
        string InitialDirectory { get; set; }
        string FileName { get; set; }
        List<Tuple<string, string>> Filters { get; }
        void ShowDialog(FileSuccessCallback _success, FileErrorCallback _error);
    }

    /// <summary>
    /// A request that has already run; callbacks attached later still fire.
    /// </summary>
    internal class FileRequest : IFileRequest
    {
        private object m_value;
        private string m_message;

        public FileRequest(Func<object> _operation)
        {
            try
            {
                m_value = _operation();
                Result = FileError.OK;
            }
            catch (Exception e) when (e is FileNotFoundException || e is DirectoryNotFoundException)
            {
                Result = FileError.PATH_NOT_FOUND;
                m_message = e.Message;
            }
            catch (Exception e) when (e is UnauthorizedAccessException || e is IOException || e is ArgumentException)
            {
                Result = FileError.NO_ACCESS;
                m_message = e.Message;
            }
            catch (Exception e) when (e is XmlException || e is Newtonsoft.Json.JsonException)
            {
                Result = FileError.INVALID_FORMAT;
                m_message = e.Message;
            }
        }

        public FileError Result { get; private set; }

        public void wait()
        {
        }

        public void done(FileSuccessCallback _success, FileErrorCallback _error = null)
        {
            if (Result == FileError.OK)
            {
                _success?.Invoke(m_value, null);
            }
            else
            {
                _error?.Invoke(Result, m_message, null);
            }
        }
    }

    internal class FileDialog : IOpenFileDialog, ISaveFileDialog
    {
        private bool m_save;

        public FileDialog(bool _save)
        {
            m_save = _save;
        }

        public string InitialDirectory { get; set; }
        public string FileName { get; set; }
        public bool MultiSelect { get; set; }
        public List<Tuple<string, string>> Filters { get; } = new List<Tuple<string, string>>();

        /// <summary>
        /// Answers with the paths of the user's next pick; with nothing picked the dialog is
        /// cancelled and neither callback runs.
        /// </summary>
        public void ShowDialog(FileSuccessCallback _success, FileErrorCallback _error)
        {
            if (FileSystem.ms_picks.Count == 0)
            {
                Console.Error.WriteLine("file dialog cancelled: nothing picked");
                return;
            }

            List<string> paths = FileSystem.ms_picks.Dequeue();
            _success(m_save || !MultiSelect ? (object)paths[0] : paths, null);
        }
    }

    public static class FileSystem
    {
        internal static Queue<List<string>> ms_picks = new Queue<List<string>>();

        /// <summary>
        /// Where bare file names (no folder part) are found: the host's resource folder.
        /// </summary>
        internal static string ResourceDirectory { get; set; } = AppContext.BaseDirectory;

        internal static string Resolve(string _filename)
        {
            return Path.GetFileName(_filename) == _filename ? Path.Combine(ResourceDirectory, _filename) : _filename;
        }

        internal static XmlDocument LoadXml(string _filename)
        {
            XmlReaderSettings settings = new XmlReaderSettings { IgnoreComments = true, IgnoreWhitespace = true, IgnoreProcessingInstructions = true };
            XmlDocument document = new XmlDocument();
            using (XmlReader reader = XmlReader.Create(Resolve(_filename), settings))
            {
                document.Load(reader);
            }
            return document;
        }

        public static IFileRequest ReadXML(string _filename, FileSuccessCallback _success, FileErrorCallback _error)
        {
            FileRequest request = new FileRequest(() => LoadXml(_filename));
            request.done(_success, _error);
            return request;
        }

        public static IFileRequest ReadJSON(string _filename)
        {
            return new FileRequest(() => JsonHelper.DeserializeObject(File.ReadAllText(Resolve(_filename))));
        }

        public static IFileRequest WriteText(string _filename, string _text, eFileMode _mode)
        {
            return new FileRequest(() => { File.WriteAllText(Resolve(_filename), _text); return null; });
        }

        public static IFileRequest WriteBinary(string _filename, byte[] _data, FileSuccessCallback _success, FileErrorCallback _error, eFileMode _mode)
        {
            FileRequest request = new FileRequest(() => { File.WriteAllBytes(Resolve(_filename), _data); return null; });
            request.done(_success, _error);
            return request;
        }

        public static IFileRequest GetDirectoryEntries(string _path, string _pattern, SearchOption _option, DirectoryEntriesCallback _callback)
        {
            FileRequest request = new FileRequest(() => Directory.GetFiles(_path, _pattern, _option));
            request.done((result, userdata) => _callback((string[])result, userdata));
            return request;
        }

        public static IFileRequest DirectoryExists(string _path)
        {
            return new FileRequest(() => Directory.Exists(_path) ? null : throw new DirectoryNotFoundException(_path));
        }

        public static IFileRequest CreateDirectory(string _path)
        {
            return new FileRequest(() => Directory.CreateDirectory(_path));
        }

        public static ISaveFileDialog SaveFileDialog()
        {
            return new FileDialog(true);
        }

        public static IOpenFileDialog OpenFileDialog()
        {
            return new FileDialog(false);
        }
    }
}
