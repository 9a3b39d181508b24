/*
 * Provides two dialog editor helpers. The first is a stacked gadget that edits a list of grid
 * layout entries as one text value such as "['10px', 'auto']", where a numeric box at index 0
 * holds the entry count and the entry gadgets follow it. The second is a registry of weakly held
 * handles to GUI gadgets. When the gadget tree is rebuilt, the registry re-points each handle to
 * the matching new gadget by LayoutID, walking the children recursively. Handles that find no
 * match are cleared and dropped from the registry.
 */
using System;
using System.Collections.Generic;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Styles;

namespace SolbeTec.Plugins.DialogEditor
{
    /// <summary>
    /// Child layout is fixed: index 0 is the NumericTextBox and every later child is a
    /// GridLayoutInputGadget. Any edit in any child raises OnValueChanged with the whole list text
    /// from ValueToString.
    /// </summary>
    class GridLayoutArrayInputGadget : StackPanel, IInputGadget
    {
        public WeakEvent<InputValueChanged> OnValueChanged
        {
            get; set;
        }

        public GridLayoutArrayInputGadget()
        {
        }
        
        public override void Destroy()
        {
            // Drops all subscribers before the base teardown, so destroyed gadgets cannot call
            // back into listeners.
            OnValueChanged = null;
            base.Destroy();
        }

        /// <summary>
        /// Builds the list one entry at a time. The first call returns "'a'" and a later call
        /// returns ", 'b'". The shared first flag and count are updated in place so the caller's
        /// loop can stop at the wanted number of entries.
        /// </summary>
        protected string FormatEntry( string _input, ref bool _first, ref int _count )
        {
            string text = String.Empty;

            if (!_first)
            {
                text = ", ";
            }
            _first = false;
            
            text = text + "'" + _input + "'";

            _count++;

            return text;
        }

        public string ValueToString()
        {
            string text = "[";

            List<GUIBase> stackedGadgets = StackedGadgets;

            int totalCount = stackedGadgets.Count;
            
            if (totalCount > 0)
            {
                NumericTextBox numberSelect = stackedGadgets[0] as NumericTextBox;
                
                // The count box decides how many entries are written, so its text must parse as an
                // int. Without a count box, every stacked gadget counts toward the total.
                int usableCount = (numberSelect != null) ? int.Parse(numberSelect.ValueToString()) : totalCount;
                
                int count = 0;
                bool first = true;
            
                // Index 0 is the count box, which is not a GridLayoutInputGadget, so it is
                // skipped. For example, with a count of 1 and entries "10px" and "auto", only
                // "['10px']" is written.
                foreach (GUIBase gadget in stackedGadgets)
                {
                    if (count < usableCount)
                    {
                        GridLayoutInputGadget sizeInputGadget = gadget as GridLayoutInputGadget;

                        if (sizeInputGadget != null)
                        {
                            text += FormatEntry(sizeInputGadget.ValueToString(), ref first, ref count);
                        }
                    }
                }

                GridLayout defaultEntry = new GridLayout();
                
                
                // Pads up to the count with default GridLayout text. A count of 3 with two entry
                // gadgets yields those two entries plus one default entry.
                while(count < usableCount)
                {
                    text += FormatEntry(defaultEntry.ToString(), ref first, ref count);
                }
            }
            
            text += "]";
            
            return text;
        }

        public void ValueFromString(string _value)
        {
            // Entries are split on every comma, so a single entry cannot contain a comma.
            // "['10px', 'auto']" trims to "'10px', 'auto'" and splits into "'10px'" and " 'auto'".
            string text = _value.Trim(new char[]{ '[', ']', ' '});
            string[] items = text.Split(new char[]{ ','});
            
            // The text of an empty list splits into one empty item, which is no entry.
            int itemCount = (text.Length > 0) ? items.Length : 0;

            // One extra slot for the count box at index 0, so two items need three stacked
            // gadgets.
            int totalCount = itemCount + 1;

            List<GUIBase> stackedGadgets = StackedGadgets;

            NumericTextBox numberSelect =  (stackedGadgets.Count > 0) ? stackedGadgets[0] as NumericTextBox : null;
				
			if (numberSelect == null)
			{
                numberSelect = new NumericTextBox();
                numberSelect.StyleName = "gridlayout_total_textbox";
                // Raises the whole list text rather than the count alone, so listeners always
                // receive a complete value.
                numberSelect.OnValueChanged += delegate(string _v) { if (OnValueChanged != null) OnValueChanged.Throw(new object[] { ValueToString() }); };
                AddGadget(numberSelect,0);
                stackedGadgets.Insert(0, numberSelect);
            }
			
            if (numberSelect != null)
            {
                // The count box shows the parsed item count. A later ValueToString therefore
                // writes exactly the entries set here.
                numberSelect.Text = itemCount.ToString();
            }
			
								
            // Removes surplus entry gadgets from the end and destroys each one, keeping the count
            // box at index 0.
            while( totalCount < stackedGadgets.Count)
            {
                stackedGadgets[stackedGadgets.Count-1].Destroy();
                stackedGadgets.RemoveAt(stackedGadgets.Count-1);
            }

            // Adds missing entry gadgets at the end and wires each to report the full list on any
            // edit.
            while( totalCount > stackedGadgets.Count)
            {
                GridLayoutInputGadget newGadget = new GridLayoutInputGadget();
                newGadget.OnValueChanged += delegate(string _v) { if (OnValueChanged != null) OnValueChanged.Throw(new object[] { ValueToString() }); };
                AddGadget(newGadget, -1);
                stackedGadgets.Add(newGadget);
            }

            for (int i = 1; i < totalCount; i++)
            {
                // Removes the quotes that FormatEntry added. The same trim also accepts
                // double-quoted input.
                string str = items[i - 1].Trim(new char[]{'\'','"',' '});
                
                ((GridLayoutInputGadget)stackedGadgets[i]).ValueFromString(str);
            }
        }
    }

    /// <summary>
    /// Edits one entry of a GridLayout list in GridLayout's text form: a number with "px", "%" or
    /// "*", or "auto".
    /// </summary>
    class GridLayoutInputGadget : StyleAlignmentInputGadget
    {
        public GridLayoutInputGadget()
            : base(new List<string> { "px", "%", "*" }, new List<string> { "auto" }, null)
        {
        }
    }


    
    /// <summary>
    /// A handle that callers keep in place of a gadget. UpdateAllRefs points it at the rebuilt
    /// gadget, or at null when no match is found.
    /// </summary>
    class DialogEditorGadgetRef
    {
        /// <summary>
        /// Weak references let unused handles be collected. Dead entries are pruned in GetRef and
        /// UpdateAllRefs.
        /// </summary>
        private static List<WeakReference<DialogEditorGadgetRef>> ms_allrefs = new List<WeakReference<DialogEditorGadgetRef>>();
        
        public DialogEditorGadgetRef()
        {
        }

        /// <summary>
        /// Returns the existing handle for this gadget if one is still alive, so each gadget has at
        /// most one registered handle. Otherwise it registers a new one. A null gadget gives null.
        /// </summary>
        public static DialogEditorGadgetRef GetRef( GUIBase _gadget )
        {
            if (_gadget == null)
            {
                return null;
            }

            // Walks backwards so RemoveAt on a dead entry does not skip the next one.
            for(int i = ms_allrefs.Count -1; i >= 0; i --)
            {
                DialogEditorGadgetRef refTarget;
                if (!ms_allrefs[i].TryGetTarget(out refTarget))
                {
                    ms_allrefs.RemoveAt(i);
                }
                else if (refTarget.GUIBaseRef == _gadget)
                {
                    return refTarget;
                }
            }

            DialogEditorGadgetRef newRef = new DialogEditorGadgetRef();
            newRef.UpdateGadgetRef(_gadget);
            ms_allrefs.Add(new WeakReference<DialogEditorGadgetRef>(newRef));

            return newRef;
        }

        /// <summary>
        /// Swaps in an empty registry first. UpdateRef moves each matched handle back into it, so
        /// only the unmatched handles stay in oldRefs.
        /// </summary>
        public static void UpdateAllRefs( List<GUIBase> _originalGadgets, List<GUIBase> _newGadgets )
        {
            List<WeakReference<DialogEditorGadgetRef>> oldRefs = ms_allrefs;
            ms_allrefs = new List<WeakReference<DialogEditorGadgetRef>>();
            
            for(int i = oldRefs.Count-1; i >= 0; i --)
            {
                DialogEditorGadgetRef refTarget;
                if (!oldRefs[i].TryGetTarget(out refTarget))
                {
                    oldRefs.RemoveAt(i);
                }
            }
            
            List<GUIBase> claimedGadgets = new List<GUIBase>();
            
            foreach(GUIBase originalGadget in _originalGadgets)
            {
                UpdateRef(originalGadget, oldRefs, _newGadgets, claimedGadgets);
                // Each original gadget is destroyed only after its whole subtree has been matched,
                // since matching reads its children.
                originalGadget.Destroy();
            }

            for(int i = oldRefs.Count-1; i >= 0; i --)
            {
                DialogEditorGadgetRef refTarget;
                if (oldRefs[i].TryGetTarget(out refTarget))
                {
                    // Handles still unmatched are pointed at null and left out of the new
                    // registry. A later GetRef on a new gadget therefore creates a fresh handle.
                    refTarget.UpdateGadgetRef(null);
                }
            }
        }

        /// <summary>
        /// Matches an old gadget to the first unclaimed new gadget with the same non-null LayoutID
        /// and moves its handle across. Its children are then matched against the match's children.
        /// The return value lists old gadgets that found no match, filtered to those with a live
        /// handle when the gadget itself matched. A gadget without a LayoutID or without a match
        /// returns itself.
        /// </summary>
        private static List<GUIBase> UpdateRef( GUIBase _oldGadget, List<WeakReference<DialogEditorGadgetRef>> _oldRefs, List<GUIBase> _newGadgets, List<GUIBase> _claimedGadgets )
        {
            List<GUIBase> failedContainedRefs = new List<GUIBase>();
            if (_oldGadget.LayoutID != null)
            {
                foreach(GUIBase possibleMatch in _newGadgets)
                {
                    if (_oldGadget.LayoutID == possibleMatch.LayoutID && !_claimedGadgets.Contains(possibleMatch))
                    {
                        DialogEditorGadgetRef gadgetRef;
                        WeakReference<DialogEditorGadgetRef> weakRef = _oldRefs.Find(x => x.TryGetTarget(out gadgetRef) && gadgetRef.GUIBaseRef == _oldGadget );
                        if (weakRef != null)
                        {
                            weakRef.TryGetTarget(out gadgetRef);
                            
                            ms_allrefs.Add(weakRef);
                            _oldRefs.Remove(weakRef);
                            gadgetRef.UpdateGadgetRef(possibleMatch);
                        }

                        // Claiming stops two old gadgets with the same LayoutID from taking the
                        // same new gadget.
                        _claimedGadgets.Add(possibleMatch);
                        
                        // now look at all the children
                        
                        List<GUIBase> originalChildren = new List<GUIBase>();
                        List<GUIBase> newChildren = new List<GUIBase>();
                        
                        _oldGadget.FindGadgets(typeof(GUIBase), originalChildren, false, true);
                        possibleMatch.FindGadgets(typeof(GUIBase), newChildren, false, true);

                        List<GUIBase> missingChildren = new List<GUIBase>();
                        
                        foreach(GUIBase originalChild in originalChildren)
                        {
                            // For example, if child "b" of old "A" now sits deeper under new "A",
                            // this first pass misses it and it is retried below.
                            missingChildren.AddRange(UpdateRef(originalChild, _oldRefs, newChildren, _claimedGadgets));
                        }
                        
                        // we may have missing children because its moved to a different parent.
                        // so try from the other way round
                        
                        if (missingChildren.Count > 0)
                        {
                            newChildren.Clear();

                            // find all the kids again
                            possibleMatch.FindGadgets(typeof(GUIBase), newChildren, true, true);

                            foreach(GUIBase missingChild in missingChildren)
                            {
                                List<GUIBase> actualMissingChildren = new List<GUIBase>();
                                
                                if (!originalChildren.Contains(missingChild))
                                {
                                    // its been moved from another parent so look everywhere for it under this possible match.
                                    actualMissingChildren.AddRange(UpdateRef( missingChild, _oldRefs, newChildren, _claimedGadgets));
                                }
                                else
                                {
                                    // it is a direct child that found no match
                                    actualMissingChildren.Add(missingChild);
                                }
                                
                                // also look for the children of the missing child under this possible match

                                List<GUIBase> otherChildren = new List<GUIBase>();
                                
                                missingChild.FindGadgets(typeof(GUIBase), otherChildren, true, true);
                                
                                foreach(GUIBase otherMissingChild in otherChildren)
                                {
                                    actualMissingChildren.AddRange(UpdateRef(otherMissingChild, _oldRefs, newChildren, _claimedGadgets));
                                }

                                foreach(GUIBase _actualMissingChild in actualMissingChildren)
                                {
                                    // Reports each gadget only once, and only if a handle still
                                    // waits for it. Gadgets that no handle tracks need no report.
                                    if (!failedContainedRefs.Contains(_actualMissingChild))
                                    {
                                        DialogEditorGadgetRef failedRef;
                                        WeakReference<DialogEditorGadgetRef> failedWeakRef = _oldRefs.Find(x => x.TryGetTarget(out failedRef) && failedRef.GUIBaseRef == _actualMissingChild );
                                        if (failedWeakRef != null)
                                        {
                                            failedContainedRefs.Add(_actualMissingChild);
                                        }
                                    }
                                }

                            }
                        }
                        
                        // Returns after the first match, so later new gadgets with the same
                        // LayoutID are left for other old gadgets.
                        return failedContainedRefs;
                    }
                }
            }
            
            failedContainedRefs.Add(_oldGadget);
            
            return failedContainedRefs;
        }
        
        
        /// <summary>
        /// Caches the gadget under its three views. An interface the gadget lacks becomes null, and
        /// passing null clears all three.
        /// </summary>
        private void UpdateGadgetRef(GUIBase _gadget)
        {
            GUIBaseRef = _gadget;            
            IGadgetRef = _gadget as IGadget;
            IEditingGadgetRef = _gadget as IEditingGadget;
        }
        
        public GUIBase GUIBaseRef
        {
            get;
            private set;
        }
        
        public IGadget IGadgetRef
        {
            get; private set;
        }
        
        public IEditingGadget IEditingGadgetRef
        {
            get; private set;
        }
    }

}
