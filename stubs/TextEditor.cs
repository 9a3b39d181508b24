// Stand-in for the host IDE's text editor: a document of plain text behind a panel, no view.
using SolbeTec.GUI;

namespace SolbeTec.TextEditor
{
    public class TextEditorSettings
    {
    }

    public static class TextEditorManager
    {
        public static TextEditorSettings DialogEditorSettings { get; } = new TextEditorSettings();
    }

    public class TextDocument
    {
        private string m_text;

        internal TextDocument(string _text)
        {
            m_text = _text ?? string.Empty;
        }

        public string GetText()
        {
            return m_text;
        }

        public void SetText(string _text)
        {
            m_text = _text ?? string.Empty;
        }
    }

    public class TextDocumentView
    {
        private TextDocument m_document;

        internal TextDocumentView(TextDocument _document)
        {
            m_document = _document;
        }

        public TextDocument GetDocument()
        {
            return m_document;
        }
    }

    public class TextEditorPanel : GUIBase
    {
        public TextEditorPanel(string _text)
        {
            DocumentView = new TextDocumentView(new TextDocument(_text));
        }

        public TextDocumentView DocumentView { get; private set; }
    }
}
