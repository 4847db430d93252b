/*
 * Turns an object into an editable property panel. On each data context change it reads the
 * object's public readable properties by reflection, groups them into pages by DisplayAttribute
 * category, and builds child editors for the active page through the stylesheet. When there is
 * more than one page it also adds a page selector. Callers register handlers with
 * SubscribeToFilteredEvents, and these are matched by class and id filter for editor changes,
 * check-state queries and label Save/Favorites actions. Recursive subscriptions also pass to
 * nested editors of the same kind, both existing ones and ones built later. Dragging the skin's
 * "grabber" or "movehittest" node resizes or moves the panel.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

using System.Drawing;
using System.Windows.Forms;

using CG = Sony.RaldaVo.TextGen.CoreGraphics;
using CN = Sony.RaldaVo.TextGen.CoreGraphics.NodeLibrary;
using UI = Sony.RaldaVo.TextGen.CoreUI;
using GL = Sony.RaldaVo.TextGen.CoreGraphics.Layout;

using Sony.RaldaVo.TextGen.CorePrimitives;
using Sony.RaldaVo.TextGen.CoreUI;

namespace Sony.RaldaVo.TextGen.WidgetLibrary
{
	public class MetaObjectEditor : UI.Editor
	{
		/// <summary>
		/// Raised on a left click with the id of the hit node and the node itself.
		/// </summary>
		public delegate void CommandHandler(MetaObjectEditor editor, string id, CG.Node node);
		public event CommandHandler Command;
	
		public override bool IsSupportedType(Type type)
		{
			return datatype.IsAssignableFrom(type);
		}
		public override bool IsMetaEditor { get { return true; } }

		public string Title
		{
			get
			{
				// The cast throws if the "title" node is not a TextNode; a skin without a title
				// node yields an empty title.
				CN.TextNode node = (CN.TextNode)Skin.FindChildById("title");
				if (node != null)
					return node.Text;
				else
					return string.Empty;
			}
			set
			{
				// When the skin has no "title" node the value is dropped, so the getter still
				// returns empty and "titleEcho" is left untouched.
				CN.TextNode node = (CN.TextNode)Skin.FindChildById("title");
				if (node != null)
				{
					node.Text = value;
					CN.TextNode echo = (CN.TextNode)Skin.FindChildById("titleEcho");
					if (echo != null)
						echo.Text = value;
				}
			}
		}

		public bool DisableResize { get { return disableResize; } set { disableResize = value; } }
		public bool DisableMove { get { return disableMove; } set { disableMove = value; } }
		public bool ShowAllProperties { get { return showAllProperties; } set { showAllProperties = value; } }
		/// <summary>
		/// Serves as the binding target of the page selector. Setting it only stores the name,
		/// while SelectPage or page_Changed rebuilds the page.
		/// </summary>
		[StringList(StringListAttribute.StringListCategory.PropertyGroupName)]
		[PeerModifier()]
		public string ActivePropertyPage { get { return propertyGroupName; } set { propertyGroupName = value; } }

		private string propertyGroupName = string.Empty;

		/// <summary>
		/// A null or empty skin falls back to "#emptyclient.xml". Click, drag and subhittest
		/// handlers are attached only when a type is given.
		/// </summary>
		public MetaObjectEditor(UI.StyleSheet stylesheet, string skin, Type type)
			: base(stylesheet, (null == skin || string.Empty == skin) ? "#emptyclient.xml" : skin)
		{
			if (null != type)
			{
				datatype = type;
				base.Click += new Widget.ClickHandler(MetaObjectEditor_Click);
				base.BeginDrag += new Widget.BeginDragHandler(MetaObjectEditor_BeginDrag);
				base.Drag += new Widget.DragHandler(MetaObjectEditor_Drag);
				base.EndDrag += new Widget.EndDragHandler(MetaObjectEditor_EndDrag);
				base.Subhittest += new Widget.SubHittestHandler(MetaObjectEditor_Subhittest);
			}
		}

		public enum MetaEventType: int
		{
			EditorChange = 0,
			QueryCheckState = 1,
			Save = 2,
			ShowFavorites = 3
		}

		public delegate bool MetaEventHandler(Editor editor, Widget sourceWidget);

		/// <summary>
		/// Child editors that already exist receive the subscription here, and editors created
		/// later receive it through PostConstructBind. Each call adds a new entry, so registering
		/// the same filter twice makes its handler run twice.
		/// </summary>
		public void SubscribeToFilteredEvents(string classFilter, string idFilter, bool recursive, MetaEventType eventType, MetaEventHandler metaEventHandler)
		{
			subscriptions.Add(new MetaEventSubscription(classFilter, idFilter, recursive, eventType, metaEventHandler));

			if (widgets.Count > 0)
			{
				if (recursive)
				{
					foreach (Widget w in widgets)
					{
						if (w is MetaObjectEditor) 
						{
							MetaObjectEditor me = (MetaObjectEditor) w;
							me.SubscribeToFilteredEvents(classFilter, idFilter, recursive, eventType, metaEventHandler);
						}
					}
				}
			}
		}

		/// <summary>
		/// Element carries the class and id filter that IsMatch tests against a widget's parent,
		/// type and id.
		/// </summary>
		private class MetaEventSubscription : ICloneable
		{
			public readonly StyleSheet.Element Element;
			public readonly MetaEventHandler Handler;
			public readonly bool Recursive;
			public readonly MetaEventType EventType;
			public MetaEventSubscription(string classFilter, string idFilter, bool recursive, MetaEventType eventType, MetaEventHandler metaEventHandler)
			{
				Element = new StyleSheet.Element(classFilter, idFilter);
				Handler = metaEventHandler;
				Recursive = recursive;
				EventType = eventType;
			}
			public object Clone()
			{
				return new MetaEventSubscription(Element.Class, Element.Id, Recursive, EventType, Handler);
			}
		}

		/// <summary>
		/// Any child editor that reports an update makes the result true.
		/// </summary>
		public override bool ExternalUpdate(string binding)
		{
			int count = 0;
			// An empty binding matches every editor. Any other binding must equal this
			// editor's Binding or start with it followed by ".", or nothing is updated and
			// false is returned. An editor with an empty Binding accepts every binding.
			if ("" == binding || "" == Binding || binding == Binding || binding.StartsWith(Binding + "."))
			{
				foreach (Widget w in widgets)
				{
					if (w is UI.Editor)
					{
						UI.Editor editor = (UI.Editor)w;
						if (null == editor.DataContext)
						{
							if (editor.ExternalUpdate(binding))
								count++;
						}
						else
						{
							// Children with their own DataContext get the binding relative to this
							// editor. For example, Binding "Font" and binding "Font.Size" give
							// "Size" by removing 4+1 characters. An exact match or an empty
							// binding gives "".
							string bindingChild = (binding == Binding || "" == binding) ? "" : ("" == Binding ? binding : binding.Remove(0, Binding.Length+1));
							if (editor.ExternalUpdate(bindingChild))
								count++;
						}
					}
				}
			}
			return count > 0;
		}

		private DisplayAttribute GetDisplayAttribute(PropertyInfo prop)
		{
			// Inherited attributes are included, and only the first DisplayAttribute found is
			// used.
			DisplayAttribute[] attribs = (DisplayAttribute[])prop.GetCustomAttributes(typeof(DisplayAttribute), true);
			if (null != attribs && attribs.Length > 0)
				return attribs[0];
			else
				return null;
		}

		/// <summary>
		/// Groups sort by Order ascending, then by Name when orders are equal.
		/// </summary>
		internal class PropertyGroup : IComparable
		{
			public readonly string Name = string.Empty;
			public int Order = int.MaxValue;
			private List<PropertyItem> properties = new List<PropertyItem>();
			public PropertyGroup(string name, int order)
			{
				this.Name = name;
				this.Order = order;
			}
			public List<PropertyItem> Properties { get { return properties; } }
			public int CompareTo(object obj)
			{
				PropertyGroup other= (PropertyGroup) obj;
				int d = Order - other.Order;
				if (0 == d)
					return Name.CompareTo(other.Name);
				else
					return d;
			}

			internal class PropertyItem : IComparable
			{
				public readonly PropertyInfo Property;
				public readonly DisplayAttribute DisplayAttrib;
				public PropertyItem(PropertyInfo property, DisplayAttribute displayAttrib)
				{
					Property = property;
					DisplayAttrib = displayAttrib;
				}
				/// <summary>
				/// Items with a DisplayAttribute sort before items without one. Ties in Order fall
				/// back to property name.
				/// </summary>
				public int CompareTo(object obj)
				{
					PropertyItem other = (PropertyItem)obj;
					if (null != DisplayAttrib && null != other.DisplayAttrib)
					{
						int d = DisplayAttrib.Order - other.DisplayAttrib.Order;
						if (0 != d)
							return d;
					}
					else if (null != DisplayAttrib)
						return -1;
					else if (null != other.DisplayAttrib)
						return 1;
					return Property.Name.CompareTo(other.Property.Name);

				}
			}
		}

		/// <summary>
		/// Example: A has category "Text" and order 5, B has "Text" and order 2, and C resolves to
		/// "*" with order 1. This gives one group "Text" whose order is min(5,2)=2. Adding C lowers
		/// it to 1, and its items sort as C, B, A.
		/// </summary>
		private List<PropertyGroup> GetPropertyGroups(object datacontext)
		{
			Type type = datacontext.GetType();

			List<PropertyGroup> properties = new List<PropertyGroup>();
			List<PropertyGroup.PropertyItem> defaultGroup = new List<PropertyGroup.PropertyItem>();

			foreach (PropertyInfo prop in type.GetProperties())
			{
				if (prop.CanRead)
				{
					DisplayAttribute displayAttrib = GetDisplayAttribute(prop);
					if (null != displayAttrib && displayAttrib.GenerateEditor)
					{
						// Properties whose Tags are contained in ParameterMaskTags get no editor.
						if (!ParameterMaskTags.Contains(displayAttrib.Tags))
						{
							// The group name is the localized category string, so two categories
							// that resolve to the same display string merge into one group.
							string groupName = ResManager.GetDisplayString(prop.DeclaringType, displayAttrib.Category.ToString());
							if ("*" == groupName)
							{
								// A "*" category marks a property that is added to every group
								// below rather than to a group of its own.
								defaultGroup.Add(new PropertyGroup.PropertyItem(prop, displayAttrib));
							}
							else
							{
								PropertyGroup fitting = null;
								foreach (PropertyGroup existingGroup in properties)
								{
									if (existingGroup.Name == groupName)
									{
										fitting = existingGroup;
										break;
									}
								}
								if (null == fitting)
								{
									fitting = new PropertyGroup(groupName, displayAttrib.Order);
									properties.Add(fitting);
								}
								else
								{
									// A group's Order is the lowest Order among its members.
									fitting.Order = Math.Min(fitting.Order, displayAttrib.Order);
								}
								fitting.Properties.Add(new PropertyGroup.PropertyItem(prop, displayAttrib));
							}
						}
					}
					else if (showAllProperties)
					{
						// Properties without a generating DisplayAttribute are included only when
						// ShowAllProperties is set, and they join every group.
						defaultGroup.Add(new PropertyGroup.PropertyItem(prop, null));
					}
				}
			}
			// With no named groups, "default" is created so the shared items still appear. With no
			// items at all the list stays empty.
			if (0 == properties.Count && defaultGroup.Count > 0)
			{
				PropertyGroup g = new PropertyGroup("default", int.MaxValue);
				properties.Add(g);
			}
			foreach (PropertyGroup.PropertyItem propertyItem in defaultGroup)
			{
				foreach (PropertyGroup group in properties)
				{
					group.Properties.Add(propertyItem);
					group.Order = Math.Min(group.Order, null != propertyItem.DisplayAttrib ? propertyItem.DisplayAttrib.Order : int.MaxValue);
				}
			}

			properties.Sort();
			foreach (PropertyGroup group in properties)
			{
				group.Properties.Sort();
			}

			return properties;
		}

		/// <summary>
		/// An unknown page name selects the first group, which has the lowest order. With no groups
		/// at all, an empty unnamed group is returned so callers build nothing.
		/// </summary>
		private PropertyGroup GetActiveProperties(List<PropertyGroup> propertyGroups, string activePage)
		{
			if (propertyGroups.Count > 0)
			{
				foreach (PropertyGroup p in propertyGroups)
				{
					if (p.Name == activePage)
						return p;
				}
				return propertyGroups[0];
			}
			else
				return new PropertyGroup(string.Empty, int.MaxValue);
		}

		/// <summary>
		/// Runs on each widget built by CreateWidgets, so nested editors inherit only the recursive
		/// subscriptions.
		/// </summary>
		protected void PostConstructBind(Widget widget, params object[] args)
		{
			if (widget is MetaObjectEditor)
			{
				MetaObjectEditor moe = (MetaObjectEditor)widget;
				foreach (MetaEventSubscription i in subscriptions)
				{
					if (i.Recursive)
						moe.SubscribeToFilteredEvents(i.Element.Class, i.Element.Id, true, i.EventType, i.Handler);
				}
			}
		}

		/// <summary>
		/// A rebuild happens only when the name actually changes.
		/// </summary>
		public void SelectPage(string propertyGroup)
		{
			if (propertyGroupName != propertyGroup)
			{
				propertyGroupName = propertyGroup;
				OnDataContextChange(true);
			}
		}

		/// <summary>
		/// Reads AttachedProperty rather than DataContext, and does nothing when it is null.
		/// Notifications stay off while widgets are rebuilt or rebound and are turned back on at
		/// the end.
		/// </summary>
		public override void OnDataContextChange(bool typechange)
		{
			object datacontext = AttachedProperty;
			if (null != datacontext)
			{
				NotificationEnabled = false;
				List<PropertyGroup> propertyGroups = GetPropertyGroups(datacontext);
				PropertyGroup activeProperties = GetActiveProperties(propertyGroups, propertyGroupName);
				List<PropertyGroup.PropertyItem> properties = activeProperties.Properties;

				// The skin must contain a "client" CanvasNode; the cast and the later calls depend
				// on it.
				CN.CanvasNode client = (CN.CanvasNode)Skin.FindChildById("client");

				// If the stored page is missing, the name snaps to the chosen group and a full
				// rebuild is forced. For example, the initial "" selects the first group.
				if (activeProperties.Name != propertyGroupName)
				{
					propertyGroupName = activeProperties.Name;
					typechange = true;
				}
				if (typechange)
				{
					// A full rebuild discards every child node and widget before recreating them.
					client.RemoveAll();
					widgets.Clear();

					if (propertyGroups.Count > 1)
					{
						// The page selector appears only for two or more pages. Its binding writes
						// ActivePropertyPage on this editor, and page_Changed then rebuilds.
						StringListEditor stringListEditor = new StringListEditor(StyleSheet, StyleSheet.GetSkin(this, typeof(StringListEditor), "page_selector"));
						foreach (PropertyGroup p in propertyGroups)
						{
							stringListEditor.AddListItem(p.Name);
						}
						stringListEditor.Id = "page_selector";
						stringListEditor.Binding = "ActivePropertyPage";
						client.Add(stringListEditor);
						stringListEditor.DataContext = this;
						stringListEditor.Changed += new Editor.ChangeHandler(page_Changed);
						StyleSheet.ApplyStyleSheet(client, stringListEditor);
					}

					for (int i = 0; i < properties.Count; i++)
					{
						PropertyInfo prop = properties[i].Property;
				
						// Each property's widgets are appended to the widgets list. Their changes
						// go through ContainedEditor_Changed, and PostConstructBind passes
						// subscriptions on.
						StyleSheet.CreateWidgets(widgets, client, -1, new StyleSheet.EditorFactory(Factory.GetEditorType), datacontext, prop, new Editor.ChangeHandler(ContainedEditor_Changed), new StyleSheet.PostConstructionCallback(PostConstructBind));
					}
				}
				else
				{
					// Without a rebuild, the existing editors are rebound to the new object.
					foreach (Widget w in widgets)
					{
						if (!typechange && w is Editor)
						{
							Editor editor = (Editor)w;
							editor.DataContext = AttachedProperty;
						}
					}
				}
				// Both run non-recursively, so nested editors refresh on their own data context
				// change.
				UpdateChecks(false);
				UpdateLabels(false, typechange);
				// The object's ToString is used only when no title has been set.
				if (string.IsNullOrEmpty(Title))
					Title = datacontext.ToString();
				NotificationEnabled = true;
			}
		}

		/// <summary>
		/// UpdateChecks and UpdateLabels scan the list this returns, so an override changes which
		/// widgets they visit.
		/// </summary>
		protected virtual List<Widget> ContainedWidgetList()
		{
			return widgets;
		}

		/// <summary>
		/// Each Check takes its Enabled state from the first matching QueryCheckState subscription,
		/// and later matching subscriptions are ignored.
		/// </summary>
		public virtual void UpdateChecks(bool recursive)
		{
			List<Widget> containedWidgets = ContainedWidgetList();
			foreach (Widget w in containedWidgets)
			{
				if (w is MetaObjectEditor && recursive!=false)
				{
					MetaObjectEditor me = (MetaObjectEditor)w;
					me.UpdateChecks(true);
				}
				else if (w is Check)
				{
					foreach (MetaEventSubscription sub in subscriptions)
					{
						if (sub.EventType == MetaEventType.QueryCheckState)
						{
							if (sub.Element.IsMatch(w.Parent, typeof(Check), w.Id))
							{
								// The handler receives the Check as the editor and null as the
								// source widget.
								bool check = sub.Handler((Editor)w, null);
								Check c = (Check)w;
								if (c.Enabled == check)
									break;
						
								c.Enabled = check;
								break;
							}
						}
					}
				}
			}
		}

		public virtual void UpdateLabels(bool recursive, bool typechange)
		{
			List<Widget> containedWidgets = ContainedWidgetList();


			foreach (Widget w in containedWidgets)
			{
				if (w is MetaObjectEditor)
				{
					if (recursive)
					{
						MetaObjectEditor me = (MetaObjectEditor)w;
						me.UpdateLabels(true, typechange);
					}
				}
				if (w is Label && w.Id.StartsWith("label_"))
				{
					Label label = (Label)w;
					if (typechange)
					{
						// Handlers are wired only on a rebuild, when the labels are newly created.
						label.ExpandCollapseChanged += new Label.ExpandCollapseHandler(label_ExpandCollapseChanged);
						UI.Editor editor = label_FindMatchingEditor(label);
						// Only labels paired with a nested meta editor become full-width section
						// labels with Save/Favorites actions.
						if (null != editor && editor.IsMetaEditor)
						{
							if (null != ((CN.CanvasNode)label).Box.ContentRectangle)
							{
								((CN.CanvasNode)label).Box.ContentRectangle.Width = new GL.LayoutValue(1d, GL.LayoutValue.UnitType.Relative);
							}

							// A non-empty ActivationBinding on the property shows a check mark
							// bound to "<editor binding>.<ActivationBinding>".
							DisplayAttribute attrib= (DisplayAttribute) DataBinding.GetAttribute(editor.DataContext, editor.Binding, typeof(DisplayAttribute));
							if (null != attrib && attrib.ActivationBinding != string.Empty)
							{
								label.ShowCheckMark = true;
								label.SetCheckDataBinding(editor.DataContext, editor.Binding + "." + attrib.ActivationBinding);
								label.CheckChanged += new Label.CheckChangeHandler(label_CheckChanged);
							}
							label.SectionLabel = true;
							label.Save += new Label.SaveHandler(label_Save);
							label.Favorites += new Label.FavoritesHandler(label_Favorites);
						}
					}
					else if(label.ShowCheckMark)
					{
						UI.Editor editor = label_FindMatchingEditor(label);
						if (null != editor)
						{
							DisplayAttribute attrib = (DisplayAttribute)DataBinding.GetAttribute(editor.DataContext, editor.Binding, typeof(DisplayAttribute));
							if (null != attrib && attrib.ActivationBinding != string.Empty)
							{
								label.SetCheckDataBinding(editor.DataContext, editor.Binding + "." + attrib.ActivationBinding);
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

		private void label_Favorites(Label label)
		{
			UI.Editor ve = label_FindMatchingEditor(label);
			if (null != ve)
			{
				FulfillSubscriptions(ve, MetaEventType.ShowFavorites, label);
			}
		}

		private void label_Save(Label label)
		{
			UI.Editor ve = label_FindMatchingEditor(label);
			if (null != ve)
			{
				FulfillSubscriptions(ve, MetaEventType.Save, label);
			}
		}

		/// <summary>
		/// Every matching handler is called because |= does not stop early. The result is true if
		/// any handler returned true, and false when there are no subscriptions.
		/// </summary>
		protected bool FulfillSubscriptions(UI.Editor editor, MetaEventType eventType, Widget sourceWidget)
		{
			bool result = false;
			if (subscriptions.Count > 0)
			{
				Type datatype = null;
				string id = string.Empty;
				if (editor!=null)
				{
					id = editor.Id;
					datatype = editor.GetType();
				}
				foreach (MetaEventSubscription sub in subscriptions)
				{
					// Matching uses the editor's parent together with its runtime type and id.
					if (sub.EventType == eventType && sub.Element.IsMatch(editor.Parent, datatype, id))
					{
						result |= sub.Handler(editor, sourceWidget);
					}
				}
			}
			return result;
		}

		protected void ContainedEditor_Changed(UI.Editor editor, UI.Editor.ChangeDetails change)
		{
			// A true result from an EditorChange handler marks the change as handled, which skips
			// both peer handling and NotifyChange.
			if (FulfillSubscriptions(editor, MetaEventType.EditorChange, null))
				return;

			if (change != UI.Editor.ChangeDetails.Undefined && change.PeerModifier)
			{
				// A property marked InvalidateOnly causes only a redraw. Any other peer modifier
				// reassigns DataContext to itself so every editor refreshes.
				PeerModifierAttribute attrib = (PeerModifierAttribute)DataBinding.GetAttribute(editor.ActiveDataContext, editor.Binding, typeof(PeerModifierAttribute));
				if (null != attrib && attrib.InvalidateOnly)
				{
					Invalidate();
				}
				else
				{
					DataContext = DataContext;
				}
				// The flag is cleared so editors further up do not refresh again for the same
				// change.
				change.PeerModifier = false;
			}

			NotifyChange(editor, change);
		}

		protected void MetaObjectEditor_Click(CG.Node hit, bool right)
		{
			// Right clicks raise no Command.
			if (right)
				return;

			if (null != Command)
				Command(this, hit.Id, hit);
		}

		private void page_Changed(UI.Editor editor, UI.Editor.ChangeDetails change)
		{
			// ActivePropertyPage has already been written by the selector's binding, so this
			// rebuilds the chosen page.
			this.Invalidate();
			this.OnDataContextChange(true);
			// Host is cast to WidgetHost so focus returns to the panel after the rebuild.
			WidgetHost host = (WidgetHost)Host;
			host.RestoreFocus();
		}

		// Block hittest for move and for resize
		private CG.Node MetaObjectEditor_Subhittest(CG.Node subnode, bool dragDropTest)
		{
			// The hit is sent to "client" instead, so BeginDrag, which reacts only to "grabber"
			// and "movehittest", starts no resize or move.
			if ((disableMove && "movehittest" == subnode.Id) ||
				(disableResize && "grabber" == subnode.Id))
				return Skin.FindChildById("client");
			else
				return subnode;
		}

		// Dragger behaviors
		bool resizing = false;
		bool moving = false;
		/// <summary>
		/// Drag deltas are measured from where the drag started, so the size and position at that
		/// moment are kept here.
		/// </summary>
		SizeF sizeSaved;
		PointF anchorSaved;

		Type datatype;

		bool showAllProperties = false;

		bool disableMove = false;
		bool disableResize = false;

		List<Widget> widgets = new List<Widget>();
		List<MetaEventSubscription> subscriptions = new List<MetaEventSubscription>();

		private void MetaObjectEditor_BeginDrag(CG.Node hit)
		{
			// A drag starting on any other node leaves both flags false, and Drag then only
			// invalidates.
			switch (hit.Id)
			{
				case "grabber":
					resizing = true;
					sizeSaved = Dimensions;
					break;
				case "movehittest":
					moving = true;
					anchorSaved = PinnedPosition;
					break;
			}
		}

		/// <summary>
		/// The cancel flag is ignored, so a cancelled drag keeps the last size or position.
		/// </summary>
		private void MetaObjectEditor_EndDrag(bool cancel)
		{
			if (resizing)
			{
				resizing = false;
			}
			if (moving)
			{
				moving = false;
			}
		}

		private void MetaObjectEditor_Drag(Point ptDelta, Widget.MouseState ms)
		{
			Invalidate();

			if (resizing)
			{
				// Example: with a saved size of 300x200 and a delta of (-250, 10), w=50 is clamped
				// to 100 and h=210. The minimum size is 100 by 60.
				float w = sizeSaved.Width + ptDelta.X;
				float h = sizeSaved.Height + ptDelta.Y;
				GenerateLayout(Math.Max(w, 100f), Math.Max(h, 60f), true);
			}
			else if (moving)
			{
				Pin(anchorSaved.X + ptDelta.X, anchorSaved.Y + ptDelta.Y);
			}

			Invalidate();
		}

		private UI.Editor label_FindMatchingEditor(Label label)
		{
			if (label.Id.StartsWith("label_"))
			{
				// "label_size" pairs with "editor_size"; every occurrence of "label_" is replaced.
				// The cast throws if the matching node is not an Editor.
				string id = label.Id.Replace("label_", "editor_");
				CN.CanvasNode client = (CN.CanvasNode)Skin.FindChildById("client");
				return (UI.Editor)client.FindChildById(id);
			}
			else
			{
				return null;
			}
		}

		private void label_ExpandCollapseChanged(Label label, bool expand)
		{
			UI.Editor ve = label_FindMatchingEditor(label);
			if (null != ve)
			{
				// Collapsing hides the paired editor, and the nearest parent editor then reapplies
				// layout so the space is reclaimed.
				ve.Visible = expand;
				UI.Editor pe = (UI.Editor)ve.GetParentOfType(typeof(UI.Editor));
				if (null != pe)
					((CN.CanvasNode)pe).ApplyLayoutChange();
			}
		}

		private void label_CheckChanged(Label label, bool check)
		{
			UI.Editor editor = label_FindMatchingEditor(label);
			if (null != editor)
			{
				// A check toggle is reported as a Group change on behalf of the paired editor.
				NotifyChange(editor, new UI.Editor.ChangeDetails(UI.Editor.ChangeDetails.CategoryEnum.Group));
			}
		}
	}
}
