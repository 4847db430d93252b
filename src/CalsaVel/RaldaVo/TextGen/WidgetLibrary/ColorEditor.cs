/*
 * An editor widget for a bound color property that may hold either an XmlColor or an
 * XmlColorFloat. It shows the value in two ways: a string editor created inside "numericPanel" and
 * bound to _color, and a filled "color" node in "colorPanel" drawn over a checker pattern.
 * Clicking the color panel opens a modal popup that edits the private colorEdit state. Changes
 * from that popup are written back through DataBinding in the same type the property already has.
 * After each change, SynchronizeDisplay refreshes the view that did not cause it, and NotifyChange
 * passes the change details on.
 */
using System.Drawing;
using CalsaVel.RaldaVo.TextGen.CoreGraphics;
using CalsaVel.RaldaVo.TextGen.CoreGraphics.NodeLibrary;
using CalsaVel.RaldaVo.TextGen.CorePrimitives;
using CalsaVel.RaldaVo.TextGen.CoreUI;

namespace CalsaVel.RaldaVo.TextGen.WidgetLibrary
{
	public class ColorEditor : Editor
	{
		/// <summary>
		/// State handed to the popup picker. It starts with alpha 1 and zero red, green and blue.
		/// It is reloaded from the attached color on external updates, data context changes and
		/// string edits.
		/// </summary>
		private ColorEditState colorEdit = new ColorEditState(XmlColorFloat.FromArgb(1.0f, 0.0f, 0.0f, 0.0f));

		/// <summary>
		/// A null or empty skin falls back to "#color.xml".
		/// </summary>
		public ColorEditor(StyleSheet stylesheet, string skin)
			: base(stylesheet, ((skin==null||skin=="")? "#color.xml" : skin))
		{
			Click += new Widget.ClickHandler(ColorEditor_Click);

			HostChanged += new Node.HostChangedHandler(ColorEditor_HostChanged);
		}

		/// <summary>
		/// Closes any popup this editor opened once the editor is detached from its host.
		/// </summary>
		void ColorEditor_HostChanged()
		{
			if (Host == null)
				Factory.DismissPopupEditor(this);
		}

		#region Editor implementation
			///<summary>
			///Queries the editor to determine if the property type is 
			/// supported for editing.
			///</summary>
			public override bool IsSupportedType(System.Type type)
			{
				return ((type == typeof(XmlColorFloat))||
					(type == typeof(XmlColor)));
			}

			/// <summary>
			/// Text form of the bound color, used as the binding target of the string editor built
			/// in OnDataContextChange. The setter parses the text through XmlColor.DisplayString
			/// and stores it as XmlColor or as XmlColorFloat, matching the current property. With
			/// no data context, the getter returns an empty string and the setter does nothing.
			/// </summary>
			public string _color
			{
				get
				{
					return ActiveDataContext != null ?
						AttachedColor.XmlColor.DisplayString :
						string.Empty;
				}
				set
				{
					if (ActiveDataContext != null)
					{
						XmlColor xmlColor = new XmlColor();
						xmlColor.DisplayString = value;
						if (AttachedProperty is XmlColor)
						{
							DataBinding.SetProperty(ActiveDataContext, Binding,
								xmlColor);
						}
						else
						{
							DataBinding.SetProperty(ActiveDataContext, Binding,
							xmlColor.XmlColorFloat);
						}
					}
				}
			}

			/// <summary>
			/// Normalizes the attached property to XmlColorFloat. An XmlColor is converted, and any
			/// other value is cast directly.
			/// </summary>
			private XmlColorFloat AttachedColor
			{
				get
				{
					object o = AttachedProperty;
					if (o is XmlColor)
						return ((XmlColor)o).XmlColorFloat;

					return (XmlColorFloat)o;
				}
			}

			///<summary>
			///Called by an editor proxy when the datacontext property
			/// attached to the editor is altered externally.
			///</summary>
			public override bool ExternalUpdate(string binding)
			{
				// A null or empty binding means refresh unconditionally. Otherwise, any binding
				// that begins with this editor's own Binding counts as a match.
				if ((binding==null||binding=="")||
					binding.StartsWith(Binding))
				{
					SynchronizeDisplay(null, AttachedColor);
					colorEdit.XmlColorFloat = AttachedColor;
					return true;
				}

				return false;
			}

			///<summary>Called when the properties of the Editor object
			/// have been updated to a new layer context.</summary>
			public override void OnDataContextChange(bool typechange)
			{
				// Closes the popup first so that it never keeps editing the previous context.
				Factory.DismissPopupEditor(this);
				CanvasNode numericPanel = (CanvasNode)(Skin.
					FindChildById("numericPanel"));
				CanvasNode colorPanel = (CanvasNode)(Skin.
					FindChildById("colorPanel"));

				// Only a type change rebuilds the string editor and the checker path behind the
				// swatch.
				if (typechange) // Type changed - rebuild the entry field and checker.
				{
					if (numericPanel != null)
					{
						numericPanel.RemoveAll();
						string skin = "string_editor";
						StyleSheet.CreateWidget(numericPanel,
							-1,
							typeof(StringEditor), this,
							"_color", typeof(XmlColorFloat), true, skin,
							new Editor.ChangeHandler(StringChanged));
					}

					if (colorPanel != null)
					{
						PathNode checker = (PathNode)(colorPanel.FindChildById("checker"));
						if (checker != null)
						{
							checker.Path = PathNode.CreateCheckerPattern(
								checker.RectangleF, 8, 4);
						}
					}
				}

				if (ActiveDataContext != null)
				{
					XmlColorFloat color = AttachedColor;
					SynchronizeDisplay(null, color);
					colorEdit.XmlColorFloat = color;
				}
			}
		#endregion

		/// <summary>
		/// Update the numeric entry field and color button with new data.
		/// </summary>
		/// <param name="trigger">The widget that caused data change</param>
		/// <param name="color">The new color in datacontext</param>
		private void SynchronizeDisplay(Editor trigger, XmlColorFloat color)
		{
			// A null trigger refreshes both views. The editor itself as trigger refreshes only the
			// string editor. A trigger with Id "string_editor" refreshes only the swatch, which
			// reads AttachedColor rather than the color argument.
			if ((trigger == null)||(trigger == this))
			{
				CanvasNode numericPanel = (CanvasNode)(Skin.
					FindChildById("numericPanel"));
				if (numericPanel != null)
				{
					StringEditor value = (StringEditor)numericPanel.FindChildById("string_editor");
					if (value != null)
						value.OnDataContextChange(false);
				}
			}
			if ((trigger == null)||(trigger.Id == "string_editor"))
			{
				CanvasNode colorPanel = (CanvasNode)(Skin.
					FindChildById("colorPanel"));
				if (colorPanel != null)
				{
					CanvasNode display = (CanvasNode)(colorPanel.FindChildById("color"));
					if (display != null)
					{
						XmlColorFloat clr = AttachedColor;
						display.Style.Fill = clr.XmlColor;
						display.Invalidate();
					}
				}
			}
		}

		/// <summary>
		/// The string editor has already written the value through _color, so this handler only
		/// refreshes the swatch and colorEdit before forwarding the change.
		/// </summary>
		private void StringChanged(Editor editor, Editor.ChangeDetails change)
		{
			SynchronizeDisplay(editor, AttachedColor);
			colorEdit.XmlColorFloat = AttachedColor;
			NotifyChange(change);
		}

		private void ColorEditor_Click(Node hit, bool right)
		{
			// Only a left click on the color panel opens the picker, anchored at the panel's
			// center.
			if ((!right)&&(hit.Id=="colorPanel"))
			{
				RectangleF bounds = hit.BoundingBox;
				Factory.PopupModalEditor(
					ResManager.GetDisplayString(typeof(ColorEditor), "_Color"),
					colorEdit,
					"", this, hit, new PointF(bounds.Left + bounds.Width/2,
						bounds.Top + bounds.Height/2), true,
					new Editor.ChangeHandler(ColorPicker_Changed),
					null);
			}
		}

		/// <summary>
		/// Writes the picker's color back in the property's existing form, then refreshes both
		/// views.
		/// </summary>
		private void ColorPicker_Changed(Editor editor, Editor.ChangeDetails change)
		{
			XmlColorFloat color = colorEdit.XmlColorFloat;
			if (AttachedProperty is XmlColor)
			{
				DataBinding.SetProperty(ActiveDataContext, Binding,
					color.XmlColor);
			}
			else
			{
				DataBinding.SetProperty(ActiveDataContext, Binding,
					color);
			}

			SynchronizeDisplay(null, color);
			NotifyChange(change);
		}
	}
}
