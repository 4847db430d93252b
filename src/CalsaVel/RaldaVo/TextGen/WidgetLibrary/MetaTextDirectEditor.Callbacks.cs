/*
 * Handles the user input and outside events of the direct text editor. It builds and answers
 * context menus, where a transform editor context gets transform items and active text editing
 * gets clipboard, orientation and symbol items. It animates mouse-wheel zoom, creates the toolbar,
 * transport, zoomer and panner widgets once when the data context changes, and turns their events
 * into view or command changes. Outside binding updates go through change triggers, and focus
 * comes back after modal widgets close. The shared fields hit, edit, settings, preferences and
 * onScreenEditors tie all of these together.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using System.Windows.Forms;
using CU = CalsaVel.RaldaVo.TextGen.CoreUI;
using CG = CalsaVel.RaldaVo.TextGen.CoreGraphics;
using CP = CalsaVel.RaldaVo.TextGen.CorePrimitives;
using FL = CalsaVel.RaldaVo.TextGen.CoreGraphics.FilterLibrary;
using BL = CalsaVel.RaldaVo.TextGen.CoreGraphics.FilterLibrary.BlendFilters;
using NL = CalsaVel.RaldaVo.TextGen.CoreGraphics.NodeLibrary;
using EM = CalsaVel.RaldaVo.TextGen.CoreGraphics.EditableMatrix;
using MT = CalsaVel.RaldaVo.TextGen.CoreGraphics.NodeLibrary.MetaText;
using PP = CalsaVel.RaldaVo.TextGen.CoreGraphics.FilterLibrary.Titler.Preferences;

namespace CalsaVel.RaldaVo.TextGen.WidgetLibrary
{
	public partial class MetaTextDirectEditor : CU.Editor
	{
		/// <summary>
		/// A TransformEditor context gets a menu only when something is hit, and the Delete item
		/// only at node level. A non-null edit gets the content menu. Every other case, including a
		/// TransformEditor with nothing hit, returns null.
		/// </summary>
		public override System.Windows.Forms.ContextMenu CreateContextMenu(object context)
		{
			if(context is TransformEditor)
			{
				if(hit != null && hit.Level != Hit.HitLevel.None)
				{
					System.Windows.Forms.ContextMenu m = new ContextMenu();
					m.MenuItems.Add(Resources.Menus.ResetTransform);
					if(hit.Level == Hit.HitLevel.Node)
					{
						m.MenuItems.Add("-");
						m.MenuItems.Add(Resources.Menus.Delete);
					}
					return m;
				}
			}
			else if(edit != null)
			{
				System.Windows.Forms.ContextMenu m = new ContextMenu();
				MenuItem cut = m.MenuItems.Add(Resources.Menus.Cut);
				MenuItem copy = m.MenuItems.Add(Resources.Menus.Copy);
				MenuItem paste = m.MenuItems.Add(Resources.Menus.Paste);
				// A zero-length selection disables both Cut and Copy through the chained
				// assignment.
				if(edit.Selection == 0) cut.Enabled = copy.Enabled = false;
				paste.Enabled = MetaTextDirectEditor_CanPaste();

				m.MenuItems.Add("-");
				MenuItem vertical = m.MenuItems.Add(Resources.Menus.Vertical);
				// The check mark shows the current orientation, and OnContextMenuSelect flips it
				// by reading this Checked state.
				vertical.Checked = edit.Node.VerticalOrientation;

				m.MenuItems.Add("-");
				m.MenuItems.Add(Resources.Menus.Symbols);

				return m;
			}
			
			return null;
		}

		/// <summary>
		/// Items are found by comparing their text with the same resource strings used in
		/// CreateContextMenu, so those labels must stay distinct.
		/// </summary>
		public override void OnContextMenuSelect(MenuItem item, object context)
		{
			if (context is MetaTextDirectEditor.TransformEditor)
			{
				if (item.Text == Resources.Menus.Delete)
					MetaTextDirectEditor_DeleteSelection();
				else if(item.Text == Resources.Menus.ResetTransform)
				{
					TransformEditor transformEditor = (TransformEditor)context;
					// A node-level hit resets around that node's own center setting, and any other
					// hit level resets around the root.
					if(hit.Level == Hit.HitLevel.Node)
					{
						transformEditor.ResetTransform(hit.Node.EdTransform.Center);
					}
					else
						transformEditor.ResetTransform(EM.CenterPosition.Root);
				}
				// Transform Editor
			}
			else if (edit != null)
			{
				// Content editor
				if(item.Text == Resources.Menus.Cut)
				{
					// Deleting only after a successful copy means a failed copy leaves the
					// selected text in place.
					if(MetaTextDirectEditor_Copy()) edit.Delete(true);
				}
				else if(item.Text == Resources.Menus.Copy)
				{
					MetaTextDirectEditor_Copy();
				}
				else if(item.Text == Resources.Menus.Paste)
				{
					MetaTextDirectEditor_Paste();
				}
				else if(item.Text == Resources.Menus.Symbols)
				{
					// The symbol palette opens as a modal popup that reports through ExternalInput
					// and ExternalInputClosed. It is then positioned next to the edit and given
					// the current span properties.
					MetaObjectEditor m = Factory.PopupModalEditor(
						CP.ResManager.GetDisplayString(typeof(MetaTextDirectEditor), "_Punctuations_and_Symbols"),
						this, String.Empty, this, this,
						new PointF(0, 0), false,
						ExternalInput, ExternalInputClosed);
					m.Traverse(FindCharacterPalette, false, false);
					UpdateExternalEditorPosition();
					UpdateSpanProperties();
				}
				else if(item.Text == Resources.Menus.Vertical)
				{
					// item.Checked still holds the old state, so negating it toggles orientation.
					// Vertical text is rotated by π/2 and horizontal text by 0, then sub-node
					// matrices are recomputed and the view redrawn.
					edit.Node.VerticalOrientation = !item.Checked;
					edit.Node.EdTransform.Rotation = edit.Node.VerticalOrientation ? Math.PI / 2 : 0;
					NotifyChange(new ChangeDetails(ChangeDetails.CategoryEnum.ContentDomain));
					UpdateSubNodeMatrices();
					Invalidate();
				}
			}
		}
		#region ImageLayer
		public void SetImageLayer(CG.ImageLock image, bool invalidate)
		{
			// The previous image lock is disposed before the new one is stored, so the editor owns
			// whichever lock it was last given.
			if (this.imageLayer != null) this.imageLayer.Dispose();
			this.imageLayer = image;
			if (invalidate)
				Invalidate();
		}

		public bool ImageLayersDisabled
		{
			get { return this.imageLayersDisabled; }
			set { this.imageLayersDisabled = value; }
		}
		#endregion

		#region Preferences
		public MT.MetaTextSpanProperties SpanProperties { get { return spanProperties; } }

		public FL.RenderSettings ViewSettings { get { return settings; } }

		public PP Preferences
		{
			get { return preferences; }
			set
			{
				// The new preferences are always stored, but background, title-safe area and
				// toolbar are only updated once settings exists.
				preferences = value;
				if (settings != null)
				{
					settings.Background = preferences.BackgroundColor;
					UpdateTitleSafeArea(true);
					UpdateToolbar();
				}
			}
		}
		#endregion

		#region Input Events
		public override bool OnMouseWheel(CG.NodeLibrary.CanvasNode hit, int delta, PointF ptf)
		{
			// New zoom is zoom × (1 + 0.0003 × delta), so delta 120 gives ×1.036 and −120 gives
			// ×0.964. The overlay only animates when ZoomAbout reports true and animation is
			// enabled, and the wheel event is reported handled either way.
			if (settings.ZoomAbout(ptf.X, ptf.Y, settings.Zoom + settings.Zoom * 0.0003 * delta) && !AnimationDisabled)
			{
				// Animated zoom
				CG.NodeLibrary.CanvasNode zoom = (CG.NodeLibrary.CanvasNode)Skin.FindChildById("zoom");
				CG.NodeLibrary.CanvasNode canvas = (CG.NodeLibrary.CanvasNode)Skin.FindChildById("viewport");

				// The pointer is moved into canvas client space and normalized to 0..1. It is then
				// shifted by zoomRatio times itself so the box of size zoomRatio keeps the point
				// at the same relative spot. A point at 0.5 gives a box from 0.4125 to 0.5875.
				PointF ptf2 = canvas.Convert(ptf, CG.Node.RectSpace.Client, this);
				double zoomRatio = 0.175;
				double zoomMax = 80; // Never zoom beyond this point
				double largerSide = Math.Max(canvas.Dimensions.Width, canvas.Dimensions.Height);
				// This caps the box at 80 units on the larger side. With a larger side of 800,
				// 0.175 × 800 = 140 exceeds 80, so zoomRatio becomes 0.175 × 80 / 140 = 0.1, or 80
				// units. Both axes use the same ratio.
				if (zoomRatio * largerSide > zoomMax) zoomRatio *= zoomMax / (zoomRatio * largerSide);   // Compensate to stay inside spec, maintaining aspect
				ptf2.X /= canvas.Dimensions.Width;
				ptf2.Y /= canvas.Dimensions.Height;
				ptf2.X -= (float)(zoomRatio * ptf2.X);
				ptf2.Y -= (float)(zoomRatio * ptf2.Y);

				CU.WidgetHost host = WidgetHost;
				RectangleF finalSettings = new RectangleF(ptf2.X, ptf2.Y, (float)zoomRatio, (float)zoomRatio);
				// The start box is interpolated between the final box and the full unit rectangle
				// with weight 0.2.
				RectangleF startSettings = CP.Macro.Lerp(finalSettings, new RectangleF(0, 0, 1, 1), 0.2);
				// Swapping the boxes makes a zoom-out run the same box motion in reverse.
				if (delta < 0)
				{
					// If this is a zoom-out, then swap the start and final values
					RectangleF tmpr = startSettings;
					startSettings = finalSettings;
					finalSettings = tmpr;
				}

				const double opacityDuration = 0.3;

				zoom.AddEffect("Opacity", null);
				zoom.Visible = true;
				CG.Timeline.ValueRow r1 = (CG.Timeline.ValueRow)host.AnimationTimeline.AddRow(zoom, "Effects.[\"Opacity\"].Value", true, false);

				// The overlay opacity rises linearly from 0 to 0.7 at 40 % of the 0.3 duration and
				// falls back to 0 at the end.
				CG.ParamLibrary.Spline s1 = new CG.ParamLibrary.Spline(CG.ParamLibrary.Spline.SplineType.Linear);
				s1.AddValue(0, 0);
				s1.AddValue(0.4, 0.7);
				s1.AddValue(1, 0);
				r1.Initialize("opacity_zoom", null, new CG.Block(host.AnimationTime, opacityDuration, 1, s1,
					CG.Block.CombineMode.Add), true, true, null);

				CG.Timeline.ValueRow r2 = (CG.Timeline.ValueRow)host.AnimationTimeline.AddRow(zoom, "Box.ContentRectangle.Top.Value", true, false);
				CG.Timeline.ValueRow r3 = (CG.Timeline.ValueRow)host.AnimationTimeline.AddRow(zoom, "Box.ContentRectangle.Right.Value", true, false);
				CG.Timeline.ValueRow r4 = (CG.Timeline.ValueRow)host.AnimationTimeline.AddRow(zoom, "Box.ContentRectangle.Bottom.Value", true, false);
				CG.Timeline.ValueRow r5 = (CG.Timeline.ValueRow)host.AnimationTimeline.AddRow(zoom, "Box.ContentRectangle.Left.Value", true, false);

				// Each edge of the zoom overlay gets its own row with a segment between the final
				// and start values. Only the last row passes canvas.ApplyLayoutChangeDelegate.
				r2.Initialize("zoom", null, new CG.Block(host.AnimationTime, opacityDuration, 1, new CG.ParamLibrary.SegmentEvaluator(finalSettings.Top, startSettings.Top),
					CG.Block.CombineMode.Add), true, true, null);
				r3.Initialize("zoom", null, new CG.Block(host.AnimationTime, opacityDuration, 1, new CG.ParamLibrary.SegmentEvaluator(finalSettings.Right, startSettings.Right),
					CG.Block.CombineMode.Add), true, true, null);
				r4.Initialize("zoom", null, new CG.Block(host.AnimationTime, opacityDuration, 1, new CG.ParamLibrary.SegmentEvaluator(finalSettings.Bottom, startSettings.Bottom),
					CG.Block.CombineMode.Add), true, true, null);
				r5.Initialize("zoom", null, new CG.Block(host.AnimationTime, opacityDuration, 1, new CG.ParamLibrary.SegmentEvaluator(finalSettings.Left, startSettings.Left),
					CG.Block.CombineMode.Add), true, true, canvas.ApplyLayoutChangeDelegate);

                ViewSettingsChanged(this);
                
				NotifyChange(null, ChangeDetails.Undefined);
			}
			return true;
		}
		#endregion

		#region Actions
		public void SetDisplayAspect(double aspect)
		{
			// Differences within 1e-7 are ignored, so setting the same aspect again does not
			// refresh the view.
			if (CP.Macro.IsOutsideEpsilon(this.aspect, aspect, 0.0000001))
			{
				this.aspect = aspect;
				ViewSettingsChanged(this);
			}
		}
		#endregion

		#region OnDataContextChange
		public override void OnDataContextChange(bool typechange)
		{
			Factory.DismissPopupEditor(this);
			// Leaving an active edit goes through EndInput. Otherwise the aux opacity of every
			// attached node is reset to 1.
			if (edit != null) EndInput();
			// A document put back by undo or redo holds the dimming of the edit it was taken in;
			// outside editing no block is dimmed.
			else if (AttachedNodes != null)
				foreach (NL.MetaTextNode node in AttachedNodes)
					node.OpacityAux = 1.0;

			UpdateSubNodeMatrices();

			ViewSettingsChanged(this);
			RestoreSelection();
			// Each widget set is created only once, while its field is still null, so repeated
			// context changes do not duplicate buttons. The dictionaries are keyed by button id,
			// so the ids must be unique or Add throws.
			if (toolbarButtons == null)
			{
				toolbarButtons = new Dictionary<string, Check>();
				NL.CanvasNode toolbar = (NL.CanvasNode)Skin.FindChildById("transformtoolbar");
				NL.CanvasNode toolbarClient = (NL.CanvasNode)toolbar.FindChildById("client"); // Insert toolbar buttons into the toolbar for better display
				ButtonProperties[] buttons = new ButtonProperties[]{
					new ButtonProperties("addtext", Resources.Tooltips.AddText), new ButtonProperties("edit", Resources.Tooltips.EditText),
					new ButtonProperties("up", Resources.Tooltips.NavUp), new ButtonProperties("down", Resources.Tooltips.NavDown),
					new ButtonProperties("left", Resources.Tooltips.NavLeft), new ButtonProperties("right", Resources.Tooltips.NavRight),
					new ButtonProperties("lockaspect", Resources.Tooltips.LockAspect)
				};
				foreach (ButtonProperties bp in buttons)
				{
					// The button id becomes the widget id, and Toolbar_Changed switches on it.
					Check c = (Check)StyleSheet.CreateWidget(toolbarClient, -1, typeof(Check), null, String.Empty, null, true, bp.Id, Toolbar_Changed);
					c.TooltipText = bp.Tooltip;
					toolbarButtons.Add(bp.Id, c);
				}
			}
			if (transportButtons == null)
			{
				transportButtons = new Dictionary<string, Check>();
				NL.CanvasNode transport = (NL.CanvasNode)Skin.FindChildById("transportcontainer");
				NL.CanvasNode transportClient = (NL.CanvasNode)transport.FindChildById("client"); // Insert toolbar buttons into the toolbar for better display
				ButtonProperties[] buttons = new ButtonProperties[] {
					new ButtonProperties("playstart", Resources.Tooltips.PlayStart), new ButtonProperties("play", Resources.Tooltips.Play),
					new ButtonProperties("pause", Resources.Tooltips.Pause), new ButtonProperties("stop", Resources.Tooltips.Stop),
				};
				foreach (ButtonProperties bp in buttons)
				{
					// Transport buttons report through Transport_Changed, which switches on these
					// same ids.
					Check c = (Check)StyleSheet.CreateWidget(transportClient, -1, typeof(Check), null, String.Empty, null, true, bp.Id, Transport_Changed);
					c.TooltipText = bp.Tooltip;
					transportButtons.Add(bp.Id, c);
				}
			}
			UpdateToolbar();
			if (zoomer == null)
			{
				CG.NodeLibrary.CanvasNode zoomerContainer = (CG.NodeLibrary.CanvasNode)Skin.FindChildById("zoomercontainer");
				zoomer = (Zoomer)StyleSheet.CreateWidget(zoomerContainer, -1, typeof(Zoomer), null, String.Empty, typeof(double), true, "zoomer", Zoomer_Changed);
			}
			if (panner == null)
			{
				CG.NodeLibrary.CanvasNode pannerContainer = (CG.NodeLibrary.CanvasNode)Skin.FindChildById("pannercontainer");
				// The panner has no change callback and reports only through PanEvents.
				panner = (ViewPanner)StyleSheet.CreateWidget(pannerContainer, -1, typeof(ViewPanner), null, String.Empty, typeof(CG.PointD), true, "panner", null);
				panner.PanEvents += new ViewPanner.PanHandler(panner_PanEvents);
			}
			ToggleActivationTags("transform", true);
		}
		#endregion

		#region Zoomer/Panner
		void panner_PanEvents(ViewPanner.PanEvent eventType, CG.PointD delta)
		{
			bool b = false;
			// The incoming delta is divided by UnitScaler before it is applied to the offset.
			delta /= settings.UnitScaler;
			switch (eventType)
			{
				// Begin stores the starting offset, and Pan sets the offset to that anchor plus
				// delta, so delta counts from the drag start. EndCancel restores the anchor and
				// Reset returns to the origin. Any other event leaves b false and notifies
				// nothing.
				case ViewPanner.PanEvent.Begin: dragAnchor = settings.Offset; break;
				case ViewPanner.PanEvent.Pan: settings.Offset = dragAnchor + delta; b = true; break;
				case ViewPanner.PanEvent.EndCancel: settings.Offset = dragAnchor; b = true; break;
				case ViewPanner.PanEvent.Reset: settings.Offset = new CG.PointD(0, 0); b = true; break;
			}
			if (b)
			{
				ViewSettingsChanged(panner);
				Update(false);
				NotifyChange(null, ChangeDetails.Undefined);
			}
		}
		/// <summary>
		/// Maps between the normalized slider (0..1) and the zoom range on a fourth-power curve,
		/// which gives finer steps near ZoomMin. With min 0.1 and max 10.1, slider 0.5 gives 0.1 +
		/// 0.0625 × 10 = 0.725, and the inverse of 0.725 gives ((0.625)/10)^0.25 = 0.5.
		/// </summary>
		double ZoomConvert(double value, bool inverse)
		{
			double zoomMin = settings.ZoomMin;
			double range = settings.ZoomMax - zoomMin;
			if (inverse)
				return Math.Pow((value - zoomMin) / range, 0.25);
			else
				return zoomMin + Math.Pow(value, 4) * range;
		}
		void Zoomer_Changed(CU.Editor edior, CU.Editor.ChangeDetails change)
		{
			// The zoomer zooms about the editor's center, while the wheel zooms about the pointer.
			settings.ZoomAbout(Dimensions.Width / 2f, Dimensions.Height / 2f, ZoomConvert(zoomer.NormalizedZoom, false));
			ViewSettingsChanged(zoomer);
			NotifyChange(null, ChangeDetails.Undefined);
		}
		#endregion

		#region Transport
		void Transport_Changed(CU.Editor editor, CU.Editor.ChangeDetails change)
		{
			if (TransportCommand != null)
			{
				// An unknown id falls back to Stop. No command is sent when no TransportCommand
				// handler is attached.
				TimelineEditor.TransportCommand c = TimelineEditor.TransportCommand.Stop;
				switch (editor.Id)
				{
					case "playstart": c = TimelineEditor.TransportCommand.PlayFromStart; break;
					case "play": c = TimelineEditor.TransportCommand.Play; break;
					case "pause": c = TimelineEditor.TransportCommand.Pause; break;
					case "stop": c = TimelineEditor.TransportCommand.Stop; break;
				}
				TransportCommand(c);
			}
		}
		#endregion

		#region Toolbar
		void Toolbar_Changed(CU.Editor editor, CU.Editor.ChangeDetails change)
		{
			bool regenEditors = false;
			switch (editor.Id)
			{
				case "addtext": AddNewTextBlock(new PointF(0, 0)); break;
				// Editing starts only when something is hit, at the text position of the selected
				// item with a zero-length selection.
				case "edit": if (hit.Level != Hit.HitLevel.None) BeginInput(hit.Node, hit.TextPositionFromSelectedItem(false), 0); break;
				// Navigation moves the hit, so the on-screen editors must be rebuilt and the view
				// redrawn.
				case "up": hit.Navigate(Hit.NavigationDirection.Up); regenEditors = true; break;
				case "down": hit.Navigate(Hit.NavigationDirection.Down); regenEditors = true; break;
				case "left": hit.Navigate(Hit.NavigationDirection.Left); regenEditors = true; break;
				case "right": hit.Navigate(Hit.NavigationDirection.Right); regenEditors = true; break;
				case "lockaspect":
                    // The preference comes from the Check's Enabled state and is pushed to every
                    // TransformEditor currently on screen.
                    preferences.LockAspect = ((Check)editor).Enabled;
					foreach (CU.Editor e in onScreenEditors)
						if (e is TransformEditor)
							((TransformEditor)e).LockAspectByDefault = preferences.LockAspect;
					break;
			}
			if (regenEditors)
			{
				UpdateOnScreenEditors(true);
				Invalidate();
			}
		}
		#endregion

		#region External Updates
		/// <summary>
		/// Nothing is added when AttachedNodes is null. Otherwise the new node holds sample text in
		/// the preferred font and em size, anchored top-left at ptf.
		/// </summary>
		private void AddNewTextBlock(PointF ptf)
		{
			List<NL.MetaTextNode> attachedNodes = AttachedNodes;
			// Commit a new metatext node
			if (attachedNodes != null)
			{
				string text = CP.ResManager.GetDisplayString(typeof(MetaTextDirectEditor), "_Sample_Text");

				MT.MetaTextSource source = new MT.MetaTextSource(new MT.MetaTextSpan(
					text, preferences.FontFamily, MT.MetaTextSpanProperties.FontStyleEnum.Regular, MT.MetaTextSpanProperties.FontWeightEnum.Regular, preferences.EmSize));
				NL.MetaTextNode node = new NL.MetaTextNode(source);
				node.EdTransform.Offset.X = ptf.X;
				node.EdTransform.Offset.Y = ptf.Y;
                node.EdTransform.Center = EM.CenterPosition.TopLeft;
				node.Visible = true;
				attachedNodes.Add(node);

				// The new node is the last in the list, so Count − 1 is both the index passed to
				// listeners and the index inside the selection binding string.
				if (TextBlockAdded != null)
					TextBlockAdded(node, attachedNodes.Count - 1);
				if (SelectionChanged != null)
					SelectionChanged("MetaTextNodes." + CP.DataBinding.IndexPropertyString(node.GetType(), attachedNodes.Count - 1), false);

				// Other selections are cleared so the new node alone is hit at node level.
				if (hit != null) hit.DeselectAll();
				node.Selected = true;
				hit = new Hit(AttachedNodes, node, null, Hit.HitLevel.Node);

				newTextEntry = true;
				// newTextEntry is set before input begins. Input starts with the text length and
				// its negative, so the range covers the whole sample text from its end back to its
				// start.
				BeginInput(node, text.Length, -text.Length);
			}
		}

		void HandleSpanPropertyChange(string binding)
		{
			if (edit != null)
			{
				// Only the part after the mark is passed on, so "X.ActiveSpanProperties.FontSize"
				// becomes "FontSize". Bindings without the mark, or any binding arriving while not
				// editing, are ignored.
				string matchMark = "ActiveSpanProperties.";
				int match = binding.IndexOf(matchMark);
				if (match >= 0)
					edit.SpanPropertyChanged(binding.Substring(match + matchMark.Length));
			}
		}

		// Perform an update based on binding
		public override bool ExternalUpdate(string binding)
		{
			// The first matching trigger handles the binding and returns true, and later triggers
			// are never tested. hasEditors is read before removal so editors are rebuilt only if
			// some were showing.
			foreach(MetaTextDirectEditor.ChangeTrigger trigger in ChangeTriggers)
			{
				if (trigger.IsMatch(binding))
				{
                    bool hasEditors = onScreenEditors.Count > 0;
                    if (trigger.Editors) RemoveOnScreenEditors();
                    if (trigger.Spans) HandleSpanPropertyChange(binding);
                    if (trigger.Matrices)
                    {
                        UpdateSubNodeMatrices();
                        ViewSettingsChanged(null);
                    }
                    if(trigger.Editors && hasEditors) UpdateOnScreenEditors(false); // New editors should be generated
					return true;
				}
			}
			return false;
		}

		public bool ExternalUpdateWithoutInvalidations(string binding)
		{
			// Invalidations are held off for the whole update and turned back on after it.
			WidgetHost.DisableInvalidations(true);
			bool dirty = ExternalUpdate(binding);
			WidgetHost.DisableInvalidations(false);
			return dirty;
		}
		#endregion

		#region External Edit State
		public void ExternalChange()
		{
			if (edit != null && WidgetHost != null)
			{
				// With a modal widget open, focus is only taken back through LeaveModal once that
				// widget closes.
				if (WidgetHost.ModalWidget != null)
					WidgetHost.ModalWidget.LeaveModal += ModalWidget_LeaveModal;
				else
					WidgetHost.Focus = this;
			}
		}
		void ModalWidget_LeaveModal(CU.Widget widget)
		{
			// Edit and host are checked again because editing may have ended while the modal
			// widget was open.
			if (edit != null && WidgetHost != null)
				WidgetHost.Focus = this;
		}
		#endregion
	}
}
