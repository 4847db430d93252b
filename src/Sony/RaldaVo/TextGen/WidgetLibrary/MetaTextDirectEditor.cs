/*
 * Lets the user edit the MetaText nodes of an attached Titler directly on a canvas widget,
 * switching between a transform mode and an edit mode through activation tags. BeginInput creates
 * an EditState for one node, focuses the widget and starts IME input, fades the edited node's
 * render strength to 0 and dims the other nodes; EndInput reverses this and drops the node if its
 * text became empty. EditState notifications drive matrix updates, span property refreshes, cursor
 * blink resets and a slide of the view offset that keeps the cursor inside a padded visible area.
 * The edit field is the shared session state: null outside a session, and KeepCursorVisible and
 * EndInput dereference it.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Collections.Generic;

using Sony.RaldaVo.TextGen.CoreGraphics;
using Sony.RaldaVo.TextGen.CoreUI;
using Sony.RaldaVo.TextGen.CorePrimitives;
using Sony.RaldaVo.TextGen.CoreGraphics.ParamLibrary;
using Sony.RaldaVo.TextGen.CoreGraphics.Timeline;
using Sony.RaldaVo.TextGen.CoreGraphics.FilterLibrary;
using Sony.RaldaVo.TextGen.CoreGraphics.NodeLibrary;
using NLib = Sony.RaldaVo.TextGen.CoreGraphics.NodeLibrary;

namespace Sony.RaldaVo.TextGen.WidgetLibrary
{
	public partial class MetaTextDirectEditor : Editor
	{
		/// <summary>
		/// View settings whose Offset and UnitScaler are used by KeepPointVisible and whose OffsetX
		/// and OffsetY rows are animated by SlideAnimation.
		/// </summary>
		private RenderSettings settings = new RenderSettings(1, 1, 1, 0.84);
		private double aspect = 16.0 / 9.0;
		private ImageLock imageLayer;
		private CanvasNode dragItem;
		private PointD dragAnchor;
		private bool selectedOnMouseDown = false;
		private Hit hit = new Hit();
		/// <summary>
		/// Non-null only during an edit session; set by BeginInput and cleared by EndInput or
		/// EndEditForNode.
		/// </summary>
		private EditState edit;
		private Titler.Preferences preferences;
		/// <summary>
		/// When non-null, EndInput clears the host's modal widget and UpdateExternalEditorPosition
		/// moves the popup to follow the cursor.
		/// </summary>
		private CharacterPalette externalInput = null;
		private ValueRow cursorBlink;
		private List<Editor> onScreenEditors = new List<Editor>();
		private double cursorOpacity = 1.0;
		private Zoomer zoomer;
		private ViewPanner panner;
		/// <summary>
		/// When set, EndInput selects the edited node and clears the flag again.
		/// </summary>
		private bool newTextEntry;
		private Dictionary<string, Check> toolbarButtons;
		private Dictionary<string, Check> transportButtons;
		private bool imageLayersDisabled;
		private NLib.MetaText.MetaTextSpanProperties spanProperties = new MetaText.MetaTextSpanProperties(
			"Arial", MetaText.MetaTextSpanProperties.FontStyleEnum.Normal, 
			MetaText.MetaTextSpanProperties.FontWeightEnum.ExtraBold, 2.0);
		private CharacterPalette.CharacterEntry externalCharacterInput = new CharacterPalette.CharacterEntry(String.Empty, String.Empty, ' ');

		public delegate void SelectionChangeHandler();
		public event SelectionChangeHandler SelectionChanged;

		public delegate void TextBlockChangeHandler(MetaTextNode node, int index);
		public event TextBlockChangeHandler TextBlockAdded;
		public event TextBlockChangeHandler TextBlockDeleted;

		public event NLib.MetaTextNode.EditContext.EditNotifyHandler TextBlockEdited;

		public delegate void TextBlockEditSessionHandler();
		public event TextBlockEditSessionHandler TextBlockEditBegin;
		public event TextBlockEditSessionHandler TextBlockEditEnd;

		public delegate void TransportCommandHandler(TransportCommandEvent evt);
		public event TransportCommandHandler TransportCommand;

		/// <summary>
		/// A null or empty skin falls back to the default skin. The viewport, overlay and edit-mode
		/// text elements are optional, so draw hooks and text localisation are skipped for any the
		/// skin lacks.
		/// </summary>
		public MetaTextDirectEditor(StyleSheet stylesheet, string skin) : base(stylesheet, (skin == null || skin == String.Empty) ? "#metatextdirect.xml" : skin)
		{
			// Hook rendering events

			CanvasNode viewportNode = (CanvasNode)Skin.FindChildById("viewport");
			CanvasNode overlayNode = (CanvasNode)Skin.FindChildById("overlay");
			TextNode editText = (TextNode)Skin.FindChildById("editmode_text");

			if (viewportNode!=null)
				viewportNode.Draw+=new Node.DrawHandler(viewport_Draw);

			if (overlayNode!=null)
				overlayNode.Draw+=new Node.DrawHandler(overlay_Draw);

			if (editText!=null)
				editText.Text=ResManager.GetDisplayString(typeof(MetaTextDirectEditor), editText.Text);

			// Hook widget events

			DimensionChanged+=new CanvasNode.DimensionChangeHandler(MetaTextDirectEditor_DimensionChanged);
			BeginDrag+=new BeginDragHandler(MetaTextDirectEditor_BeginDrag);
			Drag+=new DragHandler(MetaTextDirectEditor_Drag);
			EndDrag+=new EndDragHandler(MetaTextDirectEditor_EndDrag);
			ClickEx+=new ClickHandlerEx(MetaTextDirectEditor_ClickEx);
			KeyDown+=new KeyHandler(MetaTextDirectEditor_KeyDown);
			MouseDown+=new MouseDownHandler(MetaTextDirectEditor_MouseDown);
			MouseUp+=new MouseUpHandler(MetaTextDirectEditor_MouseUp);
			DoubleClick+=new DoubleClickHandler(MetaTextDirectEditor_DoubleClick);

			Preferences=new Titler.Preferences();
			// Passing false only writes the safe-area bounds, without calling ApplyLayoutChange
			// during construction.
			UpdateTitleSafeArea(false);

			// Allow keyboard selection

			TabStop=true;

			ImeCompositionStart += new ImeCompositionStartHandler(MetaTextDirectEditor_ImeCompositionStart);
			ImeCompositionChange += new ImeCompositionChangeHandler(MetaTextDirectEditor_ImeCompositionChange);
			ImeCompositionEnd += new ImeCompositionEndHandler(MetaTextDirectEditor_ImeCompositionEnd);
			KeyPress += new KeyPressHandler(MetaTextDirectEditor_KeyPress);
			FocusChanged += new FocusHandler(MetaTextDirectEditor_FocusChanged);
			ImeGetCandidateWindowPosition += new ImeGetCandidateWindowPositionHandler(MetaTextDirectEditor_ImeGetCandidateWindowPosition);
		}

		public double CursorOpacity {
			get { return cursorOpacity; }
			set { cursorOpacity = value; }
		}

		private List<MetaTextNode> AttachedNodes {
			get {
				// The cast throws InvalidCastException if the attached property is not a Titler;
				// with no attached property the result is null.
				Titler titler = (Titler)AttachedProperty;

				if (titler!=null)
					return titler.MetaTextNodes;

				return null;
			}
		}

		/// <summary>
		/// Adds a CascadingRenderStrength row on the node and ramps it toward target over duration,
		/// starting at the host's current animation time; each step calls RenderStrengthChanged,
		/// and the row is returned so callers can hook its removal.
		/// </summary>
		private Row RenderStrengthAnimation(MetaTextNode node, double target, double duration)
		{
			// Get Title's render strength valuerow
			WidgetHost host = WidgetHost;
			double now = host.AnimationTime;

			ValueRow newRow = (ValueRow)host.AnimationTimeline.AddRow(node, "CascadingRenderStrength", true, false);

			newRow.Initialize(
				"fade",
				null,
				new Block(now, duration, 1, new Ramp(target, Ramp.Shape.Covariant)),
				true,
				true,
				new _invalidate(RenderStrengthChanged));
		
			// The else binds to the inner if, so nothing happens unless target is 1: on-screen
			// editors refresh at once when LineSpacingScaler is at least 1, otherwise only once
			// the row is removed.
			if (Macro.IsWithinEpsilon(target, 1, 1e-6))
				if (node.LineSpacingScaler<1)
					newRow.RemoveNotify += new Row.RemoveNotifyHandler(RenderStrengthRemoved);
				else
					UpdateOnScreenEditors(false);
				
			return newRow;
		}

		/// <summary>
		/// Ramps OpacityAux on every attached node except active, whose visibility is driven by
		/// render strength instead; BeginInput dims the others to 0.25 over 0.20, and EndInput
		/// restores them to 1 over 0.10.
		/// </summary>
		private void OpacityAnimation(MetaTextNode active, double target, double duration)
		{
			List<MetaTextNode> nodes=AttachedNodes;
			WidgetHost host = WidgetHost;
			double now = host.AnimationTime;

			foreach (MetaTextNode node in nodes)
			{
				if (node!=active)	// Don't modify the Node being animated by cascading
				{
					ValueRow row=(ValueRow)host.AnimationTimeline.AddRow(node, "OpacityAux", true, false);
					row.Initialize("fade", null, new Block(now, duration, 1, new Ramp(target, Ramp.Shape.Covariant)));
				}
			}
		}

		private void RenderStrengthChanged()
		{
			UpdateSubNodeMatrices();
			NotifyChange(null, ChangeDetails.Undefined);
		}

		private void RenderStrengthRemoved(Row row)
		{
			UpdateOnScreenEditors(false);
		}
		
		/// <summary>
		/// Order matters: the EditState must exist before KeepCursorVisible reads edit, and focus
		/// is set before the IME manager starts input for this widget.
		/// </summary>
		private void BeginInput(MetaTextNode node, int cursorPos, int selection)
		{
			NotifyChange(null, new ChangeDetails(ChangeDetails.CategoryEnum.ToggleMode));

			// Widget state management
			ToggleActivationTags("transform", false);
			ToggleActivationTags("edit", true);

			// Create edit state
			edit=new EditState(node, cursorPos, selection);
			edit.Changed+=new EditState.ChangeHandler(edit_Changed);
			edit.Edited+=new MetaTextNode.EditContext.EditNotifyHandler(edit_Edited);

			if (TextBlockEditBegin!=null)
				TextBlockEditBegin();

			RemoveOnScreenEditors();
			ViewSettingsChanged(this);
			UpdateSpanProperties();

			// Set focus and start input
			WidgetHost.Focus = this;

			ImeManager.Instance.BeginInput(this);

			// Animations
			RenderStrengthAnimation(edit.Node, 0, 0.25);
			OpacityAnimation(edit.Node, 0.25, 0.20);

			KeepCursorVisible();
		}

		/// <summary>
		/// Requires an active session. The animations and deletion read edit.Node before edit is
		/// cleared, and the final ToggleMode notification is deferred to EndInput_Final when the
		/// render strength row is removed.
		/// </summary>
		private void EndInput()
		{
			if (externalInput!=null)
				WidgetHost.ModalWidget = null;

			// Garbage collect an empty deformer
			if (edit.Node.TextSource.TextLength==0)
			{
				// It is a node that used to have content, but got
				// zapped by the user, so it must be removed

				List<MetaTextNode> nodes=AttachedNodes;
				// The index is taken before removal so TextBlockDeleted reports the position the
				// node occupied.
				int index=nodes.IndexOf(edit.Node);

				nodes.RemoveAt(index);

				if (TextBlockDeleted!=null)
					TextBlockDeleted(edit.Node, index);

				NotifyChange(ChangeDetails.Undefined);
			}

			// External notify
			if (TextBlockEditEnd!=null)
				TextBlockEditEnd();

			// Animations
			OpacityAnimation(edit.Node, 1, 0.10);
			Row newRow=RenderStrengthAnimation(edit.Node, 1, 0.25);

			newRow.RemoveNotify+=new Row.RemoveNotifyHandler(EndInput_Final);

			if (newTextEntry)
			{
				edit.Node.Selected = true;
				newTextEntry = false;
			}

			edit=null;

			ImeManager.Instance.EndInput();

			ToggleActivationTags("edit", false);
			ToggleActivationTags("transform", true);
		}

		/// <summary>
		/// Ends the session only when node is the one being edited, and immediately: no animations,
		/// empty-node removal or TextBlockEditEnd. Any other node leaves the session unchanged.
		/// </summary>
		public void EndEditForNode(MetaTextNode node)
		{
			if (edit != null && edit.Node == node) {
				edit=null;

				NotifyChange(new ChangeDetails(ChangeDetails.CategoryEnum.ToggleMode));

				ImeManager.Instance.EndInput();

				ToggleActivationTags("edit", false);
				ToggleActivationTags("transform", true);
			}
		}

		private void EndInput_Final(Row row)
		{
			NotifyChange(new ChangeDetails(ChangeDetails.CategoryEnum.ToggleMode));
		}

		/// <summary>
		/// cursorOnly means only the cursor moved, so span properties are refreshed and the widget
		/// repainted; otherwise the layout changed, so matrices are recomputed and a change is
		/// notified, with span properties refreshed only on request. Every path then keeps the
		/// cursor visible, restarts the blink and moves the popup.
		/// </summary>
		private void edit_Changed(bool cursorOnly, bool forceUpdateSpanProperites)
		{
			if (!cursorOnly)
			{
				UpdateSubNodeMatrices();
				NotifyChange(this, ChangeDetails.Undefined);

				if (forceUpdateSpanProperites)
				{
					UpdateSpanProperties();
				}
			}
			else
			{
				UpdateSpanProperties();
				Invalidate();
			}

			KeepCursorVisible();
			ResetCursorBlinkPhase();

			UpdateExternalEditorPosition();
		}

		private void edit_Edited(MetaTextNode node, MetaTextNode.EditContext.EditOperation editOp)
		{
			if (TextBlockEdited!=null)
				TextBlockEdited(node, editOp);
		}

		private void UpdateExternalEditorPosition()
		{
			if (edit!=null && externalInput!=null)
			{
				// Get the position of the cursor and move the secondary window
				PointF[] cursorPosition=GetCursorPosition(edit.Node, edit.CursorPosition);
				// The popup is anchored at the second of the two cursor points returned by
				// GetCursorPosition.
				PointF extEditorPos=cursorPosition[1];

				Factory.UpdatePopupPosition(extEditorPos);
			}
		}
		
		/// <summary>
		/// Animates OffsetX and OffsetY as two rows ramping toward target over duration; each step
		/// calls SlideAnimationChanged, which refreshes the view settings and notifies a change.
		/// </summary>
		private void SlideAnimation(PointD target, double duration)
		{
			List<MetaTextNode> nodes=AttachedNodes;

			WidgetHost host = WidgetHost;
			double now = host.AnimationTime;
			ValueRow xRow, yRow;

			xRow=(ValueRow)host.AnimationTimeline.AddRow(settings, "OffsetX", true, false);
			yRow=(ValueRow)host.AnimationTimeline.AddRow(settings, "OffsetY", true, false);

			xRow.Initialize(
			  "xslide",
			  null,
			  new Block(now, duration, 1, new Ramp(target.X, Ramp.Shape.Covariant)),
			  true,
			  true,
			  new _invalidate(SlideAnimationChanged));

			yRow.Initialize(
			  "yslide",
			  null,
			  new Block(now, duration, 1, new Ramp(target.Y, Ramp.Shape.Covariant)),
			  true,
			  true,
			  new _invalidate(SlideAnimationChanged));

			return;
		}

		private void SlideAnimationChanged()
		{
			ViewSettingsChanged(this);
			NotifyChange(null, ChangeDetails.Undefined);
		}

		private void KeepCursorVisible()
		{
			PointF[] pf=GetCursorPosition(edit.Node, edit.CursorPosition);
			// The midpoint of the two cursor points is the point kept on screen.
			PointF center=new PointF((pf[0].X+pf[1].X)/2, (pf[0].Y+pf[1].Y)/2);
			KeepPointVisible(center);
		}

		/// <summary>
		/// Shrinks the widget rectangle by a pad of 15% of the mean of width and height, then
		/// slides the view by the pixel distance to the nearest edge. For 800x450, pad is
		/// 1250/2*0.15 = 93.75, so the visible x range is 93.75 to 706.25; a point at x=750 gives
		/// adjust.X = -43.75.
		/// </summary>
		private void KeepPointVisible(PointF ptf)
		{
			RectangleF visible=new RectangleF(0, 0, Dimensions.Width, Dimensions.Height);
			float pad=(visible.Width+visible.Height)/2*0.15f;

			visible=RectangleF.Inflate(visible, -pad, -pad);

			// If the cursor is offscreen, slide it on screen

			if (!visible.Contains(ptf))
			{
				PointD adjust=new PointD(0, 0);

				if (ptf.X<visible.Left)
					adjust.X=visible.Left-ptf.X;
				else if (ptf.X>visible.Right)
					adjust.X=visible.Right-ptf.X;
				if (ptf.Y<visible.Top)
					adjust.Y=visible.Top-ptf.Y;
				else if (ptf.Y>visible.Bottom)
					adjust.Y=visible.Bottom-ptf.Y;

				// The pixel adjustment is divided by UnitScaler to convert it to offset units
				// before being added to the current offset and slid over 0.30.
				SlideAnimation(settings.Offset+adjust/settings.UnitScaler, 0.30);
			}
		}

		/// <summary>
		/// Insets the unsafearea content rectangle by SafeArea on every side: left and top get
		/// SafeArea, right and bottom 1 - SafeArea, so 0.1 yields bounds 0.1 to 0.9. Nothing
		/// happens when the skin has no such element.
		/// </summary>
		private void UpdateTitleSafeArea(bool applyLayoutChange)
		{
			CanvasNode unsafeArea=(CanvasNode)Skin.FindChildById("unsafearea");

			if (unsafeArea!=null)
			{
				unsafeArea.Box.ContentRectangle.Left.Value=preferences.SafeArea;
				unsafeArea.Box.ContentRectangle.Right.Value=1-preferences.SafeArea;
				unsafeArea.Box.ContentRectangle.Top.Value=preferences.SafeArea;
				unsafeArea.Box.ContentRectangle.Bottom.Value=1-preferences.SafeArea;

				if (applyLayoutChange)
					unsafeArea.ApplyLayoutChange();
			}
		}
	}
}
