// Stand-in for the user's keyboard, mouse and screen: one user action a line, acted out on the
// host's gadgets, and a text print of what the screen would show.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using OpenTK.Input;
using SolbeTec.FileAPI;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Plugins;
using SolbeTec.TextEditor;

namespace SolbeTec.App
{
    public static class Devices
    {
        private static eMouseButtons ms_buttons;

        /// <summary>
        /// Where "show" prints the screen.
        /// </summary>
        public static TextWriter Screen { get; set; } = Console.Out;

        /// <summary>
        /// Acts out one line (see host-standin.md for the actions), then runs one frame. Empty
        /// lines and lines starting with '#' are skipped. False when the action found nothing to
        /// act on.
        /// </summary>
        public static bool Perform(string _line)
        {
            string line = _line.Trim();
            if (line.Length == 0 || line.StartsWith("#"))
            {
                return true;
            }

            List<Match> words = Regex.Matches(line, "\"[^\"]*\"|\\S+").Cast<Match>().ToList();
            string verb = words[0].Value;
            bool done;
            switch (verb)
            {
                case "key":
                    done = words.Count == 2 && PressKeys(words[1].Value);
                    break;
                case "click":
                    done = words.Count == 2 && Click(words[1].Value);
                    break;
                case "type":
                    done = words.Count >= 2 && Type(words[1].Value, Rest(line, words, 2));
                    break;
                case "select":
                    done = words.Count >= 3 && Select(words[1].Value, Rest(line, words, 2));
                    break;
                case "drag":
                    done = words.Count >= 4 && Drag(Unquote(string.Join(" ", words.Skip(1).Take(words.Count - 3).Select(x => x.Value))), words[words.Count - 2].Value, words[words.Count - 1].Value);
                    break;
                case "drop":
                    done = words.Count == 5 && Drop(words[1].Value, Unquote(words[2].Value), Unquote(words[3].Value), words[4].Value);
                    break;
                case "mouse":
                    done = words.Count == 4 && Mouse(words[1].Value, words[2].Value, words[3].Value);
                    break;
                case "pick":
                    done = words.Count > 1;
                    if (done)
                    {
                        FileSystem.ms_picks.Enqueue(words.Skip(1).Select(x => Path.GetFullPath(Unquote(x.Value))).ToList());
                    }
                    break;
                case "show":
                    Show();
                    done = true;
                    break;
                default:
                    done = false;
                    break;
            }

            if (!done)
            {
                Console.Error.WriteLine("nothing to act on: " + line);
            }
            Host.RunFrame();
            return done;
        }

        private static string Unquote(string _text)
        {
            return _text.Length >= 2 && _text.StartsWith("\"") && _text.EndsWith("\"") ? _text.Substring(1, _text.Length - 2) : _text;
        }

        private static string Rest(string _line, List<Match> _words, int _index)
        {
            return _index < _words.Count ? Unquote(_line.Substring(_words[_index].Index).Trim()) : string.Empty;
        }

        //
        // Finding what the user points at
        //
        private static WindowManager Desktop
        {
            get { return WindowManager.Instance; }
        }

        /// <summary>
        /// Everything shown inside a gadget, context menus included, in screen order.
        /// </summary>
        private static List<GUIBase> Shown(GUIBase _gadget)
        {
            List<GUIBase> found = new List<GUIBase>();
            foreach (GUIBase child in _gadget.ShownChildren)
            {
                found.Add(child);
                found.AddRange(Shown(child));
            }
            if (_gadget.ContextMenu != null)
            {
                found.Add(_gadget.ContextMenu);
                found.AddRange(Shown(_gadget.ContextMenu));
            }
            return found;
        }

        /// <summary>
        /// The wanted gadget in the topmost open window that has one, the window itself included:
        /// by layout id, else the N-th wanted gadget ("ID:N") in the row of the label or menu entry
        /// captioned ID. Gadgets that ignore the mouse (those being edited) are not found.
        /// </summary>
        private static GUIBase Find(string _id, Func<GUIBase, bool> _wanted)
        {
            Func<GUIBase, bool> wanted = x => x.HandleMouseEvents && _wanted(x);
            string id = _id;
            int n = 1;
            Match numbered = Regex.Match(_id, "^(.+):([0-9]+)$");
            if (numbered.Success)
            {
                id = numbered.Groups[1].Value;
                n = int.Parse(numbered.Groups[2].Value);
            }

            foreach (Window window in Desktop.OpenWindows)
            {
                List<GUIBase> gadgets = new List<GUIBase> { window }.Concat(Shown(window)).ToList();
                GUIBase found = gadgets.Find(x => x.LayoutID != null && x.LayoutID.Name == _id && wanted(x));
                foreach (GUIBase caption in gadgets.Where(x => found == null && x is CaptionGadget && x.HandleMouseEvents && x.ShownText == id))
                {
                    List<GUIBase> row = wanted(caption) ? new List<GUIBase> { caption } : Shown(caption.parent).Where(wanted).ToList();
                    found = row.Count >= n ? row[n - 1] : null;
                }
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }

        /// <summary>
        /// A node of the trees by its text: exact, else the first that contains it.
        /// </summary>
        private static TreeViewNode FindNode(IEnumerable<TreeView> _trees, string _text)
        {
            List<TreeViewNode> nodes = _trees.SelectMany(x => Shown(x).OfType<TreeViewNode>()).ToList();
            return nodes.Find(x => x.ShownText == _text) ?? nodes.Find(x => x.ShownText.Contains(_text));
        }

        private static IEnumerable<TreeView> AllTrees()
        {
            return Desktop.OpenWindows.SelectMany(x => Shown(x).OfType<TreeView>()).Distinct();
        }

        //
        // The actions
        //
        private static bool PressKeys(string _keys)
        {
            if (Command.PressKeys(_keys))
            {
                return true;
            }

            List<string> parts = Command.NormaliseKeys(_keys).Split('+').ToList();
            Key key;
            if (!Enum.TryParse(parts.Last(), true, out key))
            {
                return false;
            }
            KeyModifiers modifiers = 0;
            modifiers |= parts.Contains("CTRL") ? KeyModifiers.Control : 0;
            modifiers |= parts.Contains("ALT") ? KeyModifiers.Alt : 0;
            modifiers |= parts.Contains("SHIFT") ? KeyModifiers.Shift : 0;

            for (GUIBase gadget = WindowManager.Focus; gadget != null; gadget = gadget.parent)
            {
                if (gadget.OnKeyDown != null && (bool)gadget.OnKeyDown.Throw(key, 0u, modifiers, false))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Clicks a button or menu entry, or the close button of the window the id names.
        /// </summary>
        private static bool Click(string _id)
        {
            GUIBase gadget = Find(_id, x => x is Button || x is MenuEntry || x is Window);
            Window window = gadget as Window;
            if (window != null && (window.Flags & eWindowFlags.Closeable) == 0)
            {
                return false;
            }
            if (window != null)
            {
                window.OnCloseButtonClick();
            }

            Button button = gadget as Button;
            if (button != null && button.OnButtonClick != null)
            {
                button.OnButtonClick.Throw();
            }

            MenuEntry entry = gadget as MenuEntry;
            if (entry != null)
            {
                // The menu opens, the entry is clicked if it is active, and the menu closes.
                ContextMenu menu = entry.parent as ContextMenu;
                if (menu != null && menu.OnActiveStateChange != null)
                {
                    menu.OnActiveStateChange.Throw(true);
                }
                if (!entry.Active)
                {
                    Console.Error.WriteLine(_id + " is inactive");
                }
                else
                {
                    if (entry.CheckBox != null)
                    {
                        entry.Checked = !entry.Checked;
                        if (entry.CheckBox.OnUpdated != null)
                        {
                            entry.CheckBox.OnUpdated.Throw(entry.Checked);
                        }
                    }
                    if (entry.OnButtonClick != null)
                    {
                        entry.OnButtonClick.Throw();
                    }
                }
                if (menu != null && menu.OnActiveStateChange != null)
                {
                    menu.OnActiveStateChange.Throw(false);
                }
            }
            return gadget != null;
        }

        private static bool Type(string _id, string _text)
        {
            TextBox box = Find(_id, x => x is TextBox) as TextBox;
            if (box != null)
            {
                return box.Type(_text);
            }

            foreach (TabControl tabs in Desktop.OpenWindows.SelectMany(x => Shown(x).OfType<TabControl>()))
            {
                TabItem tab = tabs.FindDocumentTab(_id);
                TextEditorPanel panel = tab != null ? tab.TabPanel as TextEditorPanel : null;
                if (panel != null)
                {
                    // Replaces the whole document at once and turns the two-character sequences \n
                    // and \t into a newline and a tab, whereas a user typing on a keyboard adds
                    // characters where the caret is.
                    panel.DocumentView.GetDocument().SetText(_text.Replace("\\n", "\n").Replace("\\t", "\t"));
                    return true;
                }
            }
            return false;
        }

        private static bool Select(string _id, string _caption)
        {
            GUIBase gadget = Find(_id, x => x is ListBox || x is ComboBox || x is TreeView);
            if (gadget is ListBox)
            {
                return ((ListBox)gadget).Choose(_caption);
            }
            if (gadget is ComboBox)
            {
                return ((ComboBox)gadget).Choose(_caption);
            }

            TreeView tree = gadget as TreeView;
            TreeViewNode node = tree != null ? FindNode(new[] { tree }, _caption) : null;
            if (node == null || !tree.Choose(node))
            {
                return false;
            }
            Desktop.SetFocus(tree, true);
            return true;
        }

        private static GUIBase EditArea()
        {
            return Find("edit_area", x => true);
        }

        private static bool Drag(string _caption, string _x, string _y)
        {
            GUIBase editArea = EditArea();
            TreeViewNode node = FindNode(AllTrees(), _caption);
            if (editArea == null || node == null || !node.AllowDrag || !MoveMouse(editArea, _x, _y))
            {
                return false;
            }

            // The accept check, one drag-over and the drop all happen at the single point given,
            // with no mouse movement between picking up and dropping, unlike a real drag, which
            // passes through the points in between.
            List<GUIBase> dragList = new List<GUIBase> { node };
            float x = WindowManager.MouseX;
            float y = WindowManager.MouseY;
            if (editArea.OnWillAcceptDragGadget == null || !(bool)editArea.OnWillAcceptDragGadget.Throw(dragList, x, y))
            {
                return false;
            }
            if (editArea.OnDragOver != null)
            {
                editArea.OnDragOver.Throw(dragList, x, y);
            }
            if (editArea.OnGadgetDropped != null)
            {
                editArea.OnGadgetDropped.Throw(dragList, x, y);
            }
            return true;
        }

        private static bool Drop(string _tree, string _caption, string _parent, string _index)
        {
            TreeView tree = Find(_tree, x => x is TreeView) as TreeView;
            int index;
            if (tree == null || !int.TryParse(_index, out index))
            {
                return false;
            }

            TreeView[] target = { tree };
            IEnumerable<TreeView> others = AllTrees().Where(x => x != tree);
            TreeViewNode node = FindNode(others, _caption) ?? FindNode(target, _caption);
            TreeViewNode parent = _parent == "-" ? tree.Root : FindNode(target, _parent);
            if (node == null || parent == null || !node.AllowDrag)
            {
                return false;
            }

            if (Shown(tree).Contains(node))
            {
                return tree.DropNode(node, parent, index);
            }
            tree.ReceiveGadget(node, parent, index);
            return true;
        }

        private static bool MoveMouse(GUIBase _editArea, string _x, string _y)
        {
            int x, y;
            if (!int.TryParse(_x, out x) || !int.TryParse(_y, out y))
            {
                return false;
            }
            Core.rect area = _editArea.AbsoluteContentRect;
            WindowManager.MouseX = (int)area.x + x;
            WindowManager.MouseY = (int)area.y + y;
            return true;
        }

        private static bool Mouse(string _kind, string _x, string _y)
        {
            GUIBase editArea = EditArea();
            if (editArea == null || !MoveMouse(editArea, _x, _y))
            {
                return false;
            }

            float x = WindowManager.MouseX;
            float y = WindowManager.MouseY;
            switch (_kind)
            {
                case "down":
                    // Down always presses the left button alone and up releases every button, so a
                    // right click or several buttons held together, which a real mouse allows,
                    // cannot be acted out.
                    ms_buttons = eMouseButtons.eLeft;
                    Desktop.SetFocus(editArea, true);
                    if (editArea.OnMouseDown != null)
                    {
                        editArea.OnMouseDown.Throw(x, y, ms_buttons);
                    }
                    return true;
                case "move":
                    if (editArea.OnMouseMove != null)
                    {
                        editArea.OnMouseMove.Throw(x, y, ms_buttons);
                    }
                    return true;
                case "up":
                    ms_buttons = 0;
                    if (editArea.OnMouseUp != null)
                    {
                        editArea.OnMouseUp.Throw(x, y, ms_buttons);
                    }
                    return true;
            }
            return false;
        }

        //
        // The screen
        //
        private static void Show()
        {
            foreach (TabItem tab in Desktop.DesktopTabs)
            {
                Screen.WriteLine("desktop tab \"" + tab.Caption + "\"");
            }
            if (Desktop.Cursor != null)
            {
                Screen.WriteLine("cursor \"" + Desktop.Cursor + "\"");
            }

            HashSet<ContextMenu> shownMenus = new HashSet<ContextMenu>();
            foreach (Window window in Desktop.DesktopWindows)
            {
                Print(window, 0, shownMenus);
            }
        }

        private static void Print(GUIBase _gadget, int _depth, HashSet<ContextMenu> _shownMenus)
        {
            string indent = new string(' ', _depth * 2);
            string line = indent + (_gadget is TreeViewNode ? "node" : _gadget.GetType().Name);
            if (_gadget.LayoutID != null)
            {
                line += " " + _gadget.LayoutID.Name;
            }
            if (!string.IsNullOrEmpty(_gadget.ShownText))
            {
                line += " \"" + _gadget.ShownText + "\"";
            }

            MenuEntry entry = _gadget as MenuEntry;
            if (entry != null)
            {
                line += (entry.CheckBox != null ? (entry.Checked ? " [x]" : " [ ]") : string.Empty) + (entry.Active ? string.Empty : " (inactive)");
            }
            GUIBase tree = _gadget is TreeViewNode ? _gadget.parent : null;
            while (tree != null && !(tree is TreeView))
            {
                tree = tree.parent;
            }
            if (tree != null && ((TreeView)tree).SelectedNode == _gadget)
            {
                line += " (selected)";
            }
            Screen.WriteLine(line);

            ListBox list = _gadget as ListBox ?? (_gadget is ComboBox ? ((ComboBox)_gadget).SelectionListBox : null);
            foreach (GUIBase item in list != null ? list.Items : new GUIBase[0])
            {
                Screen.WriteLine(indent + "  item \"" + item.ShownText + "\"" + (list.IsSelected(item) ? " (selected)" : string.Empty));
            }

            TabControl tabs = _gadget as TabControl;
            foreach (TabItem tab in tabs != null ? tabs.Tabs : new TabItem[0])
            {
                Screen.WriteLine(indent + "  tab \"" + tab.Name + "\"" + (tab == tabs.ActiveTab ? " (active)" : string.Empty));
                TextEditorPanel panel = tab.TabPanel as TextEditorPanel;
                foreach (string text in panel.DocumentView.GetDocument().GetText().Split('\n'))
                {
                    Screen.WriteLine(indent + "    | " + text.TrimEnd('\r'));
                }
            }

            if (_gadget.ContextMenu != null && _shownMenus.Add(_gadget.ContextMenu))
            {
                Print(_gadget.ContextMenu, _depth + 1, _shownMenus);
            }

            foreach (GUIBase child in _gadget.ShownChildren)
            {
                // A tree node's label is its text, already printed; other content is shown.
                if (!(_gadget is TreeViewNode && (child is Label || child is StackPanel)))
                {
                    Print(child, _depth + 1, _shownMenus);
                }
            }
        }
    }
}
