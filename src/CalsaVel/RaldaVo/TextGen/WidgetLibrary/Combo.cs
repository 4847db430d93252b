/*
 * A dropdown selection widget. Its items live in list, filled by Add or by the PopulatePopupList
 * event just before opening. A left mouse press, Return or Space calls the static Popup, which
 * builds a separate WidgetHostForm holding one read-protected TextEdit per item. Popup state is
 * kept in static fields: Popup sets them and DismissHandler clears them. Choosing an item records
 * it and closes the form, and the dismiss callback reports the popup as cancelled when nothing was
 * chosen. Combo_PopupLeave then updates Selected, calls NotifyChange and raises Dismissed, while
 * hover or focus on items is forwarded as UserFocusChanged.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using CalsaVel.RaldaVo.TextGen.CoreGraphics;
using CalsaVel.RaldaVo.TextGen.CoreGraphics.Layout;
using CalsaVel.RaldaVo.TextGen.CoreGraphics.NodeLibrary;
using CalsaVel.RaldaVo.TextGen.CorePrimitives;
using CalsaVel.RaldaVo.TextGen.CoreUI;

namespace CalsaVel.RaldaVo.TextGen.WidgetLibrary
{
	///<summary>Widget with clickable dropdown menu to select item.</summary>
	public class Combo : Editor
	{
		/// <summary>
		/// Receives the current selection and the live item list, so handlers can fill or change
		/// the list before the popup opens.
		/// </summary>
		public delegate void PopulatePopupListHandler(
			Object defaultItem, System.Collections.Generic.List<object> list);
		/// <summary>
		/// cancelled is true exactly when no item was chosen, and selected is then null.
		/// </summary>
		public delegate void PopupDismissed(bool cancelled, Object selected);
		public delegate void UserFocusChangeHandler(Object item);

		public Combo()
		{
			LoadSkin(this, "combo.xml", "comboskin");

			MouseDown += new Widget.MouseDownHandler(Combo_MouseDown);
			Subhittest += new Widget.SubHittestHandler(Combo_Subhittest);
			KeyDown += new Widget.KeyHandler(Combo_KeyDown);

			TabStop = true;
		}

		/// <summary>
		/// Items are matched back from the popup by ToString text, so two items with the same text
		/// resolve to the first one.
		/// </summary>
		private System.Collections.Generic.List<object> list = new System.Collections.Generic.List<object>();
		private object selected = null;

		///<summary>The selected item in the Combo.</summary>
		public Object Selected
		{
			get => selected;
			// Only a non-null value updates the shown text; setting null keeps the old text on
			// screen.
			set
			{
				selected = value;
				if (selected != null)
				{
					TextNode node = (TextNode)(Skin.FindChildById("text"));
					node.Text = value.ToString();
				}
			}
		}

		public event UserFocusChangeHandler UserFocusChanged;
		public event PopulatePopupListHandler PopulatePopupList;
		public event PopupDismissed Dismissed;
		/// <summary>
		/// Null means no height limit. Otherwise the value is converted to pixels using the
		/// stylesheet em size and the combo's height.
		/// </summary>
		public LayoutValue MaxHeight { get; set; } = null;
		public void Add(object obj) { list.Add(obj); }

		// Popup state is held in statics, so only one combo popup
		// is supported at a time.
		private static WidgetHostForm _modalForm = null;
		private static PopupDismissed _modalDismiss = null;
		private static System.Collections.Generic.List<object> _list = null;
		private static object _selected = null;
		private static UserFocusChangeHandler _focus = null;

		/// <summary>
		/// Lays the dropdown out at the given width with unlimited height, then shrinks it to
		/// maxheight only if it came out taller.
		/// </summary>
		public static void Popup(StyleSheet stylesheet, float width, float maxheight, Node referenceNode, PointF ptf, bool boundToHost,
			System.Collections.Generic.List<object> list, object defaultItem, PopupDismissed modalDismiss, UserFocusChangeHandler focus)
		{
			WidgetHost rh = (WidgetHost)(referenceNode.Host);

			WidgetHostForm form = new WidgetHostForm(stylesheet);
			Widget dropRoot = form.Host.RootWidget;
			dropRoot.LoadSkin(typeof(Combo), "combo.dropdown.xml", "dropdown");

			PopulateDropdown((CanvasNode)(dropRoot.Skin.FindChildById("client")), form.Host, list, defaultItem, focus);

			dropRoot.Resize(width, float.PositiveInfinity);

			//compute the scaling of dropdown to fit referenceNode space, if necessary
			if (!float.IsInfinity(maxheight))
			{
				if (dropRoot.Dimensions.Height > maxheight)
				{
					dropRoot.Resize(width, maxheight);
				}
			}

			//snag screen position 
			if (boundToHost)
			{
				Widget root = rh.RootWidget;
				// Clamps the dropdown inside the host root. For example, with root height 300,
				// dropdown height 100 and Y 250, Y becomes 200. Y never goes below 0, and a
				// right-edge overflow flips the dropdown left by its own width.
				PointF converted = referenceNode.Convert(ptf, Node.POLE.SW, root);
				if ((converted.Y + dropRoot.Dimensions.Height) > root.Dimensions.Height)
					converted.Y = root.Dimensions.Height - dropRoot.Dimensions.Height;
				converted.Y = Math.Max(converted.Y, 0f);
				if ((converted.X + dropRoot.Dimensions.Width) > root.Dimensions.Width)
					converted.X = converted.X - dropRoot.Dimensions.Width;
				ptf = referenceNode.Convert(converted, Node.POLE.NW, root);
			}

			PointF screenLocation = rh.ConvertToScreen(ptf, referenceNode);
			// One extra pixel is added to the height before rounding.
			Size brdWidth = new Size((int)(Math.Round(dropRoot.Dimensions.Width)),
							(int)(Math.Round(dropRoot.Dimensions.Height + 1f)));
			Popup popup = new Popup(form, DismissHandler);

			// _selected is reset here, so a dismissal without a choice reports cancelled.
			_modalForm = form;
			_modalDismiss = modalDismiss;
			_list = list;
			_selected = null;
			_focus = focus;

			if (referenceNode is Widget)
				rh.DefaultWidget = (Widget)referenceNode;

			popup.Show(new Point((int)Math.Round(screenLocation.X), (int)Math.Round(screenLocation.Y)),
				brdWidth, rh.Handle, WidgetHost.FocusRestoreMsg);
		}

		/// <summary>
		/// Clears the form, list and focus callback, but keeps _modalDismiss and _selected, because
		/// the callback reads them here; Popup resets them on the next open.
		/// </summary>
		private static void DismissHandler(object sender, Form popupForm, bool external)
		{
			_modalForm = null;
			_list = null;
			_focus = null;
			if (_modalDismiss != null)
				_modalDismiss(_selected == null, _selected);	
		}

		/// <summary>
		/// Returns the first item whose text equals the edit's text, or null when none matches.
		/// </summary>
		private static object SelectionFromTextEdit(TextEdit tedit)
		{
			foreach (object o in _list)
			{
				if (o.ToString() == tedit.Text)
				{
					return o;
				}
			}
			return null;
		}

		/// <summary>
		/// Text that matches no item leaves the popup open.
		/// </summary>
		private static void Item_Selected(TextEdit tedit)
		{
			object sel = SelectionFromTextEdit(tedit);
			if (sel != null)
			{
				_selected = sel;
				if (_modalForm != null)
					_modalForm.Close();
			}
		}

		private static void Item_Hover(TextEdit tedit)
		{
			if (_focus != null)
			{
				object sel = SelectionFromTextEdit(tedit);
				if (sel != null)
					_focus(sel);
			}
		}

		/// <summary>
		/// Gaining focus is treated like hover, so keyboard movement also reports the focused item.
		/// </summary>
		private static void Item_FocusChanged(Node node, bool gained)
		{
			if (gained && node is TextEdit)
				Item_Hover((TextEdit)node);
		}

		/// <summary>
		/// Reads DpiY from a temporary 32x32 bitmap to get emscale = DpiY/96. For example, 144 dpi
		/// gives 1.5, which is not widescreen because that needs more than 1.5. At 192 dpi, emscale
		/// is 2, item height becomes 3 em, separators become 1 px high and the font becomes 20px
		/// Arial. Items whose text is "-" become separator bars and do not advance the item_N ids.
		/// </summary>
		private static void PopulateDropdown(CanvasNode dropdown, WidgetHost host, System.Collections.Generic.List<object> list, Object defaultItem, UserFocusChangeHandler focus)
		{
			dropdown.Visible = true;
			dropdown.RemoveAll();
			int counter = 0;
			double UNITS = 2;
			double emscale = 1;
			bool widescreen = false;
			System.Drawing.Bitmap dummybmp = new System.Drawing.Bitmap(32, 32);
			Graphics graph = Graphics.FromImage(dummybmp);
			if (graph != null)
			{
				emscale = graph.DpiY / 96d;
				widescreen = (emscale > 1.5);
				graph.Dispose();
			}
			foreach (Object obj in list)
			{
				LayoutRectangle cliprect = new LayoutRectangle();
				// Each row is 100% wide minus 4 pixels (2 × UNITS).
				cliprect.Width = new LayoutValue(1, LayoutValue.UnitType.Percent);
				cliprect.Width.Offset = -(UNITS * 2);
				cliprect.Width.OffsetType = LayoutValue.UnitType.Pixel;
				if (obj.ToString() == "-")
				{
					CanvasNode itemNode = new CanvasNode("", true);
					itemNode.Style = new ShapeNodeStyle(Color.FromArgb(128, 128, 30, 30), Color.Empty);
					double height = widescreen ? 0.5 * emscale : 0.5;
					cliprect.Height = new LayoutValue(height, LayoutValue.UnitType.Pixel);
					itemNode.Box.ContentRectangle = cliprect;
					itemNode.Box.Margin = new LayoutFrame(UNITS * 4, UNITS, UNITS * 4, UNITS);
					dropdown.Add(itemNode);
				}
				else
				{
					LayoutFrame marginFrame = new LayoutFrame(UNITS, UNITS, UNITS, UNITS);

					double height = widescreen ? 1.5 * emscale : 1.5;
					cliprect.Height = new LayoutValue(height, LayoutValue.UnitType.Em);

					TextEdit itemNode = new TextEdit();
					itemNode.Text = obj.ToString();
					itemNode.Id = "item_" + counter.ToString();
					itemNode.Visible = true;
					itemNode.ReadProtect = true;
					itemNode.Selectable = true;
					itemNode.Selected += new TextEdit.SelectHandler(Item_Selected);
					if (focus != null)
					{
						itemNode.Hover += new TextEdit.HoverHandler(Item_Hover);
						itemNode.FocusChanged += new Widget.FocusHandler(Item_FocusChanged);
					}
					itemNode.Box.ContentRectangle = cliprect;
					itemNode.Box.Margin = marginFrame;
					if (widescreen)
					{
						TextNode text = (TextNode)itemNode.Skin.FindChildById("text");
						text.FontDescriptor = String.Format("Arial, {0}px", 10 * emscale);
					}
					dropdown.Add(itemNode);

					// The item matching defaultItem by text is highlighted and becomes the host's
					// default widget.
					if (defaultItem != null && defaultItem.ToString() == obj.ToString())
					{
						itemNode.BackgroundColor = XmlColor.FromArgb(64, 99, 129, 181);
						host.DefaultWidget = itemNode;
					}
					counter++;
				}
			}
		}

		private void Combo_Enter()
		{
			float maxHeight = (MaxHeight == null) ? float.PositiveInfinity :
				(float)MaxHeight.GetValue(LayoutValue.UnitType.Pixel, StyleSheet.EmSize, Dimensions.Height);

			TextNode text = (TextNode)(Skin.FindChildById("text"));
			// The text is hidden while the popup is open and shown again in Combo_PopupLeave.
			text.Visible = false;

			if (PopulatePopupList != null)
				PopulatePopupList(selected, list);

			// With boundToHost set to false, the dropdown opens at the combo's origin without
			// clamping.
			Popup(StyleSheet, Dimensions.Width, maxHeight, this, new PointF(0, 0), false, list, selected, Combo_PopupLeave, Combo_FocusTrack);
		}

		private void Combo_FocusTrack(Object focusItem)
		{
			if (UserFocusChanged != null)
				UserFocusChanged(focusItem);
		}

		private void Combo_PopupLeave(bool cancelled, Object selected)
		{
			if (!cancelled)
			{
				Selected = selected;
				NotifyChange(new ChangeDetails(ChangeDetails.CategoryEnum.BindingProperty));
			}

			TextNode text = (TextNode)(Skin.FindChildById("text"));
			text.Visible = true;

			if (Dismissed != null)
				Dismissed(cancelled, selected);
		}

		private void Combo_MouseDown(Node hit, Widget.MouseState ms)
		{
			if (ms.LeftButton)
			{
				Combo_Enter();
			}
		}

		/// <summary>
		/// Returns no hit while read-protected, or when there is nothing to choose (at most one
		/// item and no PopulatePopupList handler), so mouse presses then never open the popup.
		/// </summary>
		private Node Combo_Subhittest(Node subnode, bool dragDropTest)
		{
			return (ReadProtect ||
				((list.Count <= 1)&&(PopulatePopupList == null)))?
				null : subnode;
		}

		private void Combo_KeyDown(KeyEventArgs e)
		{
			Keys key = e.KeyCode;
			if ((key == Keys.Return)||
				(key == Keys.Space))
			{
				// Uses the same rule as hit testing, including ReadProtect.
				if (!ReadProtect && (list.Count > 1 || PopulatePopupList != null))
				{
					Combo_Enter();
					e.Handled = true;
				}
			}
		}
	}
}
