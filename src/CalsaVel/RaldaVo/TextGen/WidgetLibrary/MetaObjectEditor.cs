/*
 * Builds a property sheet for whatever object is attached. It reflects over the object's readable
 * properties, groups them into pages by their DisplayAttribute category, and fills the skin's
 * "client" canvas with one row of widgets per property on the active page. OnDataContextChange
 * drives the work: GetPropertyGroups and GetActiveProperties pick the rows, the canvas is rebuilt
 * only when the attached type or the page changes, and otherwise the existing editors are just
 * rebound. Callbacks registered with SubscribeToFilteredEvents are kept in a list, matched by
 * stylesheet element filter and event type, and copied into nested MetaObjectEditors, both
 * existing ones and ones created later through PostConstructBind. Edits from contained editors go
 * to the subscriptions first and then bubble up through NotifyChange, while drags on the "grabber"
 * and "movehittest" nodes resize or move the editor.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Drawing;

using CalsaVel.RaldaVo.TextGen.CorePrimitives;
using CalsaVel.RaldaVo.TextGen.CoreGraphics;
using CalsaVel.RaldaVo.TextGen.CoreGraphics.NodeLibrary;
using CalsaVel.RaldaVo.TextGen.CoreUI;

namespace CalsaVel.RaldaVo.TextGen.WidgetLibrary
{
    public class MetaObjectEditor : Editor
    {
        /// <summary>
        /// Set by BeginDrag according to the node grabbed and cleared by EndDrag; Drag acts on
        /// whichever one is set.
        /// </summary>
        private bool resizing = false;
        private bool moving = false;
        /// <summary>
        /// Size and pin position captured at drag start. Drag adds the total pointer delta to these
        /// saved values rather than adding up per-event steps.
        /// </summary>
        private SizeF sizeSaved;
		private PointF anchorSaved;
		/// <summary>
		/// Type given to the constructor; IsSupportedType tests candidate types against it.
		/// </summary>
		private Type datatype;
		/// <summary>
		/// Runtime type of the last attached object; OnDataContextChange forces a rebuild when the
		/// attached object's type differs from it.
		/// </summary>
		private Type attachedType;
		/// <summary>
		/// Widgets created in the client canvas for the current page: row widgets and automation
		/// checks. It is cleared together with the canvas on every rebuild, and ExternalUpdate,
		/// subscription cascading, UpdateChecks and UpdateLabels all walk it.
		/// </summary>
		private List<Widget> widgets = new List<Widget>();
        /// <summary>
        /// Name of the active page. OnDataContextChange overwrites it with the page actually shown
        /// when the requested name does not exist.
        /// </summary>
        private string propertyGroupName = string.Empty;
        private bool showAllProperties = false;
        /// <summary>
        /// Both flags are read only by MetaObjectEditor_Subhittest, which uses them to turn off the
        /// move and resize handles.
        /// </summary>
        private bool disableMove = false;
        private bool disableResize = false;

        /// <summary>
        /// Raised by a left click with the id of the skin node that was hit.
        /// </summary>
        public delegate void CommandHandler(MetaObjectEditor editor, string id, Node node);
        public event CommandHandler Command;

        /// <summary>
        /// A null or empty skin falls back to "#emptyclient.xml". Click, drag and sub-hittest
        /// handling is wired only when a type is supplied.
        /// </summary>
        public MetaObjectEditor(StyleSheet stylesheet, string skin, Type type) : 
			base(stylesheet, skin == null || skin == string.Empty ? "#emptyclient.xml" : skin)
		{
			if (type != null)
			{
				datatype = type;
				Click += new ClickHandler(MetaObjectEditor_Click);
				BeginDrag += new BeginDragHandler(MetaObjectEditor_BeginDrag);
				Drag += new DragHandler(MetaObjectEditor_Drag);
				EndDrag += new EndDragHandler(MetaObjectEditor_EndDrag);
				Subhittest += new SubHittestHandler(MetaObjectEditor_Subhittest);
			}
		}

		/// <summary>
		/// True for datatype itself and for any type assignable to it, such as subclasses or
		/// implementers.
		/// </summary>
		public override bool IsSupportedType(Type type)
		{
			return datatype.IsAssignableFrom(type);
		}

		public override bool IsMetaEditor
		{
			get { return true; }
		}

		/// <summary>
		/// Reads the "title" text node of the skin and gives an empty string when the skin has
		/// none. The setter also copies the text to "titleEcho", but only when a "title" node
		/// exists.
		/// </summary>
		public string Title
		{
			get
			{
				TextNode titleNode = Skin.FindChildById("title") as TextNode;
				if (titleNode != null)
				{
					return titleNode.Text;
				}
				return string.Empty;
			}

			set
			{
				TextNode titleNode = Skin.FindChildById("title") as TextNode;
				if (titleNode != null)
				{
					titleNode.Text = value;
					TextNode titleEcho = Skin.FindChildById("titleEcho") as TextNode;
					if (titleEcho != null)
					{
						titleEcho.Text = value;
					}
				}
			}
		}

        public bool DisableResize
        {
            get { return disableResize; }
            set { disableResize = value; }
        }

        public bool DisableMove
        {
            get { return disableMove; }
            set { disableMove = value; }
        }

        public bool ShowAllProperties
        {
            get { return showAllProperties; }
            set { showAllProperties = value; }
        }

        /// <summary>
        /// The page selector built in OnDataContextChange binds to this property. The setter only
        /// stores the name; page_Changed performs the rebuild.
        /// </summary>
        [StringList(StringListAttribute.StringListCategory.PropertyGroups)]
        [PeerModifier()]
        public string ActivePropertyPage
        {
            get { return propertyGroupName; }
            set { propertyGroupName = value; }
        }

        public enum MetaEventType
        {
            /// <summary>
            /// Fires MetaEventHander() when selected element(s) in skin change in such a way as to force a full data refresh.
            /// </summary>
            EditorChange,

            /// <summary>
            /// Fires MetaEventHander() before a checkbox is rendered in such a way that its state can be externally determined. 
            /// The calling module sets the value of Check.Enabled internally, and will always proceed regardless of return type.
            /// </summary>
            QueryCheckState,
            
            /// <summary>
            /// Fires MetaEventHander() chained to clicking on a label with save visible.
            /// </summary>
            Save,
            
            /// <summary>
            /// Fires MetaEventHandler() chained to clicking on a label with favorites visible.
            /// </summary>
            ShowFavorites
        }
        /// <summary>
        /// The return value depends on the event. For EditorChange, true from any matching handler
        /// skips the default handling in ContainedEditor_Changed. For QueryCheckState, the value
        /// returned becomes the check's Enabled state.
        /// </summary>
        public delegate bool MetaEventHandler(Editor editor, Widget sourceWidget);

        /// <summary>
        /// Pairs a stylesheet element filter, built from a class and an id, with the handler, the
        /// event type and the flag for cascading into nested editors. Clone rebuilds the filter
        /// from the element's Class and Id.
        /// </summary>
        private class MetaEventSubscription : ICloneable
        {
            public readonly StyleSheet.Element Element;
            public readonly MetaEventHandler Handler;
            public readonly bool Recursive;
            public readonly MetaObjectEditor.MetaEventType EventType;
            public MetaEventSubscription(string classFilter, string idFilter, bool recursive, MetaObjectEditor.MetaEventType eventType, MetaEventHandler metaEventHandler)
            {
                this.Element = new StyleSheet.Element(classFilter, idFilter);
                this.Handler = metaEventHandler;
                this.Recursive = recursive;
                this.EventType = eventType;
            }
            public object Clone()
            {
                return new MetaEventSubscription(this.Element.Class, this.Element.Id, this.Recursive, this.EventType, this.Handler);
            }
        }
        /// <summary>
        /// Kept in registration order. FulfillSubscriptions calls every match, while UpdateChecks
        /// stops at the first matching QueryCheckState entry. Subscribing twice adds two entries.
        /// </summary>
        private List<MetaEventSubscription> subscriptions = new List<MetaEventSubscription>();
        /// <summary>
        /// Subscribe a callback to an event specified by an element filter.
        /// </summary>
        /// <param name="classFilter">skin class name to filter by or string.Empty to ignore class. This is temporarily required to be an actual skin class name since Nodes do not have a class name property.</param>
        /// <param name="idFilter">skin unique id to filter by or string.Empty to ignore id.</param>
        /// <param name="recursive">should lookup apply to nested editors of type MetaObjectEditor ?</param>
        /// <param name="eventType">which type of event to subscribe to</param>
        /// <param name="metaEventHandler">callback containing event specific code</param>
        public void SubscribeToFilteredEvents(string classFilter, string idFilter, bool recursive, MetaEventType eventType, MetaEventHandler metaEventHandler)
        {
            // Stored here first so that, when recursive, PostConstructBind can also hand it to
            // nested editors created by later rebuilds.
            this.subscriptions.Add(new MetaEventSubscription(classFilter, idFilter, recursive, eventType, metaEventHandler));

            // Only direct children in widgets are visited; each nested editor then cascades
            // further into its own widgets through the recursive call.
            if (this.widgets.Count > 0 & recursive) // cascade subscriptions down to any existing subordinate deep metaEditors
            {
                foreach (Widget child in this.widgets)
                {
                    if (child is MetaObjectEditor)
                    {
                        MetaObjectEditor childMOE = (MetaObjectEditor)child;
                        childMOE.SubscribeToFilteredEvents(classFilter, idFilter, recursive, eventType, metaEventHandler);
                    }
                }
            }
        }

        /// <summary>
        /// Returns true when at least one contained editor reports an update. For example, with
        /// this.Binding "Color", the binding "Color.Red" passes the prefix test, while "Colorful"
        /// does not because the "." separator is required.
        /// </summary>
        public override bool ExternalUpdate(string binding)
        {
            int updates = 0;
            // An empty binding means refresh everything. Otherwise only this editor's own binding
            // and the bindings under it are passed on to the contained editors; an editor with an
            // empty binding passes every binding on.
            if (binding == string.Empty || this.Binding == string.Empty || binding == this.Binding || binding.StartsWith(this.Binding + "."))
            {
                foreach (Widget child in this.widgets)
                {
                    if (child is Editor)
                    {
                        Editor editor = (Editor)child;
                        // An editor without its own DataContext receives the binding unchanged, in
                        // the same path form this editor received it.
                        if (editor.DataContext == null)
                        {
                            if (editor.ExternalUpdate(binding))
                            {
                                updates++;
                            }
                        }
                        else
                        {
                            // Strips this editor's prefix for children with their own DataContext.
                            // With binding "Color.Red" and Binding "Color", Remove(0, 6) leaves
                            // "Red". A binding equal to this.Binding, or an empty binding, becomes
                            // empty, meaning refresh all. An empty this.Binding passes the binding
                            // through unchanged.
                            string rootBinding = binding == this.Binding || binding == string.Empty ? string.Empty : (this.Binding == string.Empty ? binding : binding.Remove(0, Binding.Length + 1));
                            if (editor.ExternalUpdate(rootBinding))
                            {
                                updates++;
                            }
                        }
                    }
                }
            }
            return updates > 0;
        }
        #region Data context methods

        // look for displayattribute
        private DisplayAttribute GetDisplayAttribute(PropertyInfo prop)
        {
            // Inherited attributes are included; when several are present only the first is used.
            DisplayAttribute[] attributes = (DisplayAttribute[])prop.GetCustomAttributes(typeof(DisplayAttribute), true);
            if (attributes != null && attributes.Length > 0)
            {
                return attributes[0];
            }
            return null;
        }

        /// <summary>
        /// One page of the property sheet. Order is kept at the minimum Order of the attributed
        /// properties placed in it and decides page order.
        /// </summary>
        internal class PropertyGroup : IComparable
        {
            internal class PropertyItem : IComparable
            {
                public readonly PropertyInfo Property;
                public readonly DisplayAttribute DisplayAttrib;
                public PropertyItem(PropertyInfo property, DisplayAttribute displayAttrib)
                {
                    this.Property = property;
                    this.DisplayAttrib = displayAttrib;
                }
                /// <summary>
                /// Properties with attributes sort by ascending Order, for example Order 2 before
                /// Order 5 (2 - 5 = -3). An attributed property sorts before an unattributed one.
                /// </summary>
                public int CompareTo(object obj)
                {
                    PropertyItem cmp = (PropertyItem)obj;
                    if (DisplayAttrib != null && cmp.DisplayAttrib != null)
                    {
                        int result = DisplayAttrib.Order - cmp.DisplayAttrib.Order;
                        if (result != 0) return result;
                    }
                    else if (DisplayAttrib != null)
                    {
                        return -1;
                    }
                    else if (cmp.DisplayAttrib != null)
                    {
                        return 1;
                    }
                    // Reached when both Orders are equal or when neither property has an
                    // attribute; the name then decides.
                    return Property.Name.CompareTo(cmp.Property.Name);
                }
            }
            public readonly string Name = string.Empty;
            public int Order = int.MaxValue;
            private List<PropertyItem> properties = new List<PropertyItem>();

            public PropertyGroup(string name, int order)
            {
                Name = name;
                Order = order;
            }
            public List<PropertyItem> Properties
            {
                get { return this.properties; }
            }
            /// <summary>
            /// Pages sort by Order and then by name, so two pages with the same Order appear
            /// alphabetically.
            /// </summary>
            public int CompareTo(object obj)
            {
                PropertyGroup cmp = (PropertyGroup)obj;
                int result = Order - cmp.Order;
                if (result == 0) return Name.CompareTo(cmp.Name);
                return result;
            }
        }

        /// <summary>
        /// Considers only readable public properties. A property with GenerateEditor set becomes a
        /// row unless its Tags are in ParameterMaskTags. Any other property becomes an unattributed
        /// row only when ShowAllProperties is on. The category is resolved to a display name
        /// through ResManager for the declaring type, and that name keys the page.
        /// </summary>
        private List<PropertyGroup> GetPropertyGroups(object datacontext)
        {
            Type typeInfo = datacontext.GetType();
            List<PropertyGroup> propertyPages = new List<PropertyGroup>();
            List<PropertyGroup.PropertyItem> unfiltered = new List<PropertyGroup.PropertyItem>();

            PropertyInfo[] members = typeInfo.GetProperties();
            foreach (PropertyInfo prop in members)
            {
                if (prop.CanRead)
                {
                    DisplayAttribute attrib = GetDisplayAttribute(prop);
                    if ((attrib != null) && attrib.GenerateEditor)
                    {
                        if (!this.ParameterMaskTags.Contains(attrib.Tags)) // skip if filtered out
                        {
                            string group = ResManager.GetDisplayString(prop.DeclaringType, attrib.Category.ToString());
                            // A resolved category of "*" is collected separately and later added
                            // to every page instead of forming its own.
                            if (group == "*") // add ungrouped directly to be displayed everywhere
                            {
                                unfiltered.Add(new PropertyGroup.PropertyItem(prop, attrib));
                            }
                            else
                            {
                                // find group
                                PropertyGroup propertyGroup = null;
                                foreach (PropertyGroup existing in propertyPages)
                                {
                                    if (existing.Name == group)
                                    {
                                        propertyGroup = existing;
                                        break;
                                    }
                                }
                                // create group if required
                                if (propertyGroup == null)
                                {
                                    propertyGroup = new PropertyGroup(group, attrib.Order);
                                    propertyPages.Add(propertyGroup);
                                }
                                else
                                {
                                    // A page takes the lowest Order of its members. For example, a
                                    // page created at Order 5 moves to Order 2 when a member with
                                    // Order 2 is added.
                                    propertyGroup.Order = Math.Min(propertyGroup.Order, attrib.Order);
                                }
                                // add property to group
                                propertyGroup.Properties.Add(new PropertyGroup.PropertyItem(prop, attrib));
                            }
                        }
                    }
                    else if (ShowAllProperties)
                    {
                        unfiltered.Add(new PropertyGroup.PropertyItem(prop, null));
                    }
                }
            }

            // A "default" page is created only when no named page exists but wildcard or
            // unattributed rows do, so those rows still have a page to appear on.
            if ((propertyPages.Count == 0) && (unfiltered.Count > 0)) // make sure there is at least one page
            {
                PropertyGroup initialPage = new PropertyGroup("default", int.MaxValue);
                propertyPages.Add(initialPage);
            }

            // apply unfiltered group to all pages
            foreach (PropertyGroup.PropertyItem item in unfiltered)
            {
                // The same item instance is added to every page. An attributed wildcard item can
                // lower a page's Order; an unattributed one leaves it unchanged because it
                // compares as int.MaxValue.
                foreach (PropertyGroup group in propertyPages)
                {
                    group.Properties.Add(item);
                    group.Order = Math.Min(group.Order, item.DisplayAttrib != null ? item.DisplayAttrib.Order : int.MaxValue);
                }
            }
            // sort group
            propertyPages.Sort();

            // sort propertylist
            foreach (PropertyGroup group in propertyPages)
            {
                group.Properties.Sort();
            }
            return propertyPages;
        }

        // get active page
        private PropertyGroup GetActiveProperties(List<PropertyGroup> propertyGroups, string activePage)
        {
            if (propertyGroups.Count > 0)
            {
                foreach (PropertyGroup group in propertyGroups)
                {
                    if (group.Name == activePage)
                    {
                        return group;
                    }
                }
                return propertyGroups[0];
            }
            return new PropertyGroup(string.Empty, int.MaxValue);
        }
        #endregion

        /// <summary>
        /// Passed to CreateWidgets as the post-construction callback. A newly built nested
        /// MetaObjectEditor receives each recursive subscription of this editor and cascades them
        /// further itself.
        /// </summary>
        protected void PostConstructBind(Widget widget, params object[] args)
        {
            if (widget is MetaObjectEditor) // extra plumbing to support recursiveness on MetaObjectEditor
            {
                MetaObjectEditor childObjectEditor = (MetaObjectEditor)widget;
                foreach (MetaEventSubscription sub in this.subscriptions)
                {
                    if (sub.Recursive)
                    {
                        childObjectEditor.SubscribeToFilteredEvents(sub.Element.Class, sub.Element.Id, true, sub.EventType, sub.Handler);
                    }
                }
            }
        }

        /// <summary>
        /// Does nothing when the page is already active; otherwise it stores the name and forces a
        /// full rebuild.
        /// </summary>
        public void SelectPage(string propertyGroup)
        {
            if (this.propertyGroupName != propertyGroup)
            {
                propertyGroupName = propertyGroup;
                this.OnDataContextChange(true);
            }
        }

		/// <summary>
		/// Does nothing while AttachedProperty is null. Notifications stay off during the rebuild
		/// and rebinding and are turned back on at the end.
		/// </summary>
		public override void OnDataContextChange(bool typechange)
		{
			object attachedObject = AttachedProperty;

			if (attachedObject != null)
			{
                NotificationEnabled = false;
                List<PropertyGroup> pages = this.GetPropertyGroups(attachedObject);
                PropertyGroup activePage = this.GetActiveProperties(pages, this.propertyGroupName);
                List<PropertyGroup.PropertyItem> attributes = activePage.Properties;

                CanvasNode clientnode = Skin.FindChildById("client") as CanvasNode;

                // The same data context can hold an object of another type under the binding (a
                // colour switched from RGB to HSV), whose rows differ.
                if (attachedObject.GetType() != attachedType)
                {
                    attachedType = attachedObject.GetType();
                    typechange = true;
                }

                // The active page's name differs from the stored one when the stored name was not
                // found. The name of the page actually shown is stored instead and a rebuild is
                // forced, so the stored name and the selector match the rows on screen.
                if (activePage.Name != this.propertyGroupName)
                {
                    this.propertyGroupName = activePage.Name;
                    typechange = true;
                }

                if (typechange)
                {
                    // The canvas and the widget list are cleared together, so the list never
                    // refers to rows that are no longer displayed.
                    clientnode.RemoveAll();
                    widgets.Clear();

                    // A page selector appears only when there is more than one page. It is bound
                    // to this editor's own ActivePropertyPage, and its Changed event leads to
                    // page_Changed, which rebuilds.
                    if (pages.Count > 1)
                    {
                        StringListEditor choices = new StringListEditor(StyleSheet, StyleSheet.GetSkin(this, typeof(StringListEditor), "page_selector"));
                        foreach (PropertyGroup page in pages)
                        {
                            choices.AddListItem(page.Name);
                        }
                        choices.Id = "page_selector";
                        // A row of its own above the property rows, which flow below it.
                        choices.Box.ContentRectangle = new CoreGraphics.Layout.LayoutRectangle(new CoreGraphics.Layout.LayoutValue(1, CoreGraphics.Layout.LayoutValue.UnitType.Ratio), new CoreGraphics.Layout.LayoutValue(1.75, CoreGraphics.Layout.LayoutValue.UnitType.Em));
                        choices.Binding = "ActivePropertyPage";
                        clientnode.Add(choices);
                        choices.DataContext = this;
                        choices.Changed += new Editor.ChangeHandler(page_Changed);
                        StyleSheet.ApplyStyleSheet(clientnode, choices);
                    }

                    // For each property of the active page, CreateWidgets adds the row's widgets
                    // to both the canvas and the widget list, routes their changes to
                    // ContainedEditor_Changed and passes nested editors to PostConstructBind. The
                    // automation check then looks up the "editor_" widget just created.
                    for (int i = 0; i < attributes.Count; ++i)
                    {
                        PropertyInfo prop = attributes[i].Property;
                        StyleSheet.CreateWidgets(widgets, clientnode, -1, new StyleSheet.EditorFactory(Factory.GetEditorType)
                             , attachedObject, prop, new Editor.ChangeHandler(ContainedEditor_Changed)
                             , new StyleSheet.PostConstructionCallback(this.PostConstructBind));
                        CreateAutomationCheck(clientnode, prop);
                    }
                }
                else
                {
                    // When neither the type nor the page changed, the existing editors are kept
                    // and only rebound to the current attached object.
                    foreach (Widget widget in widgets) // fix for division operator not raising change notifications
                    {
                        if (!typechange && widget is Editor)
                        {
                            Editor editor = (Editor)widget;
                            editor.DataContext = AttachedProperty;
                        }
                    }
                }
                // Both paths finish here. Label handlers are attached only when typechange is set,
                // which is when the labels have just been created.
                this.UpdateChecks(false);
                this.UpdateLabels(false, typechange);

                // Falls back to the attached object's ToString only while the title is empty; a
                // title set once stays when another object is attached.
                if (string.IsNullOrEmpty(Title))
				{
					Title = attachedObject.ToString();
				}
                NotificationEnabled = true;
			}
		}

        /// <summary>
        /// Starts the row of a writeable, inline-edited property with a check "automation_" + its
        /// name when a QueryCheckState subscription asks for such a check; the subscribers give
        /// its state and take its clicks.
        /// </summary>
        private void CreateAutomationCheck(CanvasNode clientnode, PropertyInfo prop)
        {
            // Skips properties that have no matching "editor_" row, that are shown by a nested
            // meta editor, or that cannot be written.
            string id = "automation_" + prop.Name;
            Editor editor = clientnode.FindChildById("editor_" + prop.Name) as Editor;
            if (editor == null || editor.IsMetaEditor || !prop.CanWrite)
            {
                return;
            }
            bool queried = false;
            foreach (MetaEventSubscription sub in subscriptions)
            {
                // A check is created only when some QueryCheckState subscription's filter matches
                // a Check with this id in the client canvas.
                queried |= sub.EventType == MetaEventType.QueryCheckState && sub.Element.IsMatch(clientnode, typeof(Check), id);
            }
            if (!queried)
            {
                return;
            }
            // The check takes the row's start, so the widget that started it follows inline,
            // narrower by the check's width.
            CanvasNode first = (CanvasNode)(clientnode.FindChildById("label_" + prop.Name) ?? editor);
            // Inserted at the index of the label, or of the editor when there is no label, so the
            // check comes first in the row. Its changes go through ContainedEditor_Changed like
            // the rest of the row.
            Check check = (Check)StyleSheet.CreateWidget(clientnode, clientnode.Children.IndexOf(first), typeof(Check), null, prop.Name, typeof(bool), true, id, new Editor.ChangeHandler(ContainedEditor_Changed));
            check.Box.ContentRectangle = new CoreGraphics.Layout.LayoutRectangle();
            check.Box.ContentRectangle.Width = new CoreGraphics.Layout.LayoutValue(1.4, CoreGraphics.Layout.LayoutValue.UnitType.Em);
            check.Box.ContentRectangle.Height = first.Box.ContentRectangle.Height;
            CoreGraphics.Layout.LayoutValue width = first.Box.ContentRectangle.Width;
            // The widget that started the row shrinks by the check's 1.4 em. For example, a width
            // of 1 ratio becomes 1 ratio minus 1.4 em, so the check and that widget share one
            // line.
            first.Box.ContentRectangle.Width = new CoreGraphics.Layout.LayoutValue(width.Value, width.Type, -1.4, CoreGraphics.Layout.LayoutValue.UnitType.Em);
            first.Box.Inlined = true;
            // Added to the widget list so UpdateChecks finds it and sets its Enabled state from
            // the subscriptions.
            widgets.Add(check);
        }

        /// <summary>
        /// The set that UpdateChecks and UpdateLabels walk; a subclass can override it to supply a
        /// different set.
        /// </summary>
        protected virtual List<Widget> ContainedWidgetList()
        {
            return this.widgets;
        }
        /// <summary>
        /// For each Check, the first matching QueryCheckState subscription decides Enabled; its
        /// handler receives the check as the editor and a null source. With recursive set, nested
        /// meta editors are updated too.
        /// </summary>
        public virtual void UpdateChecks(bool recursive)
        {
            List<Widget> widgetContainer = this.ContainedWidgetList();
            foreach (Widget widget in widgetContainer)
            {
                if (widget is MetaObjectEditor & recursive)
                {
                    MetaObjectEditor metaEditor = (MetaObjectEditor)widget;
                    metaEditor.UpdateChecks(true);
                }
                else if (widget is Check)
                {
                    foreach (MetaEventSubscription sub in subscriptions)
                    {
                        if (sub.EventType == MetaEventType.QueryCheckState && sub.Element.IsMatch(widget.Parent, typeof(Check), widget.Id))
                        {
                            bool state = sub.Handler(widget as Editor, null);
                            Check check = (Check)widget;
                            if (check.Enabled != state)
                            {
                                check.Enabled = state;
                            }
                            break;
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Works on labels with an id of "label_X", each paired with "editor_X". On typechange the
        /// labels are new, so expand/collapse is hooked on every one. Labels of nested meta editors
        /// additionally become stretched section labels with Save and Favorites hooks.
        /// </summary>
        public virtual void UpdateLabels(bool recursive, bool typechange)
        {
            List<Widget> widgetContainer = this.ContainedWidgetList();
            foreach (Widget widget in widgetContainer)
            {
                if (widget is MetaObjectEditor & recursive)
                {
                    MetaObjectEditor metaEditor = (MetaObjectEditor)widget;
                    metaEditor.UpdateLabels(true, typechange);
                }
                if (widget is Label && widget.Id.StartsWith("label_"))
                {
                    Label label = (Label)widget;
                    if (typechange)
                    {
                        label.ExpandCollapseChanged += new Label.ExpandCollapseHandler(label_ExpandCollapseChanged);

                        Editor editor = this.label_FindMatchingEditor(label);
                        if (editor != null && editor.IsMetaEditor)
                        {
                            if (label.Box.ContentRectangle != null)
                            {
                                label.Box.ContentRectangle.Width = new CoreGraphics.Layout.LayoutValue(1f, CoreGraphics.Layout.LayoutValue.UnitType.Stretch);
                            }
                            DisplayAttribute disp = DataBinding.GetAttribute(editor.DataContext, editor.Binding, typeof(DisplayAttribute)) as DisplayAttribute;
                            // Adds a checkmark when the nested editor's DisplayAttribute names an
                            // activation binding. For example, Binding "Shadow" with
                            // ActivationBinding "Enabled" binds the check to "Shadow.Enabled".
                            if (disp != null && disp.ActivationBinding != string.Empty)
                            {
                                label.ShowCheckMark = true;
                                label.SetCheckDataBinding(editor.DataContext, editor.Binding + "." + disp.ActivationBinding);
                                label.CheckChanged += new Label.CheckChangeHandler(label_CheckChanged);
                            }
                            label.SectionLabel = true;
                            label.Save += new Label.SaveHandler(label_Save);
                            label.Favorites += new Label.FavoritesHandler(label_Favorites);
                        }
                    }
                    else if (label.ShowCheckMark) // we need to update those too due to possible indirection issues
                    {
                        // Without a rebuild, only labels already showing a checkmark are rebound,
                        // because the paired editor may now hold another object. When the
                        // attribute no longer has an activation binding, the checkmark is hidden.
                        Editor editor = this.label_FindMatchingEditor(label);
                        if (editor != null)
                        {
                            DisplayAttribute disp = DataBinding.GetAttribute(editor.DataContext, editor.Binding, typeof(DisplayAttribute)) as DisplayAttribute;
                            if (disp != null && disp.ActivationBinding != string.Empty)
                            {
                                label.SetCheckDataBinding(editor.DataContext, editor.Binding + "." + disp.ActivationBinding);
                            }
                            else
                            {
                                label.ShowCheckMark = false;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Both label buttons forward to the subscriptions matched against the label's paired
        /// editor, with the label as the source widget.
        /// </summary>
        private void label_Favorites(Label label)
        {
            Editor editor = this.label_FindMatchingEditor(label);
            if (editor != null)
            {
                this.FulfillSubscriptions(editor, MetaEventType.ShowFavorites, label);
            }
        }

        private void label_Save(Label label)
        {
            Editor editor = this.label_FindMatchingEditor(label);
            if (editor != null)
            {
                this.FulfillSubscriptions(editor, MetaEventType.Save, label);
            }
        }

        /// <summary>
        /// Every subscription matching the event type and the editor's parent, type and id is
        /// called, with no early stop, and the results are ORed together. With no subscriptions the
        /// result is false.
        /// </summary>
        protected bool FulfillSubscriptions(Editor editor, MetaEventType eventType, Widget sourceWidget)
        {
            bool result = false;
            if (this.subscriptions.Count > 0) // fulfill subscriptions
            {
                System.Type editorType = null;
                string editorId = string.Empty;
                if (editor != null)
                {
                    editorId = editor.Id;
                    editorType = editor.GetType();
                }
                foreach (MetaEventSubscription sub in this.subscriptions)
                {
                    if (sub.EventType == eventType && sub.Element.IsMatch(editor.Parent, editorType, editorId))
                    {
                        result |= sub.Handler(editor, sourceWidget);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Subscriptions get the first say, and a true result skips both the peer refresh and the
        /// bubbling. For a peer-modifying change, an InvalidateOnly attribute only repaints;
        /// otherwise the whole sheet is refreshed.
        /// </summary>
        protected void ContainedEditor_Changed(Editor editor, Editor.ChangeDetails change)
        {
            if (FulfillSubscriptions(editor, MetaEventType.EditorChange, null)) return; // if true, override default behavior

            if (change != Editor.ChangeDetails.Undefined && change.PeerModifier)
            {
                PeerModifierAttribute peer = DataBinding.GetAttribute(editor.ActiveDataContext, editor.Binding, typeof(PeerModifierAttribute)) as PeerModifierAttribute;
                if (peer != null && peer.InvalidateOnly)
                {
                    this.Invalidate(); // just a light touch.  Refresh will cause flickering on "live" control
                }
                else
                {
                    DataContext = DataContext; // causing flush on typeof editor used to build this object
                }
                // Cleared so that the details passed up by NotifyChange no longer carry the peer
                // flag.
                change.PeerModifier = false;
            }
            NotifyChange(editor, change); // event must bubble up to edited object's editor
        }

        /// <summary>
        /// Right clicks are ignored; a left click raises Command when there is a subscriber.
        /// </summary>
        protected void MetaObjectEditor_Click(Node hit, bool right)
        {
            if (!right)
            {
                if (Command != null)
                {
                    Command(this, hit.Id, hit);
                }
            }
        }

        public delegate void PageChangeNotifyHandler();
        public event PageChangeNotifyHandler PageChangeNotify;
        /// <summary>
        /// By the time this runs, the selector has written the chosen name through its
        /// ActivePropertyPage binding. The sheet is then rebuilt, focus is restored on the host,
        /// which is cast to WidgetHost, and PageChangeNotify is raised.
        /// </summary>
        private void page_Changed(Editor editor, ChangeDetails change)
        {
            this.Invalidate(); // avoid tearing on big pages.
            this.OnDataContextChange(true);
            WidgetHost currentControl = (WidgetHost)Host;
            currentControl.RestoreFocus();
            if (this.PageChangeNotify != null)
            {
                this.PageChangeNotify();
            }
        }

        /// <summary>
        /// A disabled handle is redirected to the "client" node. BeginDrag then sees an id matching
        /// neither of its cases, so no move or resize begins.
        /// </summary>
        private Node MetaObjectEditor_Subhittest(Node subnode, bool dragDropTest)
        {
            if ((disableMove && subnode.Id == "movehittest") || (disableResize && subnode.Id == "grabber"))
            {
                return Skin.FindChildById("client");
            }
            return subnode;
        }

        /// <summary>
        /// Records which handle was grabbed and snapshots the starting size or pin position for
        /// Drag to offset.
        /// </summary>
        private void MetaObjectEditor_BeginDrag(Node hit)
        {
            switch (hit.Id)
            {
                case "grabber": resizing = true; sizeSaved = this.Dimensions; break;
                case "movehittest": moving = true; anchorSaved = this.PinnedPosition; break;
            }
        }

        /// <summary>
        /// Clears both flags to end the drag; the last size or position applied by Drag stays in
        /// place.
        /// </summary>
        private void MetaObjectEditor_EndDrag(bool cancel)
        {
            if (resizing) resizing = false;
            if (moving) moving = false;
        }

        /// <summary>
        /// Repaints before and after, so both the old and the new area are refreshed. When
        /// resizing, the size is the saved size plus the delta, kept to at least 100 by 60. For
        /// example, 300x200 with a delta of (-250, 10) gives 50x210, which is clamped to 100x210.
        /// </summary>
        private void MetaObjectEditor_Drag(Point ptDelta, Widget.MouseState ms)
        {
            this.Invalidate();
            if (resizing)
            {
                float w = sizeSaved.Width + ptDelta.X;
                float h = sizeSaved.Height + ptDelta.Y;
                this.GenerateLayout(Math.Max(w, 100), Math.Max(h, 60), true);
            }
            else if (moving)
            {
                this.Pin(anchorSaved.X + ptDelta.X, anchorSaved.Y + ptDelta.Y);
            }
            this.Invalidate();
        }

        /// <summary>
        /// Maps a label to its editor by id: "label_Width" becomes "editor_Width", looked up in the
        /// client canvas. It returns null for other ids or when no Editor has that id.
        /// </summary>
        private Editor label_FindMatchingEditor(Label label)
        {
            if (label.Id.StartsWith("label_"))
            {
                string editorId = label.Id.Replace("label_", "editor_");
                CanvasNode clientnode = Skin.FindChildById("client") as CanvasNode;
                return clientnode.FindChildById(editorId) as Editor;
            }
            return null;
        }
        /// <summary>
        /// Shows or hides the paired editor, then asks the nearest Editor ancestor to redo its
        /// layout so the rows below move.
        /// </summary>
        private void label_ExpandCollapseChanged(Label label, bool expand)
        {
            Editor ed = this.label_FindMatchingEditor(label);
            if (ed != null)
            {
                ed.Visible = expand;
                Editor parent = (Editor)ed.GetParentOfType(typeof(Editor));
                if (parent != null)
                {
                    parent.ApplyLayoutChange();
                }
            }
        }

        /// <summary>
        /// Reports a DisplayOnly change for the paired editor through NotifyChange when the
        /// section's activation check is toggled.
        /// </summary>
        private void label_CheckChanged(Label label, bool check)
        {
            Editor ed = this.label_FindMatchingEditor(label);
            if (ed != null)
            {
                NotifyChange(ed, new ChangeDetails(ChangeDetails.CategoryEnum.DisplayOnly));
            }
        }
    }
}
