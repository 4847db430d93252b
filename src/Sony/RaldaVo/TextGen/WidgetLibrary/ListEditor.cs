/*
 * Shows a bound generic list as a column of labels, one per item, each of which can open a nested
 * editor for its item, and lets items be dropped in to replace or append. OnDataContextChange
 * rebuilds the "client" canvas from the bound list and fills `items` and `labels` in step, so
 * index i in both refers to the same entry. The label handlers map a label back to its item
 * through that shared index and raise the public events. Drag-and-drop uses ItemHittest on label
 * positions and the trailing "item_last" node to choose between replacing and appending.
 * ExternalUpdate keeps the current widgets while the same list still holds the same item
 * references; otherwise it rebuilds.
 */
namespace Sony.RaldaVo.TextGen.WidgetLibrary {
    public class ListEditor : MetaObjectEditor
    {
        /// <summary>
        /// Widget that currently has the "drophover" activation tag switched on. This is either
        /// this editor (append) or one label (replace), and it is null when nothing is highlighted.
        /// </summary>
        Sony.RaldaVo.TextGen.CoreUI.Widget dropHover=null;
        /// <summary>
        /// `items` and `labels` are parallel lists and are only cleared or filled together in
        /// OnDataContextChange, so one IndexOf result indexes both.
        /// </summary>
        System.Collections.Generic.List<object> items=new System.Collections.Generic.List<object>();
        System.Collections.Generic.List<Label> labels=new System.Collections.Generic.List<Label>();
        /// <summary>
        /// Nested item editors, created on demand when a label is expanded. This is the live list
        /// handed to the base class through ContainedWidgetList.
        /// </summary>
        System.Collections.Generic.List<Sony.RaldaVo.TextGen.CoreUI.Widget> editors=new System.Collections.Generic.List<Sony.RaldaVo.TextGen.CoreUI.Widget>();
        /// <summary>
        /// List instance used by the last rebuild, or null after a rebuild with no data context.
        /// ExternalUpdate compares it by reference with the current bound list.
        /// </summary>
        object listPrev=null;
        /// <summary>
        /// Gates both the drop query and the drop itself.
        /// </summary>
        bool allowDrop=true;

        public ListEditor(Sony.RaldaVo.TextGen.CoreUI.StyleSheet stylesheet, string skin)
            : base(stylesheet, string.IsNullOrEmpty(skin) ? "#client clean.xml" : skin, null) {
            DragDropQuery += ListEditor_DragDropQuery;
            DragDropEnter += ListEditor_DragDropEnter;
            DragDropLeave += ListEditor_DragDropLeave;
            DragDropOver += ListEditor_DragDropOver;
            DragDropDrop += ListEditor_DragDropDrop;
            // The sub-hit-test handler below routes every drag-drop hit test to this editor, so
            // the drag events arrive here even when a label is under the pointer.
            Subhittest += ListEditor_Subhittest;
            Skin.HitTarget = true;
        }

        public void BeginRename(object itemToRename) {
            // An item that is not in the list leaves the label untouched.
            int index = items.IndexOf(itemToRename);
            if (index >= 0) {
                Label label = labels[index];
                Sony.RaldaVo.TextGen.CoreUI.Widget.ScrollToShow(label);
                if (label != null) {
                    label.BeginRename();
                }
            }
        }

        public event DeleteHandler DeleteItems;

        public event RenameHandler RenameItem;

        public event SaveHandler SaveItem;

        public event FavoritesHandler ShowFavorites;

        public event SelectedHandler ItemSelected;

        public event SelectionChangeHandler SelectionChanged;

        /// <summary>
        /// Drag-drop tests resolve to the editor itself, while ordinary hits still go to the child
        /// node that was found.
        /// </summary>
        Sony.RaldaVo.TextGen.CoreGraphics.Node ListEditor_Subhittest(Sony.RaldaVo.TextGen.CoreGraphics.Node subnode, bool dragDropTest) {
            if (dragDropTest) {
                return this;
            }
            return subnode;
        }

        /// <summary>
        /// Element type of the bound list, taken from the first generic argument of its runtime
        /// type, so List&lt;T&gt; gives T. A null or non-generic value gives object.
        /// </summary>
        System.Type ListItemType {
            get {
                object list = AttachedProperty;
                if (list != null) {
                    System.Type[] args = list.GetType().GetGenericArguments();
                    if (args.Length > 0) {
                        return args[0];
                    }
                }
                return typeof(object);
            }
        }

        /// <summary>
        /// Returns the index of the last label whose top edge, converted into this editor's
        /// coordinates, is above the point. Points above the first label still give 0, and points
        /// below the top of "item_last" give -1, meaning append. Example: label tops at 0, 20 and
        /// 40 with "item_last" at 60 give 1 for y=25, 0 for y=-5 and -1 for y=70.
        /// </summary>
        int ItemHittest(System.Drawing.PointF ptf) {
            int index = 0;
            for (int i = 0; i < labels.Count; i++) {
                System.Drawing.PointF pos = labels[i].Convert(new System.Drawing.PointF(0f, 0f), 11u, this);
                if (ptf.Y > pos.Y) {
                    index = i;
                }
            }
            Sony.RaldaVo.TextGen.CoreGraphics.NodeLibrary.CanvasNode last =
                (Sony.RaldaVo.TextGen.CoreGraphics.NodeLibrary.CanvasNode)FindChildById("item_last");
            System.Drawing.PointF lastPos = last.Convert(new System.Drawing.PointF(0f, 0f), 11u, this);
            if (ptf.Y > lastPos.Y) {
                index = -1;
            }
            return index;
        }

        /// <summary>
        /// Accepts only data that carries the list's element type and implements ICloneable. A
        /// clone, not the dragged object itself, is stored in the list.
        /// </summary>
        void ListEditor_DragDropDrop(System.Windows.Forms.IDataObject data, System.Drawing.PointF ptf) {
            if (!allowDrop) {
                return;
            }
            object list = AttachedProperty;
            int index = ItemHittest(ptf);
            if (list == null) {
                return;
            }
            object dropped = data.GetData(ListItemType);
            if (dropped != null && dropped is System.ICloneable) {
                Sony.RaldaVo.TextGen.CorePrimitives.DataBinding.GenericList genericList =
                    new Sony.RaldaVo.TextGen.CorePrimitives.DataBinding.GenericList(list);
                // Replacing is allowed only when the data also offers the runtime type of the item
                // being hit; otherwise the drop falls back to appending at the end.
                if (index >= 0) {
                    object target = genericList.GetItem(index);
                    if (!data.GetDataPresent(target.GetType())) {
                        index = -1;
                    }
                }
                if (index < 0) {
                    genericList.Insert(genericList.Count, ((System.ICloneable)dropped).Clone());
                } else {
                    genericList.RemoveAt(index);
                    genericList.Insert(index, ((System.ICloneable)dropped).Clone());
                }
                // The list was changed directly, so the widgets are rebuilt before the change is
                // reported as a value change.
                OnDataContextChange(false);
                NotifyChange(new Sony.RaldaVo.TextGen.CoreUI.Editor.ChangeDetails(
                    Sony.RaldaVo.TextGen.CoreUI.Editor.ChangeDetails.CategoryEnum.Value));
            }
        }

        /// <summary>
        /// Only ever raises `allow` to true and never resets it. A drag whose data lacks the
        /// element type is left as it was.
        /// </summary>
        void ListEditor_DragDropQuery(
            System.Windows.Forms.IDataObject data, System.Drawing.PointF ptf, ref bool allow
        ) {
            if (allowDrop && data.GetDataPresent(ListItemType)) {
                allow = true;
            }
        }

        void ListEditor_DragDropLeave() {
            if (dropHover != null) {
                dropHover.ToggleActivationTags("drophover", false);
                dropHover = null;
            }
        }

        void ListEditor_DragDropEnter(System.Windows.Forms.IDataObject data, System.Drawing.PointF ptf) {}

        /// <summary>
        /// Highlights the label under the pointer when the drop would replace that item, using the
        /// same type test as the drop. Otherwise it highlights the whole editor, since the drop
        /// will append.
        /// </summary>
        void ListEditor_DragDropOver(System.Windows.Forms.IDataObject data, System.Drawing.PointF ptf) {
            int index = ItemHittest(ptf);
            Sony.RaldaVo.TextGen.CoreUI.Widget hover = this;
            if (index >= 0) {
                Sony.RaldaVo.TextGen.CorePrimitives.DataBinding.GenericList genericList =
                    new Sony.RaldaVo.TextGen.CorePrimitives.DataBinding.GenericList(AttachedProperty);
                object target = genericList.GetItem(index);
                if (data.GetDataPresent(target.GetType())) {
                    hover = labels[index];
                }
            }
            // Tags are toggled only when the target changes, so the previous highlight is switched
            // off before the new one is switched on.
            if (hover != dropHover) {
                if (dropHover != null) {
                    dropHover.ToggleActivationTags("drophover", false);
                }
                dropHover = hover;
                dropHover.ToggleActivationTags("drophover", true);
            }
        }

        /// <summary>
        /// Matches on the full type name prefix, so any closed
        /// System.Collections.Generic.List&lt;T&gt; qualifies, as does any other type whose full
        /// name begins the same way.
        /// </summary>
        public override bool IsSupportedType(System.Type type) {
            return type.FullName.StartsWith("System.Collections.Generic.List");
        }

        /// <summary>
        /// Returns the live field, so widgets that CreateWidgets adds to it are visible to the base
        /// class.
        /// </summary>
        protected override System.Collections.Generic.List<Sony.RaldaVo.TextGen.CoreUI.Widget>
        ContainedWidgetList() {
            return editors;
        }

        public override void UpdateChecks(bool recursive) {
            base.UpdateChecks(recursive);
        }

        public override void UpdateLabels(bool recursive, bool typechange) {}

        /// <summary>
        /// Full rebuild. The client canvas and all three lists are cleared first so the parallel
        /// indexes stay aligned. A null context leaves the list empty and forgets the previous
        /// list.
        /// </summary>
        public override void OnDataContextChange(bool typechange) {
            object context = ActiveDataContext;
            Sony.RaldaVo.TextGen.CoreGraphics.NodeLibrary.CanvasNode client =
                (Sony.RaldaVo.TextGen.CoreGraphics.NodeLibrary.CanvasNode)Skin.FindChildById("client");
            client.RemoveAll();
            items.Clear();
            labels.Clear();
            editors.Clear();
            if (context == null) {
                listPrev = null;
                return;
            }
            object list = Sony.RaldaVo.TextGen.CorePrimitives.DataBinding.GetProperty(context, Binding);
            Sony.RaldaVo.TextGen.CorePrimitives.DataBinding.GenericList genericList =
                new Sony.RaldaVo.TextGen.CorePrimitives.DataBinding.GenericList(list);
            int count = genericList.Count;
            for (int i = 0; i < count; i++) {
                object item = genericList.GetItem(i);
                // The same index string forms the label id ("item_" prefix) and the label's
                // binding path. EditorFromLabel later derives the nested editor's id from that
                // label id.
                string indexString = Sony.RaldaVo.TextGen.CorePrimitives.DataBinding.IndexPropertyString(item.GetType(), i);
                string id = "item_" + indexString;
                Label label = new Label(StyleSheet, StyleSheet.GetSkin(this, typeof(Label), id), item.ToString(), false, false);
                client.Add(label);
                label.Id = id;
                label.Binding = Binding + "." + indexString;
                StyleSheet.ApplyStyleSheet(this, label);
                Sony.RaldaVo.TextGen.CorePrimitives.DisplayAttribute display =
                    (Sony.RaldaVo.TextGen.CorePrimitives.DisplayAttribute)Sony.RaldaVo.TextGen.CorePrimitives.DataBinding.GetAttribute(
                        context, Binding, typeof(Sony.RaldaVo.TextGen.CorePrimitives.DisplayAttribute));
                // A check mark is shown only when the list property's DisplayAttribute names an
                // activation binding. That binding is evaluated against each item.
                if (display != null && display.ListItemActivationBinding != string.Empty) {
                    label.ShowCheckMark = true;
                    label.SetCheckDataBinding(item, display.ListItemActivationBinding);
                    label.CheckChanged += listItem_CheckChanged;
                }
                label.Delete += listItem_Delete;
                label.Rename += listItem_Rename;
                label.Save += listItem_Save;
                label.Favorites += listItem_Favorites;
                label.DataContext = context;
                label.FocusChanged += listItem_FocusChanged;
                label.Select += listItem_Select;
                label.ExpandCollapseChanged += listItem_ExpandCollapseChanged;
                items.Add(item);
                labels.Add(label);
            }
            // Drop targets get a trailing 2.5 em full-width "item_last" area below the labels,
            // which ItemHittest maps to append.
            if (DropTarget) {
                Sony.RaldaVo.TextGen.CoreGraphics.NodeLibrary.CanvasNode lastNode =
                    new Sony.RaldaVo.TextGen.CoreGraphics.NodeLibrary.CanvasNode("item_last", true);
                lastNode.Box.ContentRectangle = new Sony.RaldaVo.TextGen.CoreGraphics.Layout.LayoutRectangle(
                    new Sony.RaldaVo.TextGen.CoreGraphics.Layout.LayoutValue(1d, Sony.RaldaVo.TextGen.CoreGraphics.Layout.LayoutValue.UnitType.Relative),
                    new Sony.RaldaVo.TextGen.CoreGraphics.Layout.LayoutValue(2.5, Sony.RaldaVo.TextGen.CoreGraphics.Layout.LayoutValue.UnitType.Em));
                // Shape sized like the first label, or full size when the list is empty. It
                // carries the "drophover" activation tag that DragDropOver toggles on this editor.
                Sony.RaldaVo.TextGen.CoreGraphics.NodeLibrary.CanvasNode hoverNode =
                    new Sony.RaldaVo.TextGen.CoreGraphics.NodeLibrary.CanvasNode("drophover", false);
                if (labels.Count > 0) {
                    hoverNode.Box = labels[0].Box.Clone();
                } else {
                    hoverNode.Box.ContentRectangle = new Sony.RaldaVo.TextGen.CoreGraphics.Layout.LayoutRectangle(
                        Sony.RaldaVo.TextGen.CoreGraphics.Layout.LayoutRectangle.Preset.Full);
                }
                // Two colours with the same RGB, one half-transparent (alpha 128) and one opaque,
                // plus a width of 2.5.
                hoverNode.Style = new Sony.RaldaVo.TextGen.CoreGraphics.NodeLibrary.ShapeNodeStyle(
                    System.Drawing.Color.FromArgb(128, 163, 177, 194), System.Drawing.Color.FromArgb(255, 163, 177, 194), 2.5f);
                hoverNode.ActivationTags = "drophover";
                lastNode.Add(hoverNode);
                client.Add(lastNode);
            }
            InvalidateLayout();
            // Recorded last, so ExternalUpdate only takes its fast path after a rebuild that
            // completed.
            listPrev = list;
        }

        /// <summary>
        /// A node that is not among the labels is reported with a null item.
        /// </summary>
        void listItem_FocusChanged(Sony.RaldaVo.TextGen.CoreGraphics.Node node, bool gained) {
            if (SelectionChanged != null) {
                int index = labels.IndexOf((Label)node);
                SelectionChanged(this, index >= 0 ? items[index] : null, gained);
            }
        }

        /// <summary>
        /// A non-empty binding goes to the base class. An empty binding always returns true.
        /// </summary>
        public override bool ExternalUpdate(string binding) {
            if (binding != string.Empty) {
                return base.ExternalUpdate(binding);
            }
            bool handled = false;
            // Fast path: the same list instance, the same count and every item reference-equal in
            // order. Only the nested editors are refreshed, and the labels, including their text,
            // are kept. Example: appending one item changes the count, so the list is rebuilt.
            if (listPrev != null && listPrev == AttachedProperty) {
                Sony.RaldaVo.TextGen.CorePrimitives.DataBinding.GenericList genericList =
                    new Sony.RaldaVo.TextGen.CorePrimitives.DataBinding.GenericList(listPrev);
                if (genericList.Count == items.Count) {
                    int same = 0;
                    for (int i = 0; i < items.Count; i++) {
                        if (genericList.GetItem(i) != items[i]) {
                            break;
                        }
                        same++;
                    }
                    if (same == items.Count) {
                        foreach (Sony.RaldaVo.TextGen.CoreUI.Widget widget in editors) {
                            Sony.RaldaVo.TextGen.CoreUI.Editor editor = widget as Sony.RaldaVo.TextGen.CoreUI.Editor;
                            if (editor != null) {
                                editor.ExternalUpdate(string.Empty);
                            }
                        }
                        handled = true;
                    }
                }
            }
            if (!handled) {
                OnDataContextChange(false);
                handled = true;
            }
            return handled;
        }

        /// <summary>
        /// Finds the nested editor by swapping the "item_" prefix of the label id for "editor_". It
        /// returns null while the label has never been expanded.
        /// </summary>
        Sony.RaldaVo.TextGen.CoreUI.Editor EditorFromLabel(Label label) {
            Sony.RaldaVo.TextGen.CoreGraphics.NodeLibrary.CanvasNode client =
                (Sony.RaldaVo.TextGen.CoreGraphics.NodeLibrary.CanvasNode)Skin.FindChildById("client");
            return (Sony.RaldaVo.TextGen.CoreUI.Editor)client.FindChildById(label.Id.Replace("item_", "editor_"), false);
        }
        /// <summary>
        /// On the first expand or collapse, the item's editor is created through the style sheet
        /// and inserted into the client canvas directly after its label, and it is added to
        /// `editors`. Later calls only change its visibility.
        /// </summary>
        void listItem_ExpandCollapseChanged(Label label, bool expand) {
            Sony.RaldaVo.TextGen.CoreGraphics.NodeLibrary.CanvasNode client =
                (Sony.RaldaVo.TextGen.CoreGraphics.NodeLibrary.CanvasNode)Skin.FindChildById("client");
            Sony.RaldaVo.TextGen.CoreUI.Editor editor = EditorFromLabel(label);
            if (editor == null) {
                int index = labels.IndexOf(label);
                object item = items[index];
                string indexString = Sony.RaldaVo.TextGen.CorePrimitives.DataBinding.IndexPropertyString(item.GetType(), index);
                object list = Sony.RaldaVo.TextGen.CorePrimitives.DataBinding.GetProperty(ActiveDataContext, Binding);
                int position = client.Children.IndexOf(label);
                StyleSheet.CreateWidgets(editors, client, position + 1,
                    new Sony.RaldaVo.TextGen.CoreUI.StyleSheet.EditorFactory(Factory.GetEditorType),
                    list, item.GetType(), indexString, string.Empty, string.Empty, true,
                    new Sony.RaldaVo.TextGen.CoreUI.Editor.ChangeHandler(ContainedEditor_Changed),
                    new Sony.RaldaVo.TextGen.CoreUI.StyleSheet.PostConstructionCallback(PostConstructBind),
                    new object[0]);
                editor = EditorFromLabel(label);
            }
            if (editor != null) {
                editor.Visible = expand;
            }
        }

        /// <summary>
        /// Every check-mark change is reported as a value change of this editor.
        /// </summary>
        void listItem_CheckChanged(Label label, bool expand) {
            NotifyChange(new Sony.RaldaVo.TextGen.CoreUI.Editor.ChangeDetails(
                Sony.RaldaVo.TextGen.CoreUI.Editor.ChangeDetails.CategoryEnum.Value));
        }

        void listItem_Select(Label label) {
            if (ItemSelected != null) {
                int index = labels.IndexOf(label);
                object item = items[index];
                ItemSelected(this, item);
            }
        }

        /// <summary>
        /// Makes sure the nested editor exists, creating it hidden when needed, then fulfils save
        /// subscriptions with that editor as the source.
        /// </summary>
        void listItem_Save(Label label) {
            Sony.RaldaVo.TextGen.CoreUI.Editor editor = EditorFromLabel(label);
            if (editor == null) {
                listItem_ExpandCollapseChanged(label, false);
                editor = EditorFromLabel(label);
            }
            if (editor != null) {
                FulfillSubscriptions(editor, MetaObjectEditor.MetaEventType.Save, label);
            }
        }

        /// <summary>
        /// A subscribed handler takes over completely. Otherwise the nested editor is created
        /// hidden if missing, and the subscriptions are fulfilled with this list editor as the
        /// source.
        /// </summary>
        void listItem_Favorites(Label label) {
            if (ShowFavorites != null) {
                int index = labels.IndexOf(label);
                object item = items[index];
                ShowFavorites(this, label, item);
                return;
            }
            Sony.RaldaVo.TextGen.CoreUI.Editor editor = EditorFromLabel(label);
            if (editor == null) {
                listItem_ExpandCollapseChanged(label, false);
                editor = EditorFromLabel(label);
            }
            if (editor != null) {
                FulfillSubscriptions(this, MetaObjectEditor.MetaEventType.ShowFavorites, label);
            }
        }

        /// <summary>
        /// Removal is left to the DeleteItems handler, and nothing happens without one.
        /// ExternalUpdate then rebuilds when the list has changed.
        /// </summary>
        void listItem_Delete(Label label) {
            if (DeleteItems != null) {
                int index = labels.IndexOf(label);
                object item = items[index];
                // Computed before the deletion. Removing the last row moves focus to the next
                // widget, because no row follows; otherwise the previous focus is restored.
                bool wasLast = index == items.Count - 1;
                System.Collections.Generic.List<object> toDelete = new System.Collections.Generic.List<object>();
                toDelete.Add(item);
                DeleteItems(this, toDelete);
                ExternalUpdate(string.Empty);
                if (wasLast) {
                    bool wrapped = false;
                    WidgetHost.Focus = WidgetHost.GetNextWidget(true, ref wrapped);
                } else {
                    WidgetHost.RestoreFocus();
                }
                NotifyChange(this, Sony.RaldaVo.TextGen.CoreUI.Editor.ChangeDetails.Undefined);
            }
        }

        /// <summary>
        /// The handler performs the rename, and the list is then rebuilt from the item strings.
        /// Focus moves to the first label whose text equals the new name, so it only follows when
        /// the renamed item's ToString returns that name.
        /// </summary>
        void listItem_Rename(Label label, string name) {
            if (RenameItem != null) {
                int index = labels.IndexOf(label);
                object item = items[index];
                RenameItem(this, item, name);
                ExternalUpdate(string.Empty);
                NotifyChange(this, Sony.RaldaVo.TextGen.CoreUI.Editor.ChangeDetails.Undefined);
                foreach (Label renamed in labels) {
                    if (renamed.Text == name) {
                        Sony.RaldaVo.TextGen.CoreUI.Widget.ScrollToShow(renamed);
                        WidgetHost.Focus = renamed;
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Receives the items to remove, currently always a single item.
        /// </summary>
        public delegate void DeleteHandler(
            ListEditor editor, System.Collections.Generic.List<object> itemsToDelete
        );

        public delegate void FavoritesHandler(ListEditor editor, Label label, object item);

        public delegate void RenameHandler(ListEditor editor, object item, string newName);

        public delegate void SaveHandler(ListEditor editor, object item);

        public delegate void SelectedHandler(ListEditor editor, object item);

        /// <summary>
        /// Receives a null item when the focus change came from a node that is not among the
        /// labels.
        /// </summary>
        public delegate void SelectionChangeHandler(ListEditor editor, object item, bool selectionGained);
    }
}
