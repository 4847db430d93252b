/*
 * Shows the points of an attached IRow as keyframe markers along a horizontal strip, each placed
 * at a fraction of the strip's width. A data context change rebuilds every marker from the row's
 * Points keys. A left click opens a colour, enum or generic popup editor, and a right click opens
 * a Delete / Choose Color menu. Dragging a marker moves its point through IRowHelper.MovePoint,
 * and double-clicking the strip adds a point. Dropping a GradientProperty onto a GradientRow
 * replaces all of its points. The keyframe field names the marker an open popup is editing, while
 * dragAnchor and dragItem hold the state of an active drag between BeginDrag and EndDrag.
 */
using System;
using System.ComponentModel;
using System.Collections;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;

using CalsaVel.RaldaVo.TextGen.CorePrimitives;
using CalsaVel.RaldaVo.TextGen.CoreGraphics;
using CalsaVel.RaldaVo.TextGen.CoreGraphics.Layout;
using CalsaVel.RaldaVo.TextGen.CoreGraphics.Animator;
using CalsaVel.RaldaVo.TextGen.CoreGraphics.RenderLibrary;
using CalsaVel.RaldaVo.TextGen.CoreGraphics.NodeLibrary;
using CalsaVel.RaldaVo.TextGen.CoreGraphics.ParamLibrary;
using CalsaVel.RaldaVo.TextGen.CoreUI;
using CalsaVel.RaldaVo.TextGen.CoreUI.AtomLibrary;
using Res = CalsaVel.RaldaVo.TextGen.WidgetLibrary.Resources;

namespace CalsaVel.RaldaVo.TextGen.WidgetLibrary
{
	class IRowEditor : Editor,
		ITemporalEditor
	{
		/// <summary>
		/// A null or empty skin falls back to "#iroweditor.xml". Every mouse, resize and drag-drop
		/// handler is wired here, so the editor reacts without any further setup.
		/// </summary>
		public IRowEditor(StyleSheet stylesheet, string skin)
			: base(stylesheet, skin == null || skin == string.Empty ? "#iroweditor.xml" : skin)
		{
			BeginDrag += IRowEditor_BeginDrag;
			Drag += IRowEditor_Drag;
			EndDrag += IRowEditor_EndDrag;
			MouseEnter += IRowEditor_MouseEnter;
			MouseLeave += IRowEditor_MouseLeave;
			MouseMove += IRowEditor_MouseMove;
			DoubleClick += IRowEditor_DoubleClick;

			DimensionChanged += IRowEditor_DimensionChanged;

			// The overlay is optional. A skin without an "overlay" node simply draws no gradient
			// preview.
			CanvasNode overlay = (CanvasNode)Skin.FindChildById("overlay");
			if (overlay != null)
				overlay.Draw += this.IRowEditor_DrawOverlay;

			DropTarget = true;
			DragDropQuery += IRowEditor_DragDropQuery;
			DragDropDrop += IRowEditor_DragDropDrop;
		}

		#region ITemporalEditor
		public bool RootTemporalEditor
		{
			get { return false; }
		}

		public void DeselectAll(object skip)
		{

		}

		public void SetTimeSelection(double start, double length)
		{

		}

		public void EditOperation(TemporalEdit edit, EditStage editStage, double anchorT, ref double delta, ref double deltaY)
		{
			switch (edit)
			{
				case TemporalEdit.Delete:
					break;

				case TemporalEdit.Move:
					break;

				case TemporalEdit.Squeeze:
					break;
			}
		}
		#endregion

		#region Interaction Handlers
		private void IRowEditor_MouseMove(Node hit, float x, float y)
		{
			// The insert marker follows the pointer as a fraction of the editor width. For
			// example, x = 50 with a width of 200 puts its left edge at 0.25.
			CanvasNode insert = (CanvasNode)Skin.FindChildById("insert");
			if (insert != null)
			{
				insert.Box.ContentRectangle.Left.Value = x / Dimensions.Width;
				insert.ApplyLayoutChange();
			}
		}

		private void IRowEditor_MouseLeave()
		{
			// The insert marker is shown while the pointer is over the editor and hidden when it
			// leaves.
			ToggleActivationTags("insert", false);
		}

		private void IRowEditor_MouseEnter(Node hit)
		{
			ToggleActivationTags("insert", true, 0.2);
		}

		private void IRowEditor_DimensionChanged(CanvasNode canvas)
		{
			PathNode checker = (PathNode)Skin.FindChildById("checker");
			if (checker != null)
			{
				// The checker keeps 2 tiles on one axis and derives the other count from the
				// cell's aspect ratio after the layout transform. For example, 200 by 20 gives
				// (int)(10 * 2 + 0.5) = 20. Math.Max keeps the count at least 1 for very narrow
				// cells.
				int htiles = 2;

				PointF ptCell = checker.LayoutTransform.TransformVector(new PointF(checker.RectangleF.Width, checker.RectangleF.Height));
				int vtiles = Math.Max((int)(ptCell.X / ptCell.Y * htiles + 0.5f), 1);

				checker.Path = PathNode.CreateCheckerPattern(checker.RectangleF, vtiles, htiles);
			}
		}

		private void IRowEditor_DrawOverlay(GraphicsState gs)
		{
			// The preview is painted only when the attached value is a GradientRow and the overlay
			// is visible. A null brush skips the fill.
			object attached = AttachedProperty;

			if (attached != null && attached is GradientRow)
			{
				CanvasNode overlay = (CanvasNode)Skin.FindChildById("overlay");
				if (overlay != null && overlay.Visible)
				{
					GradientRow gradient = (GradientRow)attached;
					// The brush is built across the overlay's left-to-right extent, so the
					// gradient spans the whole strip.
					using (System.Drawing.Brush brush = gradient.CreateBrush(overlay.RectangleF.Left, overlay.RectangleF.Right))
					{
						if (brush != null)
						{
							using (System.Drawing.Drawing2D.GraphicsPath path = overlay.GetPath(true))
							{
								gs.Graphics.FillPath(brush, path);
							}
						}
					}
				}
			}
		}

		public override void OnDataContextChange(bool typechange)
		{
			// Any open popup is dismissed first so it cannot keep editing a point whose marker is
			// about to be replaced.
			Factory.DismissPopupEditor(this);

			IRow attached = (IRow)AttachedProperty;

			// When nothing is attached, the existing markers are left in place.
			if (attached != null)
			{
				RemoveExistingKeyframeEditors();

				IList<double> keys = attached.Points.Keys;

				for (int u = 0; u < keys.Count; u++)
				{
					// The flag is true only for index 0, and only when the row asks to lock its
					// first point at the origin.
					bool lock_origin = (attached.LockFirstPointAtOrigin && u == 0);
					AddKeyframeEditor(keys[u], lock_origin);
				}
			}
		}

		public override bool ExternalUpdate(string binding)
		{
			// An empty binding, or one that starts with this editor's Binding, rebuilds the
			// markers and returns true. Code in this class passes string.Empty to force that
			// rebuild.
			if (string.IsNullOrEmpty(binding) || binding.StartsWith(Binding))
			{
				OnDataContextChange(false);

				return true;
			}

			return false;
		}

		private string GetUniqueKeyframeEditorId(CanvasNode canvas)
		{
			// Tries "point_0", "point_1" and so on until the row canvas has no child with that id.
			// The invariant culture keeps the digits plain.
			int index = 0;
			string id;

			do
			{
				id = "point_" + index.ToString(System.Globalization.CultureInfo.InvariantCulture);
				index++;
			} while (null != canvas.FindChildById(id));

			return id;
		}

		private void RemoveExistingKeyframeEditors()
		{
			CanvasNode row = (CanvasNode)Skin.FindChildById("row");
			// The row's children and the editors list are cleared together so the two stay in
			// step.
			row.RemoveAll();

			editors.Clear();
		}

		private KeyframeEditor AddKeyframeEditor(double position, bool constrain)
		{
			CanvasNode row = (CanvasNode)Skin.FindChildById("row");

			string id = GetUniqueKeyframeEditorId(row);
			string skin = StyleSheet.GetSkin(row, typeof(KeyframeEditor), id);

			// The skin is looked up for the row canvas, the KeyframeEditor type and the new id, so
			// each marker can be styled by id.
			KeyframeEditor keyframe = new KeyframeEditor(StyleSheet, skin);

			keyframe.Id = id;
			keyframe.Visible = true;

			keyframe.Clicked += KeyframeEditor_Clicked;

			row.Add(keyframe);

			double x = position;
			double y = 0.5;

			// The marker is centred at 0.5 of the height and at the point's fraction of the width,
			// offset by half of KeyframeEmSize in ems. For example, position 0.3 gives a left edge
			// of 0.3 of the width minus 0.35 em.
			keyframe.Box.ContentRectangle = new LayoutRectangle();
			keyframe.Box.ContentRectangle.Top = new LayoutValue(y, LayoutValue.UnitType.Fraction, -0.5 * KeyframeEmSize, LayoutValue.UnitType.Em);
			keyframe.Box.ContentRectangle.Left = new LayoutValue(x, LayoutValue.UnitType.Fraction, -0.5 * KeyframeEmSize, LayoutValue.UnitType.Em);
			keyframe.Box.ContentRectangle.Width = new LayoutValue(KeyframeEmSize, LayoutValue.UnitType.Em);
			keyframe.Box.ContentRectangle.Height = new LayoutValue(KeyframeEmSize, LayoutValue.UnitType.Em);

			editors.Add(keyframe);

			// The marker shares this editor's attached row with an empty binding. The handlers
			// below read its AttachedProperty as IRow.
			keyframe.Binding = string.Empty;
			keyframe.DataContext = AttachedProperty;
			keyframe.Position = position;

			return keyframe;
		}

		/// <summary>
		/// The marker's width and height in ems. Half of it is also the centring offset.
		/// </summary>
		public const double KeyframeEmSize = 0.7;

		/// <summary>
		/// A single point marker that raises Clicked with the right-button flag whenever its Click
		/// fires.
		/// </summary>
		public class KeyframeEditor : Editor
		{
			public delegate void ClickHandler(KeyframeEditor editor, bool right);
			public event ClickHandler Clicked;

			public KeyframeEditor(StyleSheet stylesheet, string skin)
				: base(stylesheet, skin == null || skin == string.Empty ? "#keyframe.xml" : skin)
			{
				this.Click += this.KeyframeEditor_Click;
			}

			private void KeyframeEditor_Click(Node hit, bool right)
			{
				if (Clicked != null)
					Clicked(this, right);
			}

			public override bool PromoteDrag(Node subhit)
			{
				// Returns true for every sub-hit.
				return true;
			}

			private double position;
			public double Position
			{
				get { return position; }
				set
				{
					position = value;
					// The offset of half of KeyframeEmSize keeps the marker centred on its position.
					this.Box.ContentRectangle.Left = new LayoutValue(value, LayoutValue.UnitType.Fraction, -0.5 * KeyframeEmSize, LayoutValue.UnitType.Em);
					ApplyLayoutChange();
				}
			}
		}

		/// <summary>
		/// The popup is chosen by the point's value. An XmlColorFloat opens a modal colour editor
		/// that reports to ColorEdit_Changed and ColorEdit_Closed. An enum opens a combo of display
		/// names that reports to Combo_Closed. Anything else opens a generic editor on
		/// ActiveDataContext. Any exception ends the method without a popup.
		/// </summary>
		private void KeyframeEditor_PopupEditor(KeyframeEditor editor)
		{
			IRow attached = (IRow)(editor.AttachedProperty);
			// The popup is anchored at the marker's centre.
			PointF ptf = new PointF(editor.Dimensions.Width / 2, editor.Dimensions.Height / 2);

			try
			{
				object value = attached.Points[editor.Position];

				if (value is XmlColorFloat)
				{
					colorEdit = new ColorEditState((XmlColorFloat)attached.Points[editor.Position]);
					keyframe = editor;

					Factory.PopupModalEditor(
						ResManager.GetDisplayString(typeof(IRowEditor), "_Gradient_Color"),
						colorEdit,
						string.Empty,
						this, editor, ptf, false,
						ColorEdit_Changed,
						ColorEdit_Closed);
				}

				else if (value.GetType().IsEnum == true)
				{
					// The dictionary maps enum values to display names. The combo lists only the
					// names, and Combo_Closed maps the chosen name back to its value.
					Dictionary<object, string> dict = StyleSheet.CreateEnumDisplayNameDictionary(value);

					List<object> contents = new List<object>();
					foreach (KeyValuePair<object, string> pair in dict)
						contents.Add(pair.Value);

					keyframe = editor;
					enumDictionary = dict;

					Combo.Popup(StyleSheet, 140, float.PositiveInfinity, editor, ptf, true, contents, value, Combo_Closed, null);
				}

				else
				{
					IDataContext display_context = (IDataContext)ActiveDataContext;

					Factory.PopupModalEditor(
						"",
						display_context,
						Binding,
						this, editor, ptf, false,
						ObjectEdit_Changed,
						null);
				}
			}
			catch (Exception)
			{
			}
		}

		private void KeyframeEditor_Clicked(KeyframeEditor editor, bool right)
		{
			if (right == true)
			{
				// The menu opens at the marker's top-right corner, converted into this editor's
				// coordinates, with the marker passed as context.
				WidgetHost.PopContextMenu(this,
					editor.Convert(new PointF(editor.Dimensions.Width, 0), CoordSpace.This, this), editor);
			}
			else
			{
				KeyframeEditor_PopupEditor(editor);
			}
		}

		public override ContextMenu CreateContextMenu(object context)
		{
			if (context is KeyframeEditor)
			{
				KeyframeEditor editor = (KeyframeEditor)context;
				IRow row = (IRow)(editor.AttachedProperty);

				ContextMenu menu = new ContextMenu();

				MenuItem item_delete = menu.MenuItems.Add(Res.Menus.Delete);
				// Delete is disabled when the row has one point or none, so the menu cannot empty
				// the row.
				if (row.Points.Count <= 1)
					item_delete.Enabled = false;

				try
				{
					object value = row.Points[editor.Position];

					if (value is XmlColorFloat)
					{
						// Choose Color appears only for colour points, after a separator.
						menu.MenuItems.Add("-");
						menu.MenuItems.Add(Res.Menus.ChooseColor);
					}
				}
				catch (Exception) { }

				return menu;
			}

			return null;
		}

		public override void OnContextMenuSelect(MenuItem item, object context)
		{
			if (context is KeyframeEditor)
			{
				KeyframeEditor editor = (KeyframeEditor)context;
				IRow row = (IRow)(editor.AttachedProperty);

				// Menu items are matched by their text against the resource strings.
				if (item.Text == Res.Menus.Delete)
				{
					// The key is found with a 1e-09 tolerance because Position is a double.
					// Markers are then rebuilt from the remaining keys.
					int index = Macro.FindIndexOf(row.Points.Keys, editor.Position, 1e-09);
					if (index >= 0)
					{
						row.Points.RemoveAt(index);

						ExternalUpdate(string.Empty);
						this.Invalidate();

						NotifyChange(new ChangeDetails(ChangeDetails.CategoryEnum.Structure));
					}
				}

				else if (item.Text == Res.Menus.ChooseColor)
				{
					KeyframeEditor_PopupEditor(editor);
				}
			}
		}

		/// <summary>
		/// Holds the colour state of the open colour popup. It is null when no colour popup is
		/// open.
		/// </summary>
		private ColorEditState colorEdit;
		private Dictionary<object, string> enumDictionary;

		private void ColorEdit_Changed(Editor editor, ChangeDetails change)
		{
			if (colorEdit != null)
			{
				try
				{
					IRow attached = (IRow)keyframe.AttachedProperty;
					if(attached != null)
					{
						// The tolerant search finds the key, and the stored key itself is then
						// used to write the colour exactly.
						int index = Macro.FindIndexOf(attached.Points.Keys, keyframe.Position, 1e-09);
						if (index >= 0)
						{
							attached.Points[attached.Points.Keys[index]] = colorEdit.XmlColorFloat;
						}
					}

					// The editor is refreshed and the change reported even when no matching key
					// was found.
					Update(true);
					NotifyChange(change);
				}
				catch (Exception)
				{
				}
			}
		}

		private void ColorEdit_Closed()
		{
			// Clears the popup state so later Changed calls do nothing.
			colorEdit = null;
			keyframe = null;
		}

		private void ObjectEdit_Changed(Editor editor, ChangeDetails change)
		{
		}

		private void Combo_Closed(bool cancelled, object value)
		{
			if (cancelled == false)
			{
				try
				{
					IRow attached = (IRow)keyframe.AttachedProperty;

					if (attached != null && attached.Points.ContainsKey(keyframe.Position) == true)
					{
						// Looks up the chosen display name and writes back the first enum value
						// that carries it.
						foreach (KeyValuePair<object, string> pair in enumDictionary)
						{
							if (pair.Value == (string)value)
							{
								attached.Points[keyframe.Position] = pair.Key;
								break;
							}
						}
					}

					Update(true);
					NotifyChange(new ChangeDetails(ChangeDetails.CategoryEnum.Structure));
				}
				catch (Exception)
				{
				}
			}

			// The popup state is cleared whether or not the choice was cancelled.
			enumDictionary = null;
			keyframe = null;
		}
	
		private void IRowEditor_BeginDrag(Node hit)
		{
			if (hit is KeyframeEditor)
			{
				KeyframeEditor keyframe = (KeyframeEditor)hit;

				// Records the marker's position at drag start. Every later drag step is measured
				// from it.
				dragAnchor = keyframe.Position;
				dragItem = keyframe;

				NotifyChange(new ChangeDetails(ChangeDetails.CategoryEnum.Begin_Motion));
			}
		}

		private void IRowEditor_EndDrag(bool cancel)
		{
			if (dragItem != null)
			{
				if (cancel == true)
				{

					IRow row = (IRow)AttachedProperty;
					// On cancel, the point is moved back to its start position without clamping,
					// within the range 0 to 1.
					dragItem.Position = IRowHelper.MovePoint(row, dragItem.Position, dragAnchor, false, 0, 1);
					dragItem.ApplyLayoutChange();
					Invalidate();
				}

				dragItem = null;
				NotifyChange(new ChangeDetails(cancel == true ?
					ChangeDetails.CategoryEnum.End_Motion_Cancel : ChangeDetails.CategoryEnum.End_Motion_Complete));
			}
		}

		private void IRowEditor_Drag(Point ptDelta, MouseState ms)
		{
			if (dragItem != null)
			{
				// Clamping is on unless Control is held.
				bool clamp = (WidgetHost.ModifierKeys & Keys.Control) == Keys.None;

				IRow row = (IRow)AttachedProperty;
				// ptDelta.X is added to the start position, so it is treated as the offset since
				// the drag began. For example, a start of 0.4, a delta of 20 and a width of 200
				// give 0.5. The marker then takes whatever position MovePoint returns.
				double anchor = dragAnchor + ptDelta.X / Dimensions.Width;
				anchor = IRowHelper.MovePoint(row, dragItem.Position, anchor, clamp, 0, 1);                
				dragItem.Position = anchor;

				Update(true);
				NotifyChange(new ChangeDetails(ChangeDetails.CategoryEnum.Motion));
			}
		}

		private void IRowEditor_DoubleClick(Node hit, MouseState ms)
		{
			// Only double-clicks on the "row" canvas add a point. The click is converted to
			// content coordinates and then to a fraction of the width.
			if (hit.Id == "row")
			{
				CanvasNode canvas = (CanvasNode)hit;
				PointF pt0 = canvas.Convert(new PointF(ms.XFloat, ms.YFloat), CoordSpace.This | CoordSpace.Content, this);

				double position = pt0.X / canvas.Dimensions.Width;

				IRow row = (IRow)(AttachedProperty);

				try
				{
					var kvp = IRowHelper.AddPoint(row, position);

					// A null result means no point was added, so no marker or popup is created.
					// Otherwise the editor for the new point opens at once.
					if (kvp != null)
					{
						KeyframeEditor keyframe = AddKeyframeEditor(position, false);

						Update(true);

						KeyframeEditor_PopupEditor(keyframe);

						NotifyChange(new ChangeDetails(ChangeDetails.CategoryEnum.Structure));
					}
				}
				catch (Exception) { }
			}
		}

		private bool IRowEditor_CanDrop(System.Windows.Forms.IDataObject data)
		{
			object attached = AttachedProperty;

			// Only GradientProperty data dropped on a GradientRow is accepted.
			if (attached != null && attached is GradientRow)
			{
				if (data.GetDataPresent(typeof(GradientProperty)) == true)
				{
					return true;
				}
			}

			return false;
		}

		private void IRowEditor_DragDropDrop(System.Windows.Forms.IDataObject data, PointF ptf)
		{
			object attached = AttachedProperty;
			
			if(attached is GradientRow)
			{
				GradientRow row = (GradientRow)AttachedProperty;

				GradientProperty prop = (GradientProperty)data.GetData(typeof(GradientProperty));
				// The points come from a clone of the dropped gradient. The markers are then
				// rebuilt from them.
				row.Points = ((ObjectRow)prop.Clone().Gradient).Points;

				this.ExternalUpdate(string.Empty);
				this.Invalidate();

				NotifyChange(new ChangeDetails(ChangeDetails.CategoryEnum.Structure));
			}
		}

		private void IRowEditor_DragDropQuery(System.Windows.Forms.IDataObject data, PointF ptf, ref bool allow)
		{
			if (IRowEditor_CanDrop(data) == true)
			{
				// This only ever sets allow to true and never resets it to false.
				allow = true;
			}
		}

		#endregion

		#region Local State

		/// <summary>
		/// The marker that the open colour or enum popup is editing.
		/// </summary>
		private KeyframeEditor keyframe;
		/// <summary>
		/// Mirrors the markers added to the "row" canvas and is cleared along with them.
		/// </summary>
		private List<KeyframeEditor> editors = new List<KeyframeEditor>();
		/// <summary>
		/// The point's position when the current drag began, used for both drag steps and cancel.
		/// </summary>
		private double dragAnchor;
		private KeyframeEditor dragItem;
		#endregion
	}
}
