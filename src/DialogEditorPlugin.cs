/*
 * Registers the dialog editor plugin and its keyboard command, and defines an alignment input
 * gadget that edits values such as "12px" through a numeric text box paired with a unit combo box.
 * The gadget splits an incoming string into number and unit in ValueFromString, and rebuilds the
 * combined string in ValueToString whenever either child control changes. The delegates at the end
 * describe the dialog editor's drag, drop, selection and property events.
 */
using System;
using System.Collections.Generic;

using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Layout;
using SolbeTec.GUI.Styles;
using SolbeTec.Core.Utils;
using SolbeTec.App.Utils;

namespace SolbeTec.Plugins.DialogEditor
{
	public class DialogEditorPlugin : IPlugin
	{
		public const string OpenDialogEditor = "open_dialog_editor";
		
		public DialogEditorPlugin ()
		{
		}

		/// <summary>
		/// Initialises this instance.
		/// </summary>
		public PluginConfig Initialise()
		{
			PluginConfig config = new PluginConfig("DialogEditor", "plugin to allow creating/editing dialog layouts", false);

			// Binds the OpenDialogEditor command id to CTRL+SHIFT+E and to the DialogEditorModule
			// type that the command opens.
			config.AddCommand(OpenDialogEditor, "key(CTRL+SHIFT+E)", "Open the dialog editor window", "create", typeof(DialogEditorModule));

			return config;
		}	
	}

	internal class StyleAlignmentInputGadget : GUIBase, IInputGadget
	{
		protected NumericTextBox m_textbox;
		protected ComboBox m_combobox;

		private List<string> m_numericInputs;
		private List<string> m_nonNumericInputs;

		private string m_invalidstring;

		/// <summary>
		/// Combo box items are added in a fixed order: numeric units first, then non-numeric
		/// entries, then the optional invalid entry.
		/// </summary>
		public StyleAlignmentInputGadget(List<string> _inputstrings, List<string> _nonnumericinputstrings, string _invalidstring)
		{
			m_textbox = new NumericTextBox();
			m_combobox = new ComboBox();

			m_numericInputs = _inputstrings;
			m_nonNumericInputs = _nonnumericinputstrings;
			m_invalidstring = _invalidstring;

			StyleName = "guialignment_input";

			//Add in any adornments (space required etc) to the list of inputstrings as possible dropdown items
			if (m_numericInputs != null)
			{
				foreach (string input in m_numericInputs)
				{
					Label unit = new Label(input);
					unit.StyleName = "guialignment_input_label";
					m_combobox.AddItem(unit);
				}
			}

			if (m_nonNumericInputs != null)
			{
				foreach (string input in m_nonNumericInputs)
				{
					Label unit = new Label(input);
					unit.StyleName = "guialignment_input_label";
					m_combobox.AddItem(unit);
				}
			}

			if (!string.IsNullOrEmpty(_invalidstring))
			{
				Label invunit = new Label(_invalidstring);
				invunit.StyleName = "guialignment_input_label";
				m_combobox.AddItem(invunit);
			}

			AddGadget(m_combobox);
			AddGadget(m_textbox);

			// Both child change handlers raise the combined value rather than the child's own
			// string, so listeners always receive number plus unit.
			m_textbox.OnValueChanged += (string _value) =>
			{
				if (OnValueChanged != null)
				{
					OnValueChanged.Throw(ValueToString());
				}
			};

			m_combobox.OnValueChanged += (string _value) =>
			{
				if (OnValueChanged != null)
				{
					OnValueChanged.Throw(ValueToString());
				}   
			};
		}
		
		public override void Destroy()
		{
			// Clearing the event before base destruction drops all listeners, so a late child
			// change cannot raise to them.
			OnValueChanged = null;
			base.Destroy();
		}
		
		/// <summary>
		/// A selection ending in the invalid string yields an empty result. A numeric unit gets the
		/// text box number prepended, so "12" and "px" give "12px". Any other selection is returned
		/// as the bare entry text.
		/// </summary>
		public string ValueToString()
		{
			string value = m_combobox.ValueToString();

			if (!string.IsNullOrEmpty(m_invalidstring) && value.EndsWith(m_invalidstring))
			{
				value = string.Empty;
			}
			else if (m_numericInputs.Contains(value))
			{
				value = m_textbox.ValueToString() + value;
			}

			return value;
		}
		
		public void ValueFromString(string _value)
		{
			// Null or empty input leaves these defaults: number "0" and the invalid entry, or an
			// empty unit if there is none.
			string numberpart = "0";
			string textpart = !string.IsNullOrEmpty(m_invalidstring) ? m_invalidstring : string.Empty;

			if (_value != null && _value.Length > 0)
			{
				if (m_numericInputs != null)
				{
					foreach (string input in m_numericInputs)
					{
						if (_value.EndsWith(input))
						{
							bool numeric = (_value.Length == input.Length);
							// The digit check stops a shorter unit from matching the tail of a
							// longer one. For "12dpi_px", "px" is rejected because '_' precedes
							// it, and "dpi_px" then matches with '2' before it, giving "12" and
							// "dpi_px". A value that is exactly a unit, such as "px", counts as
							// numeric with an empty number part.
							if (_value.Length > input.Length)
							{
								//check whether the character preceding the postfix is a digit...
								int cindex = _value.Length - (input.Length+1);
								char cbefore = _value[cindex];
								numeric = (cbefore >= '0' && cbefore <= '9');
							}

							if (numeric)
							{
								numberpart = _value.Remove(_value.Length-input.Length);
								textpart = input;
								break;
							}
						}
					}
				}

				// This loop runs after the numeric match and can replace the unit, but it never
				// changes the number part.
				if (m_nonNumericInputs != null)
				{
					foreach (string input in m_nonNumericInputs)
					{
						if (_value.EndsWith(input))
						{
							textpart = input;
							break;
						}
					}
				}
			}

			m_textbox.ValueFromString(numberpart);
			m_combobox.ValueFromString(textpart);
		}

		//
		// Properties 
		//
		public WeakEvent<InputValueChanged> OnValueChanged { get; set; }

		public override void Set(string _name)
		{
			base.Set(_name);
			// Child style names are derived from the given name, so "align" gives "align_textbox",
			// "align_combobox" and "align_dropdownlist". LayoutCreated is called only after all
			// three are set.
			m_textbox.StyleName = _name + "_textbox";
			m_combobox.StyleName = _name + "_combobox";
			m_combobox.SelectionListBox.StyleName = _name + "_dropdownlist";
			m_combobox.LayoutCreated();
		}
	}


	internal class GUIAlignmentInputGadget : StyleAlignmentInputGadget
	{
		/// <summary>
		/// Offers the px, % and dpi_px units, no non-numeric entries, and an "invalid" entry that
		/// maps to an empty value.
		/// </summary>
		public GUIAlignmentInputGadget()
			: base(new List<string> { "px", "%", "dpi_px" }, null, "invalid")
		{

		}
	}

	/// <summary>
	/// Deal with events relatng to the moving/dropping of gadgets in the DialogEditor
	/// </summary>
	internal delegate void GadgetDropped(GadgetToolbox.GadgetInfo _info, DialogEditorGadgetRef _parentGadget, DialogEditorGadgetRef _preceedingGadget, DialogEditorGadgetRef _succeedingGadget, string _group);
	internal delegate void GadgetMoved(DialogEditorGadgetRef _gadget, DialogEditorGadgetRef _parentGadget, DialogEditorGadgetRef _preceedingGadget, DialogEditorGadgetRef _succeedingGadget, string _group);
	internal delegate void GadgetSelected(DialogEditorGadgetRef _gadget);
	internal delegate void TreeViewDropEvent(DialogEditorGadgetRef _parentGadget, DialogEditorGadgetRef _preceedingGadget, DialogEditorGadgetRef _succeedingGadget, string _group);
	internal delegate void SubLayoutSelected(LayoutInstanceID _sublayout);

	/// <summary>
	/// Dialogs delegates
	/// </summary>
	public delegate void GadgetPropertiesChanged(Dictionary<string, string> _attributes);
	public delegate void GadgetPropertyReload(string _property);
	public delegate void StyleSavedCallback(Dictionary<string, List<StyleManager.StyleValue>> _newstyles);
    public delegate void BrowseSelectedCallback(string _filename, TextBox _textbox);
}
