/*
 * Shows the styles used by a selected gadget as editable text tabs, one tab per style name, and
 * writes edited styles back into JSON files. Construction scans the default style folder so that
 * m_stylefilenames maps each style name to the file it came from. UpdateStyleEditor then opens and
 * closes tabs to match the style names that reflection finds on the gadget. Saving parses each tab
 * into StyleValue lists, resolves a target file per style (asking through a dialog when none is
 * known), groups styles by file, then reads each file, merges untouched styles with the tab text
 * and writes the result. OnStyleSaved listeners get the parsed values after all writes have been
 * waited on.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Diagnostics;
using SolbeTec.Core;
using SolbeTec.GUI;
using SolbeTec.FileAPI;
using SolbeTec.Core.Graphics;
using SolbeTec.Core.Utils.FileAPI;
using SolbeTec.GUI.Styles;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.Documents;
using SolbeTec.GUI.Layout;
using SolbeTec.Core.Utils;
using SolbeTec.TextEditor;
using FileError = global::Core.CoreOS.FileAPI.FileError;

namespace SolbeTec.Plugins.DialogEditor
{
	internal class StyleEditor
	{
		/// <summary>
		/// Folder name for edited copies. The folder scan skips it as a style source, and saved
		/// cache files go into a subfolder of this name.
		/// </summary>
		private const string DefaultModifiedStyleDirectory = "Modified";

		/// <summary>
		/// Maps each open style tab to the style name it shows. UpdateStyleEditor keeps it in step
		/// with the tab control, and every save and revert finds its style through it.
		/// </summary>
		private Dictionary<TabItem, string> m_styletabs = new Dictionary<TabItem, string>();

		private TabControl m_styleeditor;
		private ModulePackage m_ide;
		private Window m_editorWindow;
		/// <summary>
		/// Style name to the JSON file holding it. The folder scan lets the first file that claims
		/// a name keep it, while the save dialogs overwrite entries.
		/// </summary>
		private Dictionary<string, string> m_stylefilenames = new Dictionary<string, string>();
		private LayoutHierarchy m_hierarchy;
		
		/// <summary>
		/// Menu entries that are enabled only while at least one style tab is open.
		/// </summary>
		private List<MenuEntry> m_stylemenuentries = new List<MenuEntry>();
		
		/// <summary>
		/// Raised by SaveStylesToFile with the parsed style values, keyed by style name, once every
		/// read and write request has been waited on.
		/// </summary>
		public WeakEvent<StyleSavedCallback> OnStyleSaved;
		
		//=========================================================================================
		//== Initialisation 
		
		public StyleEditor(Window _parentWindow, LayoutHierarchy _hierarchy, MenuBar _menubar, ModulePackage _ide)
		{
			m_ide = _ide;
			m_editorWindow = _parentWindow;
			m_styleeditor = _parentWindow.FindGadget("style_editor", true) as TabControl;
			m_hierarchy = _hierarchy;
			
			AttachStyleManagementOptions(_menubar, _parentWindow);
			// The scan blocks until every JSON file is read, so the name-to-file map is complete
			// before the first save.
			ProcessStyleFolder(GetDefaultStyleDirectory(), m_editorWindow);
		}
		
		/// <summary>
		/// A null gadget closes every tab. Otherwise it closes tabs whose style is no longer found,
		/// opens tabs for new names, and activates the gadget's own style tab. Finally, the menu
		/// entries are enabled exactly when tabs remain.
		/// </summary>
		public void UpdateStyleEditor(GUIBase _gadget, LayoutID _layoutid)
		{
			if (_gadget != null)
			{
				var activestyle = _gadget.StyleName;
				var gadgetref = DialogEditorGadgetRef.GetRef(_gadget);
				// Passing the gadget's own ref as the parent ref limits the walk to the gadget
				// itself and its direct, non-hierarchy children.
				var newtabs = FindSubStyles(_gadget, gadgetref, _layoutid);
				
				var tabsToClose = new List<TabItem>();
				foreach (var tab in m_styletabs)
				{
					if (!newtabs.Contains(tab.Value))
					{
						tabsToClose.Add(tab.Key);
					}
				}
				foreach (var tab in tabsToClose)
				{
					m_styleeditor.CloseTab(tab);
					m_styletabs.Remove(tab);
				}
				foreach (var stylename in newtabs)
				{
					// The name list may hold duplicates. Looking up the tab by its caption, name
					// plus ".style", opens only one tab per name, and empty names get none.
					if (stylename!=string.Empty && m_styleeditor.FindDocumentTab(stylename + ".style")==null)
					{
						DocumentTabItem tab = m_styleeditor.AddTextDocumentTab(stylename + ".style", StyleToString(stylename), TextEditorManager.DialogEditorSettings, false, false, true);
						tab.EnableTabTransfer(false);						
						m_styletabs.Add(tab, stylename);
					}				
				}
				
				if (!string.IsNullOrEmpty(activestyle) && m_styletabs.Count > 0)
				{
					// FirstOrDefault on a dictionary yields a default pair with a null Key when no
					// tab matches, which is what the null test catches.
					var activeTab = m_styletabs.FirstOrDefault(x => x.Value == activestyle); 
					if (activeTab.Key != null)
					{
						m_styleeditor.ActivateTab(activeTab.Key);
					}
				}
			}
			else
			{
				m_styleeditor.CloseAllTabs();
				m_styletabs.Clear();
			}
			
			bool enable = m_styletabs.Count>0;
			foreach(var m in m_stylemenuentries)
			{
				m.Active = enable;
			}

		}
		
		/// <summary>
		/// Takes the same name-to-values shape that SaveStylesToFile passes to OnStyleSaved,
		/// handing each entry to StyleManager.SetStyleDictionary.
		/// </summary>
		public void UpdateStyleManager(Dictionary<string, List<StyleManager.StyleValue> > _newstyles)
		{
			foreach (var s in _newstyles)
			{
				StyleManager.SetStyleDictionary(s.Key, s.Value);
			}
		}
		
		/// <summary>
		/// Walks an object recursively. It collects the values of string properties flagged
		/// PossibleStyle and descends into properties and fields flagged Container and into the
		/// elements of any IEnumerable. A null object yields an empty list, and the result may
		/// repeat names.
		/// </summary>
		protected List<string> FindSubStyles(object _obj, DialogEditorGadgetRef _parentRef, LayoutID _layoutid)
		{
			List<string> substyles = new List<string>();
			if (_obj != null)
			{
				GUIBase gadget = _obj as GUIBase;
				var gadgetRef = DialogEditorGadgetRef.GetRef(gadget);
				
				// Because && binds tighter than ||, the walk goes on in three cases: the top
				// gadget itself, any object that is not a GUIBase, or a gadget outside the
				// hierarchy whose hierarchy parent is the top gadget. Only in the third case must
				// the owner layout also be null or have the given layout ID.
				if (_parentRef == gadgetRef || gadget == null || (!m_hierarchy.Contains(gadget) && m_hierarchy.FindParent(gadgetRef) == _parentRef ) && (gadget.OwnerLayout == null || gadget.OwnerLayout.LayoutID == _layoutid))
				{
					var ie = _obj as IEnumerable;
					if (ie != null)
					{
						foreach (var subvalue in ie)
						{
							substyles.AddRange(FindSubStyles(subvalue, _parentRef, _layoutid));
						}
					}
					else
					{
						// DeclaredOnly, together with the base-type loop below, reads each class
						// level's own members once. It also reaches private members of base
						// classes, which a single GetProperties call on the derived type would not
						// return.
						var bindingFlags = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.DeclaredOnly;
						var objectType = _obj.GetType();
						
						do
						{
							var properties = objectType.GetProperties(bindingFlags);
							var fields = objectType.GetFields(bindingFlags);
						
							foreach (var p in properties)
							{
								var flags = p.GetCustomAttribute<CSSFlags>();
								if (flags != null)
								{
									// A string property flagged PossibleStyle takes this branch
									// even if it is also flagged Container. A non-string property
									// with only PossibleStyle is ignored.
									if (p.PropertyType == typeof(string) && (flags.Flags & CSSFlags.Type.PossibleStyle) != 0)
									{
										string subvalue = (string)p.GetMethod.Invoke(_obj, null);
										// Unset (null) and empty names are no styles.
										if (!string.IsNullOrEmpty(subvalue))
										{
											substyles.Add(subvalue);
										}
									}
									else if ((flags.Flags & CSSFlags.Type.Container) != 0)
									{
										var subobj = p.GetMethod.Invoke(_obj, null);
										substyles.AddRange(FindSubStyles(subobj, _parentRef, _layoutid));
									}
								}
							}
							// Fields are only ever descended into. A field flagged PossibleStyle
							// alone adds no name.
							foreach (var f in fields)
							{
								var flags = f.GetCustomAttribute<CSSFlags>();
								if (flags != null)
								{
									if ((flags.Flags & CSSFlags.Type.Container) != 0)
									{
										var subobj = f.GetValue(_obj);
										substyles.AddRange(FindSubStyles(subobj, _parentRef, _layoutid));
									}
								}
							}
							objectType = objectType.BaseType;
						}
						while(objectType != null && objectType != typeof(object));
					}
				}
			}
			return substyles;
		}
		
		/// <summary>
		/// If StyleManager has nothing for the name, the result is the bare header with empty
		/// braces, for example "a": { and a closing brace on the next line.
		/// </summary>
		protected string StyleToString(string _stylename)
		{
			var structure = StyleManager.GetStyleDictionary(_stylename);
			return StyleToString(structure, _stylename);
		}
		
		/// <summary>
		/// Produces the quoted name, a colon and a braced body with one pair per line and unquoted
		/// keys. For example, a list holding Color = 3 under "btn" gives "btn": {, then a tab and
		/// Color: 3, then }. Values of any other type than the two collections give an empty body.
		/// </summary>
		protected string StyleToString(object _style, string _stylename)
		{
			string tabcontent = "\"" + _stylename + "\": {\n";
			if(_style!=null)
			{
				var valuelist = _style as List<StyleManager.StyleValue>;
				var valuedict = _style as Dictionary<string, object>;
				if (valuelist != null)
				{
					tabcontent += StyleListToString(valuelist);
				}
				else if (valuedict != null)
				{
					tabcontent += StyleDictionaryToString(valuedict);
				}
			}
			tabcontent += "\n}";
			return tabcontent;
		}
		
		protected string StyleListToString(List<StyleManager.StyleValue> _list)
		{
			string liststr = string.Empty;
			bool first=true;
			foreach (var p in _list)
			{
				liststr += PairToString(p.Name, p.Value, first);
				first = false;
			}
			return liststr;
		}
		
		protected string StyleDictionaryToString(Dictionary<string, object> _dict)
		{
			string dictstr = string.Empty;
			bool first=true;
			foreach (var p in _dict)
			{
				dictstr += PairToString(p.Key, p.Value, first);
				first = false;
			}
			return dictstr;
		}
		
		protected string PairToString(string _key, object _value, bool _first)
		{
			// The separator goes before every pair but the first, so no comma trails the last
			// pair.
			string pairstr = (_first)?string.Empty:", \n";
			pairstr += "\t"+_key + ": " + ValueToString(_value);
			return pairstr;
		}
		
		protected string ValueToString(object _value)
		{
			string valuestr = string.Empty;
			var ilist = _value as IList;
			if (ilist != null)
			{
				// Lists under 9 items stay on one line. Longer ones break into rows of
				// ceil(sqrt(count)) items: 10 items give a width of 4 and rows of 4, 4 and 2, and
				// 9 items give three rows of 3.
				int wrapper = (ilist.Count < 9) ? int.MaxValue : (int)Math.Ceiling(Math.Sqrt(ilist.Count));
				int i=0;
				valuestr += "[";
				if (wrapper < int.MaxValue)
				{
					valuestr += "\n\t\t\t\t";
				}
				bool first =true;
				foreach (var v in ilist)
				{
					if (!first)
					{
						valuestr += ", ";
					}
					first = false;
					
					// The break is added after the ", " separator, so each comma ends the previous
					// row.
					if (i >= wrapper)
					{
						valuestr += "\n\t\t\t\t";
						i = 0;
					}
					i++;
					
					valuestr += ValueToString(v);
				}
				if (wrapper < int.MaxValue)
				{
					valuestr += "\n\t\t\t";
				}
				valuestr += "]";
			}
			else if (_value is Dictionary<string, object>)
			{
				string dictstr = StyleDictionaryToString(_value as Dictionary<string, object>);
				// The nested pairs already start with one tab. Replacing each newline adds three
				// more, so nested lines sit one level deeper than the outer pairs.
				valuestr += "{\n\t\t\t" + dictstr.Replace("\n","\n\t\t\t") +"\n\t\t\t}";
			}
			else if (_value is string)
			{
				valuestr += "\"" + _value.ToString() + "\"";
			}
			else if (_value != null)
			{
				var type = _value.GetType();
				var typecode = Type.GetTypeCode(type);
				
				// Numeric types from Int16 to Decimal are written bare, in invariant culture; enums,
				// bool, char and other types are quoted. For example 3 gives 3, and true gives "true".
				bool isQuoted = type.IsEnum || !(typecode>=TypeCode.Int16 && typecode<=TypeCode.Decimal);
				string strValue = Convert.ToString(_value, System.Globalization.CultureInfo.InvariantCulture);
				// A value whose invariant text is wrapped in [ ] or { } is written bare whatever
				// its type. Byte and SByte lie below Int16 in TypeCode order, so they count as
				// quoted. The quoted form uses ToString() rather than the invariant text.
				isQuoted &= (!strValue.StartsWith("[") || !strValue.EndsWith("]")) && (!strValue.StartsWith("{") || (!strValue.EndsWith("}")));
				if (!isQuoted)
				{
					valuestr += strValue;
				}
				else
				{
					valuestr += "\"" + _value.ToString() + "\"";
				}
			}
			else
			{
				valuestr += "null";
			}
			return valuestr;
		}
		
		/// <summary>
		/// A missing entry is skipped. Attached entries start disabled until UpdateStyleEditor
		/// finds open tabs.
		/// </summary>
		protected void AttachMenuCallback(MenuEntry _entry, ButtonClick _callback)
		{
			if (_entry != null)
			{
				_entry.OnButtonClick += _callback;
				_entry.Active = false;
				m_stylemenuentries.Add(_entry);
			}
		}
		
		protected void AttachStyleManagementOptions(MenuBar _menubar, Window _parentWindow)
		{
			if (_menubar != null)
			{
				AttachMenuCallback(_menubar.RetrieveMenuEntry ("menu_save_style", true), SaveActiveStyle);
				AttachMenuCallback(_menubar.RetrieveMenuEntry ("menu_save_all_styles", true), SaveAllStyles);				
				AttachMenuCallback(_menubar.RetrieveMenuEntry ("menu_save_style_as", true), SaveActiveStyleAs);
	
				AttachMenuCallback(_menubar.RetrieveMenuEntry ("menu_revert_style", true), RevertActiveStyle);
				AttachMenuCallback(_menubar.RetrieveMenuEntry ("menu_revert_all_styles", true), RevertAllStyles);
				
				AttachMenuCallback(_menubar.RetrieveMenuEntry ("menu_revert_style_to_original", true), RevertActiveStyleToOriginal);
				AttachMenuCallback(_menubar.RetrieveMenuEntry ("menu_revert_all_styles_to_original", true), RevertAllStylesToOriginal);
			}
			
			// These buttons are not added to m_stylemenuentries, so the tab count never enables or
			// disables them.
			if (_parentWindow != null)
			{
				Button saveButton = _parentWindow.FindGadget("save_style_button", true) as Button;
				Button saveAllButton = _parentWindow.FindGadget("save_all_styles_button", true) as Button;
				
				if (saveButton != null)
				{
					saveButton.OnButtonClick += SaveActiveStyle;
				}
				if (saveAllButton != null)
				{
					saveAllButton.OnButtonClick += SaveAllStyles;
				}
			}
		}

		//=========================================================================================
		//== Style File Reversion 
		
		protected void RevertActiveStyle()
		{
			string stylename;
			// Discards the edits in the active tab by rebuilding its text from the style as
			// StyleManager now holds it.
			if (m_styletabs.TryGetValue(m_styleeditor.ActiveTab, out stylename))
			{
				var tabpanel = m_styleeditor.ActiveTab.TabPanel as TextEditorPanel;
				tabpanel.DocumentView.GetDocument().SetText(StyleToString(stylename));
				tabpanel.RequireRender = true;
			}
		}
		
		protected void RevertAllStyles()
		{
			foreach(var tab in m_styletabs)
			{
				var tabpanel = tab.Key.TabPanel as TextEditorPanel;
				tabpanel.DocumentView.GetDocument().SetText(StyleToString(tab.Value));
				tabpanel.RequireRender = true;
			}
		}
		
		/// <summary>
		/// Reads the style's file asynchronously and returns at once. The done callback replaces
		/// the tab text with that style's entry from the file. If the style has no known file, or
		/// the file lacks the style, the tab is left unchanged.
		/// </summary>
		protected void RevertStyleToOriginal(TabItem _tab)
		{
			string stylename;
			string filename;
			if (m_styletabs.TryGetValue(_tab, out stylename))
			{
				if(m_stylefilenames.TryGetValue(stylename, out filename))
				{
					IFileRequest req = FileSystem.ReadJSON(filename);
					req.done((result,param)=>
					{
						var structure = result as Dictionary<string, object>;
						object substructure;
						if (structure != null && structure.TryGetValue(stylename, out substructure))
						{
							var tabpanel = _tab.TabPanel as TextEditorPanel;
							tabpanel.DocumentView.GetDocument().SetText(StyleToString(substructure, stylename));
							tabpanel.RequireRender = true;
						}
					});
				}
			}
		}
		
		protected void RevertActiveStyleToOriginal()
		{
			RevertStyleToOriginal(m_styleeditor.ActiveTab);
		}
		
		protected void RevertAllStylesToOriginal()
		{
			foreach (var tab in m_styletabs.Keys)
			{
				RevertStyleToOriginal(tab);
			}
		}
		
		//=========================================================================================
		//== Style File Saving/Loading 
		
		internal void SaveActiveStyle()
		{
			string stylename;
			if (m_styleeditor.ActiveTab != null && m_styletabs.TryGetValue(m_styleeditor.ActiveTab, out stylename))
			{
				var updatedstyles = new Dictionary<string, List<StyleManager.StyleValue> >();
				if (UpdateStyleDictionary(m_styleeditor.ActiveTab, stylename, updatedstyles))
				{
					Dictionary<string, Dictionary<string, TabItem> > savefile = new Dictionary<string, Dictionary<string, TabItem>>();
					AddSaveStyle(stylename, m_styleeditor.ActiveTab, savefile, 
					             () => { SaveStylesToFile(savefile, updatedstyles); });
				}
			}
		}
		
		internal void SaveAllStyles()
		{
			// The explicit enumerator lets each step continue from a dialog's close callback.
			// m_styletabs must not change until the chain ends, or MoveNext throws.
			var tabenumerator = m_styletabs.GetEnumerator();

			Dictionary<string, Dictionary<string, TabItem> > savefile = new Dictionary<string, Dictionary<string, TabItem>>();
			var updatedstyles = new Dictionary<string, List<StyleManager.StyleValue> >();

			SaveNextStyle(tabenumerator, savefile, updatedstyles);
		}
		
		/// <summary>
		/// Parses one tab per call and chains on through AddSaveStyle's callback. When the tabs run
		/// out, everything gathered is written in one pass. If a tab fails to parse, the chain
		/// stops there and nothing is written.
		/// </summary>
		protected void SaveNextStyle(System.Collections.IEnumerator _enumerator, Dictionary<string, Dictionary<string, TabItem> > _savefiles, Dictionary<string, List<StyleManager.StyleValue> > _updatedstyles)
		{
			if (_enumerator.MoveNext())
			{
				// The non-generic enumerator returns the pair boxed, hence the cast.
				var tabpair = (KeyValuePair<TabItem, string>)_enumerator.Current;
				if (UpdateStyleDictionary(tabpair.Key, tabpair.Value, _updatedstyles))
				{
					AddSaveStyle(tabpair.Value, tabpair.Key, _savefiles, 
					             () => { SaveNextStyle(_enumerator, _savefiles, _updatedstyles); });
				}
			}
			else
			{
				SaveStylesToFile(_savefiles, _updatedstyles);
			}
		}
		
		/// <summary>
		/// Parses the active tab before opening a dialog preset with its style name and known file,
		/// or the default folder. OK then writes that one style to the chosen file under the chosen
		/// name and records the new name-to-file entry. The file text itself is read from the tab
		/// at write time.
		/// </summary>
		private void SaveActiveStyleAs()
		{
			string stylename;
			if (m_styletabs.TryGetValue(m_styleeditor.ActiveTab, out stylename))
			{
				var updatedstyles = new Dictionary<string, List<StyleManager.StyleValue> >();
				if (UpdateStyleDictionary(m_styleeditor.ActiveTab, stylename, updatedstyles))
				{
					var extrawin = m_ide.WindowManager.CreateLayout("DialogEditor_SaveAs_Style");
					var win = extrawin[0] as Window;
					Button okbtn = win.FindGadget("ok_button", true) as Button;
					TextBox filenamebox = win.FindGadget("filename_box", true) as TextBox;
					TextBox stylenamebox = win.FindGadget("stylename_box", true) as TextBox;
						
					if (stylenamebox != null)
					{
						stylenamebox.Text = stylename;
					}
					
					string filename;
					if(m_stylefilenames.TryGetValue(stylename, out filename))
					{
						filenamebox.Text = filename;
					}
					else
					{
						filenamebox.Text = GetDefaultStyleDirectory();
					}
					
					DialogEditorModule.AttachCancelButton(win);
					DialogEditorModule.AttachSaveFileBrowseButton(m_ide, win, filenamebox, "json files (*.json)|*.json", "DialogEditor_NoJSONSelected");
						
					if (okbtn != null)
					{
						okbtn.OnButtonClick += () =>
						{
							if (filenamebox != null)
							{
								filename = filenamebox.Text;
								if (filename == string.Empty)
								{
									DialogEditorModule.ShowErrorBox(m_ide, win, "DialogEditor_NoJSONSelected");
								}
								else
								{
									// The values parsed when the dialog opened go to the listeners
									// under the new name, as the file entry does.
									stylename = stylenamebox.Text;
									if (stylename == string.Empty)
									{
										DialogEditorModule.ShowErrorBox(m_ide, win, "DialogEditor_NoStyleNameProvided");
									}
									else
									{
										string prevF;
										// Warns when the chosen name already belongs to another
										// file, then remaps it anyway.
										if (m_stylefilenames.TryGetValue(stylename, out prevF) && prevF!=filename)
										{
											DialogEditorModule.ShowWarningBox(m_ide, m_editorWindow, "DialogEditor_OverridingStyleFile", stylename, filename, prevF);
										}
									
										m_stylefilenames[stylename] = filename;
										Dictionary<string, Dictionary<string, TabItem> > savefile = new Dictionary<string, Dictionary<string, TabItem>>();
										// updatedstyles holds exactly one entry, so First() is
										// that style's values, now keyed by the new name.
										updatedstyles = new Dictionary<string, List<StyleManager.StyleValue> > { { stylename, updatedstyles.Values.First() } };
										AddSaveStyle(savefile, filename, stylename, m_styleeditor.ActiveTab);
										SaveStylesToFile(savefile, updatedstyles);
										win.Close(eWindowCloseReason.Cancel);
									}
								}
							}
						};
					}
					
					m_editorWindow.AddWindow(win);
				}
			}
		}
		
		/// <summary>
		/// Parses the tab text from its first '{' and turns each top-level key into a StyleValue.
		/// Any exception, including adding a style name already in _styles, shows an error and
		/// returns false. A tab that is not a text editor panel returns true without adding
		/// anything.
		/// </summary>
		protected bool UpdateStyleDictionary(TabItem _tab, string _stylename, Dictionary<string, List<StyleManager.StyleValue> > _styles)
		{
			var tabpanel = _tab.TabPanel as TextEditorPanel;
			if (tabpanel != null)
			{
				try
				{
					var structure = JsonHelper.DeserializeObject(GetTabContents(_tab));
					var valuelist = new List<StyleManager.StyleValue>();
					foreach (var s in structure)
					{
						valuelist.Add(new StyleManager.StyleValue(s.Key, s.Value));
					}
					_styles.Add(_stylename, valuelist);
				}
				catch
				{
					DialogEditorModule.ShowErrorBox(m_ide, m_editorWindow, "DialogEditor_InvalidJSON", _stylename);
					return false;
				}
			}
			return true;
		}
		
		/// <summary>
		/// A style with a known file is grouped at once and the callback runs directly. Otherwise a
		/// dialog asks for the file, and the callback is tied to the dialog starting to close. OK
		/// records the name-to-file entry and groups the style before closing.
		/// </summary>
		protected void AddSaveStyle(string _stylename, TabItem _styletab, Dictionary<string, Dictionary<string, TabItem> > _saveFiles, OnCloseDelegate _callback)
		{
			string filename;
			if (!m_stylefilenames.TryGetValue(_stylename, out filename))
			{
				var extrawin = m_ide.WindowManager.CreateLayout("DialogEditor_Save_Style");
				var win = extrawin[0] as Window;
				if (_callback != null) 
				{
					win.OnCloseBegin += _callback;
				}
				Label stylelabel = win.FindGadget("style_info_label", true) as Label;
				Button okbtn = win.FindGadget("ok_button", true) as Button;
				TextBox filenamebox = win.FindGadget("filename_box", true) as TextBox;
				if (filenamebox != null)
				{
					filenamebox.Text = GetDefaultStyleDirectory();
				}
				
				DialogEditorModule.AttachCancelButton(win);
				DialogEditorModule.AttachSaveFileBrowseButton(m_ide, win, filenamebox, "json files (*.json)|*.json", "DialogEditor_NoJSONSelected", 
				                                              (f,ftb)=> 
				                                              { 
				                                              	ProcessStyleFolder(_stylename, f, ftb, win); 
				                                              
				                                              });
				// Every edit of the path rescans that path's folder, and the scan blocks until its
				// file reads finish.
				filenamebox.OnValueChanged += (f) => { ProcessStyleFolder(_stylename, f, filenamebox, win); };
				
				if (stylelabel != null)
				{
					stylelabel.Caption = _stylename;
				}
					
				if (okbtn != null)
				{
					okbtn.OnButtonClick += () =>
					{
						if (filenamebox != null)
						{
							filename = filenamebox.Text;
							if (filename == string.Empty)
							{
								DialogEditorModule.ShowErrorBox(m_ide, win, "DialogEditor_NoJSONSelected");
							}
							else
							{
								m_stylefilenames[_stylename] = filename;
								AddSaveStyle(_saveFiles, filename, _stylename, _styletab);
								win.Close(eWindowCloseReason.Cancel);
							}
						}
					};
				}
				m_editorWindow.AddWindow(win);
			}
			else
			{
				AddSaveStyle(_saveFiles, filename, _stylename, _styletab);
				if (_callback != null)
				{
					_callback();
				}
			}
		}
		
		/// <summary>
		/// Groups styles as file to (style name to tab). Adding the same style name twice for one
		/// file throws from Add.
		/// </summary>
		protected void AddSaveStyle(Dictionary<string, Dictionary<string, TabItem> > _saveFiles, string _filename, string _stylename, TabItem _styletab)
		{
			Dictionary<string, TabItem> sublist;
			if (!_saveFiles.TryGetValue(_filename, out sublist))
			{
				sublist = new Dictionary<string, TabItem>();
				_saveFiles.Add(_filename, sublist);
			}
			sublist.Add(_stylename, _styletab);
		}
		
		/// <summary>
		/// Scans the chosen path's folder so that its styles get mapped. If the style is now
		/// mapped, the box is set to that style's actual file. Otherwise it warns, but only when
		/// the path names a file rather than a folder.
		/// </summary>
		protected void ProcessStyleFolder(string _stylename, string _filepath, TextBox _textbox, Window _window)
		{
			ProcessStyleFolder(YoYoPath.GetDirectoryName(_filepath), _window);
			string filename;
			if (m_stylefilenames.TryGetValue(_stylename, out filename))
			{
				_textbox.Text = filename;
			}
			else if (YoYoPath.GetFileName(_filepath)!=String.Empty)
			{
				DialogEditorModule.ShowWarningBox(m_ide, _window, "DialogEditor_StyleNotFound");
			}
		}

		/// <summary>
		/// Lists *.json files recursively and waits for the listing. It then reads each file and
		/// registers its styles, and waits for every read so the map is complete on return. A null
		/// or empty folder does nothing.
		/// </summary>
		protected void ProcessStyleFolder(string _folderpath, Window _window)
		{
			if (!string.IsNullOrEmpty(_folderpath))
			{
				List<IFileRequest> loadRequest = new List<IFileRequest>(); 
				
				List<string> files = new List<string>();
				IFileRequest entriesRequest = FileSystem.GetDirectoryEntries(_folderpath, "*.json", System.IO.SearchOption.AllDirectories, 
					(result,param)=> 
					{ 
						files.AddRange(result);
					});
				
				entriesRequest.wait();
				// Files in a folder named Modified are edited copies, not style sources, and are
				// skipped.
				foreach (var filepath in files)
				{
					string filedir = YoYoPath.GetDirectoryName(filepath);
					// The test looks at the end of the directory path. Files directly inside a
					// folder whose name ends in Modified are skipped, while files in its
					// subfolders are still read.
					if (!filedir.EndsWith(DefaultModifiedStyleDirectory))
					{
						var readRequest = FileSystem.ReadJSON(filepath);
						readRequest.done((result,param) => 
							{ 
								var structure = result as Dictionary<string, object>; 
								ProcessStyleFile(filepath, structure, _window); 
							}, 
							(error,message,param)=> 
							{ 
								DialogEditorModule.ShowErrorBox(m_ide, _window, "DialogEditor_FailedToOpenJSON", filepath); 
							});
						loadRequest.Add(readRequest);
					}
				}
				
				foreach (var r in loadRequest)
				{
					r.wait();
				}
			}
		}
		
		/// <summary>
		/// The first file to claim a name keeps it. A later, different file gets a duplicate
		/// warning and is not recorded, and rescanning the same file stays silent.
		/// </summary>
		protected void ProcessStyleFile(string _filename, Dictionary<string, object> _styles, Window _window)
		{
			foreach (string stylename in _styles.Keys)
			{
				string prevFile;
				
				if (m_stylefilenames.TryGetValue(stylename, out prevFile))
				{
					if(prevFile != _filename)
					{
						DialogEditorModule.ShowWarningBox(m_ide, _window, "DialogEditor_DuplicateStyleName", stylename, _filename, prevFile);
					}
				}
				else
				{
					m_stylefilenames[stylename] = _filename;
				}
			}
		}
		
		/// <summary>
		/// Files keyed by an empty path are skipped. Write requests are added from inside read
		/// callbacks, so all reads are waited on first to complete the write list before it is
		/// waited on in turn.
		/// </summary>
		protected void SaveStylesToFile(Dictionary<string, Dictionary<string, TabItem> > _files, Dictionary<string, List<StyleManager.StyleValue> > _styles)
		{
			//write everything to mod cache file, except when debugging,
			//in which case write cloned data to both original file and mod cache file
			List<IFileRequest> readRequests = new List<IFileRequest>();
			List<IFileRequest> writeRequests = new List<IFileRequest>();

			foreach (var pair in _files)
			{
				string localFilePath = pair.Key;
				Dictionary<string, TabItem> localStyles = pair.Value;
				
				if (localFilePath!=string.Empty)
				{
					// With a debugger attached, a file in styles/a.json is written to
					// styles/Modified/a.json and also to its match in the source tree. Without
					// one, it goes under the user cache directory.
					string cacheFilePath = Debugger.IsAttached ? YoYoPath.Combine(YoYoPath.GetDirectoryName(localFilePath), DefaultModifiedStyleDirectory, YoYoPath.GetFileName(localFilePath)) : FindModifiedCacheFilePath(localFilePath);
					string origFilePath = Debugger.IsAttached ? FindSourceFilePath(localFilePath) : null;
					
					if (!string.IsNullOrEmpty(origFilePath))
					{
						// The copy is needed because SaveStyleFile removes entries from the
						// dictionary it is given. Sharing one dictionary would leave the cache
						// write without the styles already written to the source file.
						Dictionary<string, TabItem> origStyles = new Dictionary<string, TabItem>(localStyles);
						RequestSaveStyleFile(origFilePath, origStyles, readRequests, writeRequests);
					}
					RequestSaveStyleFile(cacheFilePath, localStyles, readRequests, writeRequests);
				}
			}
			
			foreach (var req in readRequests)
			{
				req.wait();
			}
			
			foreach (var req in writeRequests)
			{
				req.wait();
			}
			
			if (OnStyleSaved != null)
			{
				OnStyleSaved.Throw(_styles);
			}
		}
		
		/// <summary>
		/// When the read succeeds with a dictionary, the existing styles are merged and written. A
		/// missing path or denied access writes a new file holding only the tab styles. Any other
		/// error shows a message and writes nothing.
		/// </summary>
		protected void RequestSaveStyleFile(string _filepath, Dictionary<string, TabItem> _styleTabs, List<IFileRequest> _readRequests, List<IFileRequest> _writeRequests)
		{
			var readRequest = FileSystem.ReadJSON(_filepath);
			readRequest.done((result,param) => 
			{ 
				var structure = result as Dictionary<string, object>; 
				if (structure != null)
				{
					_writeRequests.Add(SaveStyleFile(_filepath, structure, _styleTabs)); 
				}
			}, 
			(error,message,param) => 
			{ 
				if (error!=FileError.NO_ACCESS && error!=FileError.PATH_NOT_FOUND)
				{
					DialogEditorModule.ShowErrorBox(m_ide, m_editorWindow, "DialogEditor_FailedToOpenJSON", _filepath); 
				} 
				else 
				{ 
					_writeRequests.Add(SaveStyleFile(_filepath, null , _styleTabs)); 
				} 
			});
			_readRequests.Add(readRequest);
		}
		
		/// <summary>
		/// Keeps the file's existing styles in their order, replacing those open in tabs with the
		/// tab text, then appends the tab styles the file lacked. Each written name is removed from
		/// _savestyles.
		/// </summary>
		protected IFileRequest SaveStyleFile(string _filename, Dictionary<string, object> _styles, Dictionary<string, TabItem> _savestyles)
		{
			string content = "\t";
			
			// Worked trace: one tab style "a" with text { x: 1 } on three lines builds content as
			// a tab, "a": {, newline, tab, x: 1, newline, }, ",\n\n". Replace adds a tab after
			// each newline, TrimEnd strips the trailing tabs, newlines and comma, and the braces
			// wrap it. The file becomes {, then "a": { at one tab, x: 1 at two, } at one, then }.
			if (_styles != null)
			{
				foreach (var pair in _styles)
				{
					TabItem styletab;
					if (_savestyles.TryGetValue(pair.Key, out styletab))
					{
						_savestyles.Remove(pair.Key);
						content += AppendTabContents(styletab, pair.Key);
					}
					else
					{
						// A style not open in a tab is re-serialized from the parsed file, so its
						// layout follows ValueToString rather than the file's original text.
						content += StyleToString(pair.Value, pair.Key);
						content += ",\n\n";
					}
				}
			}
			
			foreach (var pair in _savestyles)
			{
				content += AppendTabContents(pair.Value, pair.Key);
			}
			
			content = content.Replace("\n","\n\t");
			content = content.TrimEnd(new[]{'\r', '\n', ',', '\t'});
			
			string file = "{\n";
			file += content;
			file += "\n}";

			CreateMissingDirectory(YoYoPath.GetDirectoryName(_filename));
	
			var request = FileSystem.WriteText(_filename, file, eFileMode.Truncate);
			// Only an error handler is attached. The request is returned so the caller can wait on
			// it.
			request.done(null, (error, reason, param) =>
			{
				DialogEditorModule.ShowErrorBox(m_ide, m_editorWindow, "DialogEditor_SaveFailed", error.ToString(),reason);
			});

			return request;
		}
		
		/// <summary>
		/// Blocks on both requests, and creates the directory only when the check reports
		/// PATH_NOT_FOUND.
		/// </summary>
		protected void CreateMissingDirectory(string _directory)
		{
			var existreq = FileSystem.DirectoryExists(_directory);
			existreq.wait();
			if (existreq.Result == FileError.PATH_NOT_FOUND)
			{
				var createreq = FileSystem.CreateDirectory(_directory);
				createreq.wait();
			}
		}
		
		/// <summary>
		/// The part of the path after the application directory is kept under the user cache's
		/// Modified folder. A file outside the application directory keeps only its file name.
		/// </summary>
		protected string FindModifiedCacheFilePath(string _filepath)
		{
			string relFilePath = YoYoPath.GetFileName(_filepath);
			string appDir = YoYoPath.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location);
			int subindex = _filepath.IndexOf(appDir);
			
			if (subindex >= 0)
			{
				relFilePath = _filepath.Substring(subindex + appDir.Length);
			}
			
			return YoYoPath.Combine(StyleManager.DefaultUserCacheDirectory, DefaultModifiedStyleDirectory, relFilePath);
		}
		
		protected string FindSourceFilePath(string _filepath)
		{
			string sourceFilePath = null;
			string relFilePath = _filepath;
			
			string appDir = YoYoPath.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location);
			// Cuts the path after "IDE" so the search covers the whole source tree. Without the
			// marker there is no source tree, and no source file.
			int markerIndex = appDir.IndexOf("IDE"+YoYoPath.DirectorySeparatorChar+"SolbeTec"+YoYoPath.DirectorySeparatorChar);
			if (markerIndex < 0)
			{
				return sourceFilePath;
			}
			// Keeps the path up to and including "IDE", so the search below covers every project
			// under it.
			string libDir = appDir.Remove(markerIndex+3);
			
			int subindex = _filepath.IndexOf(appDir);
			if (subindex >= 0)
			{
				relFilePath = _filepath.Substring(subindex + appDir.Length);
			}
			
			List<string> files = new List<string>();
			// Searches by file name only. The loop then keeps the first hit whose path contains
			// the relative path and no bin folder, in listing order, or null if none matches.
			IFileRequest entriesRequest = FileSystem.GetDirectoryEntries(libDir, YoYoPath.GetFileName(relFilePath), System.IO.SearchOption.AllDirectories, 
				(result,param)=> 
				{ 
					files.AddRange(result);
				});
			
			entriesRequest.wait();
			string ignoreFilter = YoYoPath.DirectorySeparatorChar+"bin"+YoYoPath.DirectorySeparatorChar;
			foreach (var filepath in files)
			{
				if (filepath.Contains(relFilePath) && !filepath.Contains(ignoreFilter))
				{
					sourceFilePath = filepath;
					break;
				}
			}
			
			return sourceFilePath;
		}
		
		/// <summary>
		/// GetTabContents drops the tab's own name header, so the style is saved under the mapped
		/// name whatever name is typed in the tab.
		/// </summary>
		protected string AppendTabContents(TabItem _tab, string _stylename)
		{
			string tabcontent = "\"" + _stylename + "\": " + GetTabContents(_tab);
			
			tabcontent += ",\n\n";
			return tabcontent;                       
		}
		
		/// <summary>
		/// Returns the text from its first '{' with trailing newlines and commas removed. Text with
		/// no '{' makes Substring throw, which UpdateStyleDictionary catches and reports as invalid
		/// JSON.
		/// </summary>
		protected string GetTabContents(TabItem _tab)
		{
			string tabcontent = string.Empty;
			var tabpanel = _tab.TabPanel as TextEditorPanel;
			
			if (tabpanel != null)
			{
				if (tabpanel.DocumentView != null)
				{
					tabcontent += tabpanel.DocumentView.GetDocument().GetText();
					tabcontent = tabcontent.Substring(tabcontent.IndexOf('{'));
					tabcontent = tabcontent.TrimEnd(new[]{'\r','\n',','});
				}
				else
				{
					Log.WriteLine(eLog.WARNING, "Text Editor Document View is null");
					YYDebug.BreakDebugger();
				}
			}
			return tabcontent;
		}
		
		protected string GetDefaultStyleDirectory()
		{
			return StyleManager.DefaultStyleDirectory;
		}
	}
}
