/*
 * Shows each item of a bound generic list as a Label under the skin's "client" node and turns
 * label actions into item-level events for subscribers. OnDataContextChange rebuilds the parallel
 * items and labels lists together, so an item and its label always share an index, and the
 * handlers map a label back to its item through labels.IndexOf. Expanding, saving or showing
 * favorites on a label creates a nested editor on demand, found by turning the label's "item_" id
 * prefix into "editor_". The drag-drop handlers locate the row under the pointer with ItemHittest,
 * and a drop clones the dragged value to replace that row or append it. ExternalUpdate with an
 * empty binding updates label texts in place when the list instance and its items are unchanged,
 * and otherwise rebuilds.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using CalsaVel.RaldaVo.TextGen.CoreGraphics;
using CalsaVel.RaldaVo.TextGen.CoreGraphics.Layout;
using CalsaVel.RaldaVo.TextGen.CoreGraphics.NodeLibrary;
using CalsaVel.RaldaVo.TextGen.CorePrimitives;
using GenericList = CalsaVel.RaldaVo.TextGen.CorePrimitives.DataBinding.GenericList;
using CalsaVel.RaldaVo.TextGen.CoreUI;
using CalsaVel.RaldaVo.TextGen.CoreUI.Managers.InputManager;

namespace CalsaVel.RaldaVo.TextGen.WidgetLibrary
{
    public class ListEditor : MetaObjectEditor
    {
        public delegate void DeleteHandler(ListEditor editor, List<object> itemsToDelete);
        public event DeleteHandler DeleteItems;

        public delegate void RenameHandler(ListEditor editor, object item, string newName);
        public event RenameHandler RenameItem;

        public delegate void SaveHandler(ListEditor editor, object item);
        public event SaveHandler SaveItem;

        public delegate void FavoritesHandler(ListEditor editor, Label label, object item);
        public event FavoritesHandler ShowFavorites;

        public delegate void SelectedHandler(ListEditor editor, object item);
        public event SelectedHandler ItemSelected;

        public delegate void SelectionChangeHandler(ListEditor editor, object item, bool selectionGained);
        public event SelectionChangeHandler SelectionChanged;

        Widget dropHover;
        List<object> items = new List<object>();
        List<Label> labels = new List<Label>();
        List<Widget> editors = new List<Widget>();
        object listPrev;
        bool allowDrop = true;

        /// <summary>
        /// A null or empty skin name falls back to the "#client clean.xml" skin.
        /// </summary>
        public ListEditor(StyleSheet stylesheet, string skin)
            :
            base(stylesheet, (skin == null || skin == string.Empty) ? "#client clean.xml" : skin, null)
        {
            DragDropQuery += new DragDropQueryHandler(ListEditor_DragDropQuery);
            DragDropEnter += new DragDropHandler(ListEditor_DragDropEnter);
            DragDropLeave += new DragDropLeaveHandler(ListEditor_DragDropLeave);
            DragDropOver += new DragDropHandler(ListEditor_DragDropOver);
            DragDropDrop += new DragDropHandler(ListEditor_DragDropDrop);
            // The Subhittest handler lets the editor itself take drag-drop hits, so its drag
            // handlers receive the events instead of the labels beneath the pointer.
            Subhittest += new SubHittestHandler(ListEditor_Subhittest);
            Skin.HitTarget = true;
        }

        /// <summary>
        /// Does nothing for an item not in the list; otherwise scrolls the matching label into view
        /// before starting its in-place rename.
        /// </summary>
        public void BeginRename(object itemToRename)
        {
            int i = items.IndexOf(itemToRename);
            if (i >= 0)
            {
                Label label = labels[i];
                ScrollToShow(label);
                if (label != null)
                {
                    label.BeginRename();
                }
            }
        }

        /// <summary>
        /// During a drag-drop hit test the editor returns itself; ordinary hit tests return the
        /// child node that was hit.
        /// </summary>
        Node ListEditor_Subhittest(Node subnode, bool dragDropTest)
        {
            if (dragDropTest)
            {
                return this;
            }
            return subnode;
        }

        /// <summary>
        /// Element type of the attached list, taken as its first generic type argument, so a
        /// List&lt;Foo&gt; gives Foo. A null attached object or a non-generic type gives object.
        /// </summary>
        Type ListItemType
        {
            get
            {
                object associatedObject = AttachedProperty;
                if (associatedObject != null)
                {
                    Type associatedType = associatedObject.GetType();
                    Type[] typeArgs = associatedType.GetGenericArguments();
                    if (typeArgs.Length > 0)
                    {
                        return typeArgs[0];
                    }
                }
                return typeof(object);
            }
        }

        /// <summary>
        /// Returns the index of the last label whose top edge, in this editor's coordinates, lies
        /// above the point. With label tops at 0, 20 and 40, a point at Y 25 gives 1, and a point
        /// at Y 20 gives 0 because the test is strict. A point above the first label also gives 0.
        /// A point below the "item_last" marker gives -1, which the drop handler treats as
        /// "append".
        /// </summary>
        int ItemHittest(PointF ptf)
        {
            int hitIndex = 0;
            for (int i = 0; i < labels.Count; i++)
            {
                PointF subpoint = labels[i].Convert(new PointF(0, 0), Node.ConvertMode.Ancestor, this);
                if (ptf.Y > subpoint.Y)
                {
                    hitIndex = i;
                }
            }
            // The "item_last" node is added only when OnDataContextChange runs with DropTarget
            // set.
            CanvasNode finalItem = (CanvasNode)FindChildById("item_last");
            PointF lastPoint = finalItem.Convert(new PointF(0, 0), Node.ConvertMode.Ancestor, this);
            if (ptf.Y > lastPoint.Y)
            {
                hitIndex = -1;
            }
            return hitIndex;
        }

        /// <summary>
        /// Accepts only a value that the data offers as the list's item type and that implements
        /// ICloneable. The list receives a clone, never the dragged object itself.
        /// </summary>
        void ListEditor_DragDropDrop(System.Windows.Forms.IDataObject data, PointF ptf)
        {
            if (allowDrop)
            {
                object associatedObject = AttachedProperty;
                int hitIndex = ItemHittest(ptf);
                if (associatedObject != null)
                {
                    object value = data.GetData(ListItemType);
                    if (value != null && value is ICloneable)
                    {
                        GenericList list = new GenericList(associatedObject);
                        if (hitIndex >= 0)
                        {
                            object targetItem = list.GetItem(hitIndex);
                            // The hovered row is replaced only when the data also offers that
                            // row's own runtime type; otherwise the drop appends instead.
                            if (!data.GetDataPresent(targetItem.GetType()))
                            {
                                hitIndex = -1;
                            }
                        }
                        if (hitIndex < 0)
                        {
                            list.Insert(list.Count, ((ICloneable)value).Clone());
                        }
                        else
                        {
                            // Removing then inserting at the same index swaps the row in place, so
                            // the list's count stays the same.
                            list.RemoveAt(hitIndex);
                            list.Insert(hitIndex, ((ICloneable)value).Clone());
                        }
                        // Rebuilds the labels from the changed list, then reports the change as a
                        // ListChange.
                        OnDataContextChange(false);
                        NotifyChange(new CoreUI.Editor.ChangeDetails(CoreUI.Editor.ChangeDetails.CategoryEnum.ListChange));
                    }
                }
            }
        }

        void ListEditor_DragDropQuery(System.Windows.Forms.IDataObject data, PointF ptf, ref bool allow)
        {
            // Only ever sets allow to true, so in every other case the caller's value is left as
            // it was.
            if (allowDrop)
            {
                if (data.GetDataPresent(ListItemType))
                {
                    allow = true;
                }
            }
        }

        /// <summary>
        /// Clears the highlight left by the last DragDropOver call.
        /// </summary>
        void ListEditor_DragDropLeave()
        {
            if (dropHover != null)
            {
                dropHover.ToggleActivationTags("drophover", false);
                dropHover = null;
            }
        }

        void ListEditor_DragDropEnter(System.Windows.Forms.IDataObject data, PointF ptf)
        {
        }

        /// <summary>
        /// Highlights the hovered label when the data offers that row's item type; otherwise it
        /// highlights the whole editor. The tags are toggled only when the highlight target
        /// changes, so repeated over-events with the same target cost nothing.
        /// </summary>
        void ListEditor_DragDropOver(System.Windows.Forms.IDataObject data, PointF ptf)
        {
            int hitIndex = ItemHittest(ptf);
            Widget hover = this;
            if (hitIndex >= 0)
            {
                GenericList list = new GenericList(AttachedProperty);
                object targetItem = list.GetItem(hitIndex);
                if (data.GetDataPresent(targetItem.GetType()))
                {
                    hover = labels[hitIndex];
                }
            }
            if (hover != dropHover)
            {
                if (dropHover != null)
                {
                    dropHover.ToggleActivationTags("drophover", false);
                }
                dropHover = hover;
                dropHover.ToggleActivationTags("drophover", true);
            }
        }

        public override bool IsSupportedType(Type type)
        {
            // Prefix match on the full type name, so a List<T> of any T is accepted.
            return type.FullName.StartsWith("System.Collections.Generic.List");
        }

        /// <summary>
        /// Exposes only the nested editors created by expanding labels; the labels themselves are
        /// not included.
        /// </summary>
        protected override List<Widget> ContainedWidgetList()
        {
            return editors;
        }

        public override void UpdateChecks(bool recursive)
        {
            base.UpdateChecks(recursive);
        }

        public override void UpdateLabels(bool recursive, bool typechange)
        {
        }

        /// <summary>
        /// Discards all rows, labels and nested editors and recreates one label per list item. The
        /// three lists are cleared together so that indexes stay aligned.
        /// </summary>
        public override void OnDataContextChange(bool typechange)
        {
            object activeContext = ActiveDataContext;
            CoreGraphics.NodeLibrary.CanvasNode listTarget = (CoreGraphics.NodeLibrary.CanvasNode)(Skin.FindChildById("client"));
            listTarget.RemoveAll();
            items.Clear();
            labels.Clear();
            editors.Clear();
            if (activeContext != null)
            {
                object value = DataBinding.GetProperty(activeContext, Binding);
                GenericList wrapper = new GenericList(value);
                int count = wrapper.Count;
                for (int i = 0; i < count; i++)
                {
                    object obj = wrapper.GetItem(i);
                    // The label id is "item_" plus the item's index property. The label's binding
                    // extends the list binding with the same index property, so it points at that
                    // element.
                    string indexProperty = DataBinding.IndexPropertyString(obj.GetType(), i);
                    string itemId = "item_" + indexProperty;
                    string label = obj.ToString();
                    Label itemLabel = new Label(StyleSheet, StyleSheet.GetSkin(this, typeof(Label), itemId), label, false, false);
                    listTarget.Add(itemLabel);
                    itemLabel.Id = itemId;
                    itemLabel.Binding = Binding + "." + indexProperty;
                    StyleSheet.ApplyStyleSheet(this, itemLabel);
                    // When the list's DisplayAttribute names a ListItemActivationBinding, each
                    // label shows a check mark bound to that property on its item.
                    DisplayAttribute attrib = (DisplayAttribute)(DataBinding.GetAttribute(activeContext, Binding, typeof(DisplayAttribute)));
                    if (attrib != null)
                    {
                        if (attrib.ListItemActivationBinding != string.Empty)
                        {
                            itemLabel.ShowCheckMark = true;
                            itemLabel.SetCheckDataBinding(obj, attrib.ListItemActivationBinding);
                            itemLabel.CheckChanged += new Label.CheckChangeHandler(listItem_CheckChanged);
                        }
                    }
                    itemLabel.Delete += new Label.DeleteHandler(listItem_Delete);
                    itemLabel.Rename += new Label.RenameHandler(listItem_Rename);
                    itemLabel.Save += new Label.SaveHandler(listItem_Save);
                    itemLabel.Favorites += new Label.FavoritesHandler(listItem_Favorites);
                    // Labels share the editor's data context, so their indexed bindings resolve
                    // against the same object as the list binding.
                    itemLabel.DataContext = activeContext;
                    itemLabel.FocusChanged += new FocusHandler(listItem_FocusChanged);
                    itemLabel.Select += new Label.SelectHandler(listItem_Select);
                    itemLabel.ExpandCollapseChanged += new Label.ExpandCollapseHandler(listItem_ExpandCollapseChanged);
                    items.Add(obj);
                    labels.Add(itemLabel);
                }
                if (DropTarget)
                {
                    // Thin full-width marker after the last row. ItemHittest uses its position to
                    // detect a point past the end of the list.
                    CoreGraphics.NodeLibrary.CanvasNode itemLast = new CanvasNode("item_last", true);
                    itemLast.Box.ContentRectangle = new LayoutRectangle(new LayoutValue(1.0, LayoutValue.UnitType.Wildcard), new LayoutValue(2.5, LayoutValue.UnitType.Pixels));

                    // Highlight shape carrying the "drophover" activation tag, the same tag the
                    // drag handlers toggle. It takes the first label's box, or fills the whole
                    // area when the list is empty.
                    CoreGraphics.NodeLibrary.CanvasNode itemHover = new CanvasNode("drophover", false);
                    if (labels.Count > 0)
                    {
                        itemHover.Box = labels[0].Box.Clone();
                    }
                    else
                    {
                        itemHover.Box.ContentRectangle = new LayoutRectangle(LayoutRectangle.Preset.Full);
                    }
                    itemHover.Style = new ShapeNodeStyle(Color.FromArgb(128, 163, 177, 194), Color.FromArgb(255, 163, 177, 194), 2.5f);
                    itemHover.ActivationTags = "drophover";
                    itemLast.Add(itemHover);
                    listTarget.Add(itemLast);
                }
                InvalidateLayout();
                // Records the list instance so that ExternalUpdate can tell whether the same list
                // is still attached.
                listPrev = value;
            }
            else
            {
                listPrev = null;
            }
        }

        /// <summary>
        /// Reports a null item when the node is not one of the current labels.
        /// </summary>
        void listItem_FocusChanged(Node node, bool gained)
        {
            if (SelectionChanged != null)
            {
                int itemIndex = labels.IndexOf((Label)node);
                SelectionChanged(this, (itemIndex >= 0) ? items[itemIndex] : null, gained);
            }
        }

        /// <summary>
        /// An empty binding means the list itself may have changed. When the list instance and its
        /// items are unchanged, only the labels' texts (an item may have been renamed) and the
        /// nested editors are refreshed. This keeps the existing labels, focus and expanded editors.
        /// </summary>
        public override bool ExternalUpdate(string binding)
        {
            if (binding == string.Empty)
            {
                // Both comparisons use object references: the list must be the same instance and
                // every element the same object.
                if (listPrev != null && listPrev == AttachedProperty)
                {
                    GenericList wrapper = new GenericList(listPrev);
                    if (wrapper.Count == items.Count)
                    {
                        int changes = 0;
                        // With 3 items all still identical, changes reaches 3 and only texts and
                        // nested editors are refreshed. The first differing element stops the
                        // loop, and the code falls through to a full rebuild.
                        for (int i = 0; i < items.Count; i++)
                        {
                            object obj = wrapper.GetItem(i);
                            if (obj != items[i])
                            {
                                break;
                            }
                            labels[i].Text = obj.ToString();
                            changes++;
                        }
                        if (changes == items.Count)
                        {
                            foreach (Widget editor in editors)
                            {
                                if (editor is CoreUI.Editor)
                                {
                                    CoreUI.Editor subeditor = (CoreUI.Editor)editor;
                                    subeditor.ExternalUpdate(string.Empty);
                                }
                            }
                            return true;
                        }
                    }
                }
                OnDataContextChange(false);
                return true;
            }
            else
            {
                return base.ExternalUpdate(binding);
            }
        }

        /// <summary>
        /// Finds the nested editor paired with a label by swapping the "item_" prefix of the
        /// label's id for "editor_"; it returns null if none has been created yet.
        /// </summary>
        CoreUI.Editor EditorFromLabel(Label label)
        {
            CoreGraphics.NodeLibrary.CanvasNode listTarget = (CoreGraphics.NodeLibrary.CanvasNode)(Skin.FindChildById("client"));
            return (CoreUI.Editor)(listTarget.FindChildById(label.Id.Replace("item_", "editor_"), false));
        }

        /// <summary>
        /// The nested editor is built only on the first expand or collapse. It goes into the client
        /// node right after its label and into the editors list. Later calls only set its
        /// visibility.
        /// </summary>
        void listItem_ExpandCollapseChanged(Label label, bool expand)
        {
            CoreGraphics.NodeLibrary.CanvasNode listTarget = (CoreGraphics.NodeLibrary.CanvasNode)(Skin.FindChildById("client"));
            CoreUI.Editor editor = EditorFromLabel(label);
            if (editor == null)
            {
                int labelIndex = labels.IndexOf(label);
                object item = items[labelIndex];
                string itemIndexProperty = DataBinding.IndexPropertyString(item.GetType(), labelIndex);
                object value = DataBinding.GetProperty(ActiveDataContext, Binding);
                int index = listTarget.Children.IndexOf(label);
                // The editor is looked up again by id after creation, since CreateWidgets does not
                // return it here.
                StyleSheet.CreateWidgets(editors, listTarget, index + 1, new StyleSheet.EditorFactory(Factory.GetEditorType), value, item.GetType(), itemIndexProperty, string.Empty, string.Empty, true, new CoreUI.Editor.ChangeHandler(ContainedEditor_Changed), new StyleSheet.PostConstructionCallback(PostConstructBind), new object[] { });
                editor = EditorFromLabel(label);
            }
            if (editor != null)
            {
                editor.Visible = expand;
            }
        }

        /// <summary>
        /// Any check-mark change is reported as a ListChange, whatever the new state.
        /// </summary>
        void listItem_CheckChanged(Label label, bool expand)
        {
            NotifyChange(new CoreUI.Editor.ChangeDetails(CoreUI.Editor.ChangeDetails.CategoryEnum.ListChange));
        }

        void listItem_Select(Label label)
        {
            if (ItemSelected != null)
            {
                int itemIndex = labels.IndexOf(label);
                object item = items[itemIndex];
                ItemSelected(this, item);
            }
        }

        /// <summary>
        /// If needed, calls the expand handler with false so the nested editor exists but stays
        /// hidden. Save subscriptions are then fulfilled on that nested editor.
        /// </summary>
        void listItem_Save(Label label)
        {
            CoreUI.Editor editor = EditorFromLabel(label);
            if (editor == null)
            {
                listItem_ExpandCollapseChanged(label, false);
                editor = EditorFromLabel(label);
            }
            if (editor != null)
            {
                FulfillSubscriptions(editor, MetaEventType.Save, label);
            }
        }

        /// <summary>
        /// A ShowFavorites subscriber receives the item directly. Without one, the hidden nested
        /// editor is still created, but subscriptions are fulfilled on this list editor.
        /// </summary>
        void listItem_Favorites(Label label)
        {
            if (ShowFavorites != null)
            {
                int itemIndex = labels.IndexOf(label);
                object item = items[itemIndex];
                ShowFavorites(this, label, item);
            }
            else
            {
                CoreUI.Editor editor = EditorFromLabel(label);
                if (editor == null)
                {
                    listItem_ExpandCollapseChanged(label, false);
                    editor = EditorFromLabel(label);
                }
                if (editor != null)
                {
                    FulfillSubscriptions(this, MetaEventType.ShowFavorites, label);
                }
            }
        }

        /// <summary>
        /// Nothing happens without a DeleteItems subscriber. The subscriber does the actual
        /// removal, and ExternalUpdate then sees a changed count and rebuilds.
        /// </summary>
        void listItem_Delete(Label label)
        {
            if (DeleteItems != null)
            {
                int index = labels.IndexOf(label);
                object obj = items[index];
                // Whether the item was last has to be captured before the rebuild, because
                // afterwards its index no longer exists. Deleting the last row moves focus to the
                // next widget; any other deletion restores the previous focus.
                bool lastItem = index == items.Count - 1;
                List<object> list = new List<object>();
                list.Add(obj);
                DeleteItems(this, list);
                ExternalUpdate(string.Empty);
                if (lastItem)
                {
                    bool adv;
                    WidgetHost.Focus = WidgetHost.GetNextWidget(true, out adv);
                }
                else
                {
                    WidgetHost.RestoreFocus();
                }
                NotifyChange(this, CoreUI.Editor.ChangeDetails.Undefined);
            }
        }

        /// <summary>
        /// After the subscriber renames the item and the labels are refreshed, focus moves to the
        /// first label whose text equals the new name. No label gets focus if the item's ToString
        /// does not return that name.
        /// </summary>
        void listItem_Rename(Label label, string name)
        {
            if (RenameItem != null)
            {
                int index = labels.IndexOf(label);
                object obj = items[index];
                RenameItem(this, obj, name);
                ExternalUpdate(string.Empty);
                NotifyChange(this, CoreUI.Editor.ChangeDetails.Undefined);
                foreach (Label l in labels)
                {
                    if (l.Text == name)
                    {
                        ScrollToShow(l);
                        WidgetHost.Focus = l;
                        return;
                    }
                }
            }
        }
    }
}
