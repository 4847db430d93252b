/*
 * Hosts an editor for a titler object and keeps its three linked views in step: a text preview, an
 * animation timeline and a property pane, plus a palette selector and popups for shared
 * collections. The constructor registers the shared collections and subscribes to their events.
 * The first data-context change builds the child widgets into named skin panes and wires their
 * events. Every change notification funnels into MetaText_ChangedEx, which updates the other
 * views, serializes the titler into a memory stream and renders a deserialized copy, queued on a
 * serial work queue or run inline. Rendered images come back onto the preview through a UI-thread
 * composite. WidgetHost_Closing shuts down the queue and undoes the subscriptions.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Text;
using System.Windows.Forms;

using CalsaVel.RaldaVo.TextGen.CorePrimitives;
using Macro = CalsaVel.RaldaVo.TextGen.CorePrimitives.Macro;

using CalsaVel.RaldaVo.TextGen.CoreGraphics;
using CalsaVel.RaldaVo.TextGen.CoreGraphics.FilterLibrary;
using GraphicsState = CalsaVel.RaldaVo.TextGen.CoreGraphics.GraphicsState;

using CalsaVel.RaldaVo.TextGen.CoreUI;

using CalsaVel.RaldaVo.TextGen.CoreGraphics.ParamLibrary;

using Node = CalsaVel.RaldaVo.TextGen.CoreGraphics.Node;

using CalsaVel.RaldaVo.TextGen.CoreGraphics.NodeLibrary;
using CalsaVel.RaldaVo.TextGen.CoreGraphics.NodeLibrary.MetaText;
using CalsaVel.RaldaVo.TextGen.CoreGraphics.Layout;

namespace CalsaVel.RaldaVo.TextGen.WidgetLibrary {

	/// <summary>
	/// Besides the views it owns two splitters, driven by the drag events: a horizontal one that
	/// trades height between the center and timeline panes, and a vertical one that sizes the
	/// property pane. Both are clamped to the layout's min and max sizes.
	/// </summary>
	public class TitlerEditor : Editor {

		/// <summary>
		/// Reference holder handed to renderComposite through AsyncCall. The UI-thread callback
		/// returns nothing, so it writes the preview rectangle here and the worker reads it back
		/// afterwards to know where to blit.
		/// </summary>
		private class CompositeResult {
			public System.Drawing.Rectangle		Rectangle		= Rectangle.Empty;
			public CompositeResult() { }
		}

		/// <summary>
		/// Signatures of render/renderCancel, renderCompleted and renderComposite, so these methods
		/// can be queued on the work queue or invoked asynchronously.
		/// </summary>
		delegate void _render			(Stream stream, RenderSettings settings, double time, Control asyncCallbackControl);
		delegate void _renderCompleted	(ImageLock imageLock);
		delegate void _renderComposite	(ImageLock mixBuffer, ImageLock renderedImage, CompositeResult result);
	
		/// <summary>
		/// Offsets captured when a drag begins. For the timeline splitter they are the height
		/// offsets of the center and timeline panes. For the vertical splitter, dragAnchor0 holds
		/// the property pane's width offset instead.
		/// </summary>
		double							dragAnchor0			= 0;
		double							dragAnchor1			= 0;
		/// <summary>
		/// The splitter node being dragged, or null when no drag is active; Drag and EndDrag do
		/// nothing while it is null.
		/// </summary>
		Node							dragItem			= null;
		TimelineEditor					timelineEditor		= null;
		StringListEditor				paletteEditor		= null;
		MetaTextDirectEditor			previewEditor		= null;

		/// <summary>
		/// Height offsets of the two panes as the skin first laid them out, taken once by the
		/// constructor. preferences.SplitterOffset is stored relative to these values.
		/// </summary>
		double							defaultSplitterOffset0			= 0;
		double							defaultSplitterOffset1			= 0;

		/// <summary>
		/// Accumulated during one text edit session by preview_TextBlockEdited and reset at
		/// EditEnd. Simple changes only need a timeline repaint; complex ones need a full change
		/// pass.
		/// </summary>
		int								simpleChanges		= 0;
		int								complexChanges		= 0;

		/// <summary>
		/// True queues each render on workQueue; false runs render synchronously inside the change
		/// handler.
		/// </summary>
		bool							asyncRendering		= true;

		/// <summary>
		/// Set on the preview's first draw; until then dimension changes do not request a render.
		/// </summary>
		bool							previewInitialized			= false;

		/// <summary>
		/// Kept here so the format can be applied when the timeline editor is created later in
		/// OnDataContextChange.
		/// </summary>
		TimelineEditor.RulerFormat		rulerFormat					= new TimelineEditor.RulerFormat();
		/// <summary>
		/// OnDataContextChange copies this length into the titler's timeline and the timeline
		/// editor only when Macro.IsNaN reports false for it.
		/// </summary>
		double							rulerLength					= -9.999999999999998e+14;

		/// <summary>
		/// Width-to-height ratio of the display including pixel aspect; see SetDisplayAspect.
		/// </summary>
		double							displayAspect				= 1;

		/// <summary>
		/// Keyed by each collection's Description. The CollectionPalette entries exist from
		/// construction, but their Editor is built lazily by CreatePalettes(name) the first time
		/// that palette is shown.
		/// </summary>
		Dictionary<string, CollectionPalette>					palettes = new Dictionary<string, CollectionPalette>();
		string													activePalette = string.Empty;

		/// <summary>
		/// One property editor per property type, keyed by Type.FullName and reused for every
		/// selection of that type. preview_SelectionChanged makes only the matching one visible.
		/// </summary>
		Dictionary<string, MetaObjectEditor>					propertyEditors = new Dictionary<string, MetaObjectEditor>();
		string													activePropertyBinding = string.Empty;

		Titler.Preferences								preferences = new Titler.Preferences();
		/// <summary>
		/// Collection item awaiting a rename, set by Collection_Rename and consumed by
		/// Collection_RenameItem.
		/// </summary>
		ICollectionItem									itemToRename						= null;

		/// <summary>
		/// Set to null when the host closes. MetaText_ChangedEx and GetPreviewRectangle test for
		/// null, so later notifications neither render nor composite.
		/// </summary>
		SerialWorkQueue									workQueue = new SerialWorkQueue();
		/// <summary>
		/// The editor that opened the favorites popup. Collection_Selected applies the chosen item
		/// to its attached property.
		/// </summary>
		Editor                                          currentCollectionEditor                 = null;

		/// <summary>
		/// A null or empty skin name falls back to "#titler.xml". The skin must already contain the
		/// centerpane and timelinepane nodes, because SaveSplitterOffset(true) reads them here to
		/// record the default splitter offsets.
		/// </summary>
		public TitlerEditor(StyleSheet stylesheet, string skin) : 
			base(stylesheet, (skin == null || skin == string.Empty) ? "#titler.xml" : skin) {

			MouseEnter				+= new MouseEnterHandler(TitlerEditor_MouseEnter);
			MouseLeave				+= new MouseLeaveHandler(TitlerEditor_MouseLeave);
			BeginDrag				+= new BeginDragHandler(TitlerEditor_BeginDrag);
			Drag					+= new DragHandler(TitlerEditor_Drag);
			EndDrag					+= new EndDragHandler(TitlerEditor_EndDrag);
			

			// The null argument only registers the palettes and subscribes to the collection
			// events; no palette editor exists yet.
			CreatePalettes(null);

			HostChanged += new Node.HostChangedHandler(TitlerEditor_HostChanged);
			KeyDownContained += new Widget.ContainedKeyHandler(TitlerEditor_KeyDownContained);
			
			SaveSplitterOffset(true);
		}
		
		/// <summary>
		/// Host changes can happen more than once. Removing the delegate first means at most one
		/// Closing subscription remains, since removing a delegate that was never added leaves a
		/// .NET event unchanged.
		/// </summary>
		void TitlerEditor_HostChanged() {
			if (WidgetHost != null) {
				WidgetHost.Closing -= new WidgetHost.ClosingHandler(WidgetHost_Closing);	// To avoid duplicate subscriptions...
				WidgetHost.Closing += new WidgetHost.ClosingHandler(WidgetHost_Closing);
			}
		}

		/// <summary>
		/// Compiled in only for DEBUG builds. With Ctrl+S it writes the attached titler to
		/// snapshot.xml through the serializer cache; keys already handled are ignored.
		/// </summary>
		[Conditional ("DEBUG")]
		void DebugKeyHandler(KeyEventArgs e) {
			if (e.Handled) 
				return;
			switch (e.KeyCode) {
			case Keys.S:
				Titler titler = (Titler)AttachedProperty;
				if (e.Control && titler != null) {
					SerializerCache.Serialize(titler, "snapshot.xml", true);
				}
				break;
			}
		}

		/// <summary>
		/// Refuses undo or redo while the host holds mouse capture, which is the case during a
		/// drag. Otherwise it stops timeline transport before the request proceeds; the bool tells
		/// the caller whether to continue.
		/// </summary>
		bool PrepareForUndoRedo() {
			if (WidgetHost != null && WidgetHost.HasCapture) return false;
			if (timelineEditor != null) timelineEditor.IssueTransportCommand(TimelineEditor.TransportCommand.Stop);
			return true;
		}

		/// <summary>
		/// Keys pressed inside this editor are first offered to the timeline, unless the timeline
		/// itself has focus. Anything it handles stops here, so its own shortcuts take priority
		/// over undo and redo.
		/// </summary>
		void TitlerEditor_KeyDownContained(Widget focus, KeyEventArgs e) {
			if (timelineEditor != null && focus != timelineEditor) {
				timelineEditor.ForwardKeyDownEvents(e);
				if (e.Handled)
					return;
			}

			bool zBandoverrride = false;
			// Ctrl+Alt+Z or Ctrl+Alt+A under the keyboard layout with id 0x415 sets the override
			// flag. Only the Z case reads the flag, so there Ctrl+Z does not reach undo.
			if ((e.Control && e.Alt) && ((Keys.Z == e.KeyCode) || (Keys.A == e.KeyCode))) {
				InputLanguage currentLang = InputLanguage.CurrentInputLanguage;
				System.Globalization.CultureInfo currentCulture = currentLang.Culture;
				if (0x415 == currentCulture.KeyboardLayoutId) {
					zBandoverrride = true;
				}
			}

			// Ctrl+Y calls RequestUndoRedo with true, as Ctrl+Shift+Z does. Plain Ctrl+Z passes
			// false.
			switch (e.KeyCode) {
				case Keys.Y:
					if (e.Control && PrepareForUndoRedo()) 
						base.RequestUndoRedo(this, true);
					break;
				case Keys.Z:
					if (e.Control && !zBandoverrride && PrepareForUndoRedo()) 
						base.RequestUndoRedo(this, e.Shift);
					break;
			}

		}

		/// <summary>
		/// Teardown in a fixed order. The queue is shut down and nulled first, so any change
		/// notification still arriving returns early. Then every handler wired in
		/// OnDataContextChange is detached, the preview's image layer is cleared, and the static
		/// collection singletons drop this editor's handlers, which they would otherwise keep
		/// referencing.
		/// </summary>
		void WidgetHost_Closing() {
			if (workQueue != null) {
				workQueue.ShutDown();
				workQueue = null;
			}

			if (previewEditor != null) {
				previewEditor.Changed -= new Editor.ChangeHandler(preview_Changed);
				previewEditor.TextBlockAdded -= new MetaTextDirectEditor.TextBlockChangeHandler(preview_TextBlockAdded);
				previewEditor.TextBlockDeleted -= new MetaTextDirectEditor.TextBlockChangeHandler(preview_TextBlockDeleted);
				previewEditor.SelectionChanged -= new MetaTextDirectEditor.SelectionChangeHandler(preview_SelectionChanged);
				previewEditor.TextBlockEdited -= new MetaTextNode.EditContext.EditNotifyHandler(preview_TextBlockEdited);
				previewEditor.TextBlockEditBegin -= new MetaTextDirectEditor.TextBlockEditSessionHandler(preview_TextBlockEditBegin);
				previewEditor.TextBlockEditEnd -= new MetaTextDirectEditor.TextBlockEditSessionHandler(preview_TextBlockEditEnd);
				previewEditor.DimensionChanged -= new CanvasNode.DimensionChangeHandler(preview_DimensionChanged);
				previewEditor.Draw -= new Node.DrawHandler(preview_DrawNotify);
				previewEditor.TransportCommand -= new MetaTextDirectEditor.TransportCommandHandler(preview_TransportCommand);

				previewEditor.SetImageLayer(null, false);
			}

			if (timelineEditor != null) {
				timelineEditor.Changed -= new Editor.ChangeHandler(MetaText_Changed);
				timelineEditor.RowDeleted -= new TimelineEditor.RowChangeHandler(timeline_RowDeleted);
				timelineEditor.RowMuteChanged -= new TimelineEditor.RowChangeHandler(timeline_RowMuteChanged);
				timelineEditor.MetaTextEffectDropped -= new TimelineEditor.MetaTextEffectDropHandler(timeline_MetaTextEffectDropped);
			}
			
			UnsubscribeToPersistentEvents();
		}

		public TitlerEditor() : this(null, null) {}


		public bool AsyncRendering {
			get { return asyncRendering; }
			set { asyncRendering = value; }
		}

		[DisplayAttribute("", 0, Category="_Preferences")]
		public Titler.Preferences Preferences {
			get { return preferences; }
			set {
				preferences = value;

				if (previewEditor != null)
					previewEditor.Preferences = preferences;

				CanvasNode topPane		= (CanvasNode)Skin.FindChildById("centerpane");
				CanvasNode bottomPane	= (CanvasNode)Skin.FindChildById("timelinepane");

				topPane.Box.ContentRectangle.Height.Offset		= defaultSplitterOffset0 + preferences.SplitterOffset;;
				bottomPane.Box.ContentRectangle.Height.Offset	= defaultSplitterOffset1 - preferences.SplitterOffset;
			}
		}

		[StringListAttribute(StringListAttribute.StringListCategory.PaletteList)]
		public string ActivePalette {
			get { return activePalette; }
			set { ActivatePalette(value, null); }
		}

		/// <summary>
		/// Switches the visible palette, where an empty name means none. Unknown names are ignored.
		/// The old palette is hidden, with the 0.3 value used only when closing down to no palette.
		/// The new one is created on first use, shown with an opposite slide and laid out. The
		/// completion handler is handed to the show animation; when no animation starts, including
		/// when value equals the current palette, it is called at once with null.
		/// </summary>
		void ActivatePalette(string value, Timeline.Row.RemoveNotifyHandler completionHandler) {
			bool needsAnimation = false;

			if (activePalette != value) {
				// Don't accept values of 'value' that don't exist...
				if (value != string.Empty && palettes.ContainsKey(value) == false) return;

				// ...but now assume that 'activePalette' and 'value' are different

				bool noPaletteToBegin = (activePalette == string.Empty);

				if (activePalette != string.Empty) {
					if (palettes[activePalette] != null) 
						AnimateVisibilityChange(palettes[activePalette].Editor, false, -9.999999999999998e+14, 0F, value == string.Empty ? 0.3 : 0, 0, +35.0F, 0, null);

					activePalette = string.Empty;	// Make it empty if we can't do anything below
				}

				if (value != string.Empty) {
					Editor editor = palettes[value].Editor;
					// First showing of this palette: CreatePalettes builds and stores its
					// CollectionEditor.
					if (editor == null) editor = CreatePalettes(value);
					
					if (editor != null) {
						// The 0.3 value is used only when no palette was visible before; when
						// replacing one, the new palette uses 0.
						if (noPaletteToBegin)
							AnimateVisibilityChange(editor, true, 0, 1F, 0.3, 0, -35, 0, completionHandler);
						else
							AnimateVisibilityChange(editor, true, -9.999999999999998e+14, 1F, 0, 0, -35, 0, completionHandler);
						
						editor.ApplyLayoutChange();

						needsAnimation = true;
						activePalette = value;
					}
				}
			}

			if (!needsAnimation && completionHandler != null)
				completionHandler(null);
		}

		/// <summary>
		/// Returns the first visible property editor in dictionary order, or null when none is
		/// visible. Callers in MetaText_ChangedEx and RestoreView dereference the result without a
		/// null check.
		/// </summary>
		public MetaObjectEditor ActivePropertyEditor {
			get { 
				foreach (MetaObjectEditor editor in propertyEditors.Values) {
					if (editor.Visible) return editor;
				}
				return null;
			}
		}

		public void SetRulerFormat(TimelineEditor.RulerFormat format) {
			rulerFormat = format;
			if (timelineEditor != null) 
				timelineEditor.SetRulerFormat(rulerFormat);
		}

		/// <summary>
		/// The length is always stored, but only values above 0.0000001 are pushed to the titler
		/// and the timeline editor here. OnDataContextChange later applies the stored value
		/// whenever Macro.IsNaN reports false.
		/// </summary>
		public void SetRulerLength(double length) {
			rulerLength = length;

			if (length > 0.0000001) {
				Titler titler = (Titler)AttachedProperty;
				if (titler != null)
					titler.AnimationTimeline.Range = length;

				if (timelineEditor != null)
					timelineEditor.SetRulerLength(length);
			}
		}

		public void SetDisplayAspect(int width, int height, double pixelAspect) {
			// The width is converted to double first, so the division is floating-point: 1920×1080
			// with pixel aspect 1 gives about 1.778. A height of 0 yields infinity, or NaN when
			// width is also 0.
			displayAspect = pixelAspect * ((double)width) / height;

			if (previewEditor != null)
				previewEditor.SetDisplayAspect(displayAspect);
		}

		public override bool IsSupportedType(System.Type type) {
			return (typeof(Titler).IsAssignableFrom(type));
		}

		/// <summary>
		/// Makes sure each text node has a timeline row bound at "MetaTextNodes.&lt;index&gt;".
		/// Rows that already exist are left alone, so repeated calls add only the missing ones,
		/// such as after a block is added.
		/// </summary>
		void CreateTextBlockRows(Titler titler) {
			string containerBinding = "MetaTextNodes";
			for (int i = 0; i < titler.MetaTextNodes.Count; i++) {
				string indexed = DataBinding.IndexPropertyString(typeof(MetaTextNode), i);
				string textBlockBase = containerBinding + "." + indexed;

				if (titler.AnimationTimeline.FindRow(titler, textBlockBase, true) == null)
					titler.AnimationTimeline.AddRow(titler, textBlockBase, false, true);
			}
		}

		/// <summary>
		/// On the first call with a titler, builds the timeline, palette selector and preview. It
		/// styles them, parents them into their panes, binds data and wires events, and only then
		/// stores them in fields. Later calls just rebind the two views. Both paths then apply the
		/// ruler length, refresh the property editor and request a render. That render passes a
		/// null editor and Undefined change, so it does not mark the document dirty.
		/// </summary>
		public override void OnDataContextChange(bool typechange) {
			Titler titler = (Titler)AttachedProperty;
			if (titler != null) {
				CreateTextBlockRows(titler);
				
				if (titler.AnimationTimeline != null)
					titler.AnimationTimeline.UpdateTime((timelineEditor != null) ? timelineEditor.CursorPosition : 0, true);

				if (previewEditor == null) {
					// Find containers
					CanvasNode	previewContainer			= (CanvasNode)Skin.FindChildById("previewpane");
					CanvasNode	timelineContainer			= (CanvasNode)Skin.FindChildById("timelinepane");
					CanvasNode	paletteEditorContainer		= (CanvasNode)Skin.FindChildById("paletteselectorpane");

					// Create widgets
					TimelineEditor		timelineEditorTmp		= new TimelineEditor(StyleSheet, StyleSheet.GetSkin(this, typeof(TimelineEditor), "timeline"));
					StringListEditor	paletteEditorTmp		= new StringListEditor(StyleSheet, StyleSheet.GetSkin(this, typeof(StringListEditor), "palette_selector"));
					MetaTextDirectEditor previewEditorTmp		= new MetaTextDirectEditor(StyleSheet, StyleSheet.GetSkin(this, typeof(MetaTextDirectEditor), "preview"));

					// Options
					timelineEditorTmp.Id		= "timeline";
					timelineEditorTmp.Binding	= string.Empty;
					previewEditorTmp.Id			= "preview";
					previewEditorTmp.Binding	= string.Empty;
					paletteEditorTmp.Id			= "palette_selector";
					paletteEditorTmp.Binding	= "ActivePalette";

					// Every palette name registered by the constructor becomes an entry in the
					// selector list.
					foreach (string paletteName in palettes.Keys) {
						paletteEditorTmp.AddListItem(paletteName);
					}

					// Apply styling before parenting
					ApplyContainedEditorStyles(timelineEditorTmp);
					ApplyContainedEditorStyles(previewEditorTmp);
					ApplyContainedEditorStyles(paletteEditorTmp);
					
					// Parent widgets
					timelineContainer.Add(timelineEditorTmp);
					previewContainer.Add(previewEditorTmp);
					paletteEditorContainer.Add(paletteEditorTmp);

					// Data context					
					previewEditorTmp.DataContext		= titler;
					timelineEditorTmp.DataContext		= titler.AnimationTimeline;
					paletteEditorTmp.DataContext		= this;

					// Event handling
					timelineEditorTmp.Changed					+= new Editor.ChangeHandler(MetaText_Changed);
					timelineEditorTmp.RowDeleted				+= new TimelineEditor.RowChangeHandler(timeline_RowDeleted);
					timelineEditorTmp.RowMuteChanged			+= new TimelineEditor.RowChangeHandler(timeline_RowMuteChanged);
					timelineEditorTmp.MetaTextEffectDropped		+= new TimelineEditor.MetaTextEffectDropHandler(timeline_MetaTextEffectDropped);

					previewEditorTmp.Changed					+= new Editor.ChangeHandler(preview_Changed);
					previewEditorTmp.TextBlockAdded				+= new MetaTextDirectEditor.TextBlockChangeHandler(preview_TextBlockAdded);
					previewEditorTmp.TextBlockDeleted			+= new MetaTextDirectEditor.TextBlockChangeHandler(preview_TextBlockDeleted);
					previewEditorTmp.SelectionChanged			+= new MetaTextDirectEditor.SelectionChangeHandler(preview_SelectionChanged);
					previewEditorTmp.TextBlockEdited			+= new MetaTextNode.EditContext.EditNotifyHandler(preview_TextBlockEdited);
					previewEditorTmp.TextBlockEditBegin			+= new MetaTextDirectEditor.TextBlockEditSessionHandler(preview_TextBlockEditBegin);
					previewEditorTmp.TextBlockEditEnd			+= new MetaTextDirectEditor.TextBlockEditSessionHandler(preview_TextBlockEditEnd);
					previewEditorTmp.DimensionChanged			+= new CanvasNode.DimensionChangeHandler(preview_DimensionChanged);
					previewEditorTmp.Draw						+= new Node.DrawHandler(preview_DrawNotify);
					previewEditorTmp.TransportCommand			+= new MetaTextDirectEditor.TransportCommandHandler(preview_TransportCommand);

					// The fields are assigned only after all wiring, so other handlers that test
					// previewEditor for null treat the editors as present only once they are fully
					// set up.
					previewEditor = previewEditorTmp;
					timelineEditor = timelineEditorTmp;
					paletteEditor = paletteEditorTmp;

					// Setup properties on widgets
					previewEditor.SetDisplayAspect(displayAspect);
					previewEditor.Preferences = preferences;
					
					timelineEditor.SetRulerFormat(rulerFormat);

				}
				else {
					previewEditor.DataContext		= titler;
					timelineEditor.DataContext		= titler.AnimationTimeline;
				}

				if (!Macro.IsNaN(rulerLength)) {
					titler.AnimationTimeline.Range = rulerLength;
					timelineEditor.SetRulerLength(rulerLength);
				}

				// Forced, so the current binding is reapplied to the new titler even when the
				// binding string has not changed.
				ActivatePropertyEditor(activePropertyBinding, true);

				MetaText_Changed(null, ChangeDetails.Undefined);
			}
		}

		/// <summary>
		/// Copies the view state saved in the titler back into the widgets. It restores the
		/// timeline view only when it differs beyond 0.00001, then the vertical scroll, the
		/// splitter from preferences relative to the defaults, the preview offset and zoom, and the
		/// property page. Any exception abandons the remaining steps silently.
		/// </summary>
		public override void RestoreView() {
			Titler titler = (Titler)AttachedProperty;

			if (titler != null) {
				try {
					// Time view
					if (!timelineEditor.View.Equals(titler.UserInterfaceSettings.TimelineView, 0.00001)) {
						timelineEditor.View = titler.UserInterfaceSettings.TimelineView.Clone();
					}
					if (Macro.IsOutsideEpsilon(timelineEditor.VerticalScroll, titler.UserInterfaceSettings.TimelineVerticalScroll, 0.00001)) {
						// The skin is laid out before the scroll value is assigned, and only when
						// the scroll actually differs.
						Skin.ApplyLayoutChange();
						timelineEditor.VerticalScroll = titler.UserInterfaceSettings.TimelineVerticalScroll;
					}
					
					SetSplitterOffset(preferences.SplitterOffset, true);

					// Preview
					previewEditor.RestoreView(titler.UserInterfaceSettings.ViewOffset, titler.UserInterfaceSettings.ViewZoom);

					// Caret positions
					ActivePropertyEditor.SelectPage(titler.UserInterfaceSettings.ActiveSubPane);

				} catch (Exception) {}
			}
		}

		/// <summary>
		/// Keeps timeline automation rows aligned with text while it is edited character by
		/// character. Insert ripples indices from nodeIndex by +1, then re-enables the row stored
		/// under the sub-node's EditKey. Delete disables that row first, then ripples from
		/// nodeIndex+1 by −1, mirroring insert. Move relocates the row and counts as a complex
		/// change. The per-edit counts are acted on only at EditEnd.
		/// </summary>
		void preview_TextBlockEdited(MetaTextNode node, MetaTextNode.EditContext.EditOperation editOp) {
			// At the end of an edit session the node's stats are refreshed. Simple changes only
			// invalidate the timeline, complex ones run a full change pass, and both counters
			// return to 0 for the next session.
			if (editOp.Type == MetaTextNode.EditContext.EditOperation.EditType.EditEnd) {
				node.UpdateInternalStats();
				if (simpleChanges > 0) 
					timelineEditor.Invalidate();

				if (complexChanges > 0)
					MetaText_Changed(this, ChangeDetails.Undefined);

				simpleChanges = 0;
				complexChanges = 0;
				return;
			}

			Titler titler = (Titler)AttachedProperty;
			Timeline timeline = titler.AnimationTimeline;	// Hijack :)

			int nodeIndex;
			// Binding prefix of the text block being edited. The sub-node binding also returns
			// nodeIndex, the position of the touched element inside its parent list.
			string containerBinding = "MetaTextNodes." + DataBinding.IndexPropertyString(null, titler.MetaTextNodes.IndexOf(node));
			string metaTextSubBinding = node.MetaTextSubNodeBinding(editOp.SubNode, editOp.LineIndex, editOp.WordIndex, editOp.CharacterIndex, true, out nodeIndex);
			string textBlockBase = containerBinding + "." + metaTextSubBinding;
			string editBase = textBlockBase + "." + DataBinding.IndexPropertyString(null, nodeIndex);

			switch (editOp.Type) {
					case MetaTextNode.EditContext.EditOperation.EditType.Insert:
						simpleChanges += timeline.RowContainer.RippleIndices(textBlockBase, nodeIndex, 1);
						if (editOp.SubNode.EditKey > 0)
							simpleChanges += timeline.RowContainer.EnableRow(editOp.SubNode.EditKey, editBase);
						break;
					
					case MetaTextNode.EditContext.EditOperation.EditType.Delete:
						if (editOp.SubNode.EditKey > 0)
							simpleChanges += timeline.RowContainer.DisableRow(editBase, editOp.SubNode.EditKey);
	
						simpleChanges += timeline.RowContainer.RippleIndices(textBlockBase, nodeIndex+1, -1);
						break;
					
					case MetaTextNode.EditContext.EditOperation.EditType.Move:
						int nodeIndex2;
						string metaTextSubBinding2 = node.MetaTextSubNodeBinding(editOp.SubNode, editOp.LineIndexTo, editOp.WordIndexTo, editOp.CharacterIndexTo, true, out nodeIndex2);
						string editBase2 = containerBinding + "." + metaTextSubBinding2 + "." + DataBinding.IndexPropertyString(null, nodeIndex2);
						complexChanges += timeline.RowContainer.Move(titler, editBase, editBase2);
						break;

					default:
						// Any edit type besides Insert, Delete, Move and EditEnd throws.
						throw new System.NotImplementedException("Text edit operation");
			}
		}

		/// <summary>
		/// Rows disabled by deletions during the session are purged now. If any were removed the
		/// layout changed, so a full change pass runs; otherwise only the timeline labels are
		/// refreshed to the new descriptions.
		/// </summary>
		void preview_TextBlockEditEnd() {
			Titler titler = (Titler)AttachedProperty;
			Timeline timeline = titler.AnimationTimeline;	// Hijack :)

			int purgedChildren = timeline.RowContainer.RemoveDisabledChildRows();
			timeline.RowContainer.UpdateDescriptions(true);

			if (purgedChildren > 0)
				MetaText_Changed(this, ChangeDetails.Undefined);
			else
				timelineEditor.UpdateLabelDescriptions();
		}

		/// <summary>
		/// Same purge as preview_TextBlockEditEnd, then the change is forwarded with the preview as
		/// source, which routes it to the timeline and property editor. When rows were purged this
		/// makes two change passes.
		/// </summary>
		private void preview_Changed(Editor editor, ChangeDetails change) {
			Titler titler = (Titler)AttachedProperty;
			Timeline timeline = titler.AnimationTimeline;	// Hijack :)

			int purgedChildren = timeline.RowContainer.RemoveDisabledChildRows();
			timeline.RowContainer.UpdateDescriptions(true);

			if (purgedChildren > 0)
				MetaText_Changed(this, ChangeDetails.Undefined);
			else
				timelineEditor.UpdateLabelDescriptions();

			MetaText_ChangedEx(editor, change, string.Empty);
		}

		void preview_TextBlockEditBegin() {
		}

		void preview_TransportCommand(TimelineEditor.TransportCommand cmd) {
			timelineEditor.IssueTransportCommand(cmd);
		}

		/// <summary>
		/// Runs after StyleSheet builds a property editor. args[0] is the isPeerProperty flag
		/// passed by ActivatePropertyEditor. Only editors of titler data, not of this editor's own
		/// settings, get handlers for automation checks (matching "*Check" and "automation_*"), for
		/// save and for favorites.
		/// </summary>
		void PostPropertyEditorConstruction(Widget widget, params object[] args) {
			bool isPeerEditor = (bool) args[0];

			if (isPeerEditor && widget is MetaObjectEditor) {
				MetaObjectEditor me = (MetaObjectEditor) widget;
				me.SubscribeToFilteredEvents(
					@"*Check", @"automation_*",
					true, MetaObjectEditor.MetaEventType.EditorChange, new MetaObjectEditor.MetaEventHandler(MetaText_AutomationChanged));
				me.SubscribeToFilteredEvents(
					@"*Check", @"automation_*",
					true, MetaObjectEditor.MetaEventType.QueryCheckState, new MetaObjectEditor.MetaEventHandler(MetaText_AutomationQuery));

				me.SubscribeToFilteredEvents(
					@"*", @"*",
					true, MetaObjectEditor.MetaEventType.Save, new MetaObjectEditor.MetaEventHandler(MetaText_SaveRequested));
				me.SubscribeToFilteredEvents(
					@"*", @"*",
					true, MetaObjectEditor.MetaEventType.ShowFavorites, new MetaObjectEditor.MetaEventHandler(MetaText_ShowFavorites));
			}
		}

		/// <summary>
		/// Chooses which object to edit. When the binding is empty or does not resolve on the
		/// titler, it falls back to this editor itself with an empty binding, which shows the
		/// preview properties. The first editor for a property type is built in the pane's "client"
		/// node: editing this editor reports through EditorSettings_Changed, editing the titler
		/// through MetaText_Changed. Later selections of the same type rebind that editor. Unless
		/// forced, an unchanged binding only returns the visible editor.
		/// </summary>
		MetaObjectEditor ActivatePropertyEditor(string selectionBinding, bool forceUpdate) {
			MetaObjectEditor currentPropertyEditor = null;

			if (selectionBinding != activePropertyBinding || forceUpdate) {
				object propertyCarrier = AttachedProperty;
				if (string.IsNullOrEmpty(selectionBinding) || !DataBinding.Exists(propertyCarrier, selectionBinding)) {
					propertyCarrier = this;
					selectionBinding = string.Empty;
				}

				if (propertyCarrier != null) {
					CanvasNode	propertyEditorContainer		= (CanvasNode)Skin.FindChildById("propertypane");
					object property = DataBinding.GetProperty(propertyCarrier, selectionBinding);
					System.Type propertyType	=  property.GetType();
			
					if (!propertyEditors.TryGetValue(propertyType.FullName, out currentPropertyEditor)) {
						string id = "propertyeditor_" + propertyType.FullName.Replace('.', '_');
						bool isPeerProperty = (propertyCarrier != this);

						currentPropertyEditor = (MetaObjectEditor)StyleSheet.CreateWidget(propertyEditorContainer.FindChildById("client"), -1, typeof(MetaObjectEditor),
							propertyCarrier,
							selectionBinding,
							propertyType,
							true,
							id,
							string.Empty,
							(propertyCarrier == this) ? new Editor.ChangeHandler(EditorSettings_Changed) : new Editor.ChangeHandler(MetaText_Changed),
							new StyleSheet.PostConstructionCallback(PostPropertyEditorConstruction),
							new object[] { isPeerProperty });
						
						ApplyContainedEditorStyles(currentPropertyEditor);
				
						propertyEditors.Add(propertyType.FullName, currentPropertyEditor);
					}
					else {
						currentPropertyEditor.Binding		= selectionBinding;
						currentPropertyEditor.DataContext	= propertyCarrier;
					}
					activePropertyBinding	= selectionBinding;

					// The title reflects the kind of selection: preview properties, span
					// properties, a text node's own context description, or otherwise the
					// property's ToString().
					TextNode titleField = (TextNode)propertyEditorContainer.FindChildById("propertytitle");
					if (titleField != null) {
						if (propertyCarrier == this)
							titleField.Text = ResManager.GetDisplayString(typeof(TitlerEditor), "_Preview_Properties");
						else if (property is MetaTextSpanProperties)
							titleField.Text = ResManager.GetDisplayString(typeof(TitlerEditor), "_Span_Properties");
						else if (property is IMetaTextNode) {
							IMetaTextNode node = (IMetaTextNode) property;
							titleField.Text = node.ContextDescription;
						}
						else
							titleField.Text = property.ToString();
					}
				}
			}
			else {
				foreach (MetaObjectEditor editor in propertyEditors.Values) {
					if (editor.Visible) {
						currentPropertyEditor = editor;
						break;
					}
				}
			}

			return currentPropertyEditor;
		}

		/// <summary>
		/// Only the editor for the new selection stays visible. When the data behind the selection
		/// changed, reassigning the same DataContext makes the editor re-read its values.
		/// </summary>
		void preview_SelectionChanged(string selectionBinding, bool dataModified) {
			MetaObjectEditor currentPropertyEditor = ActivatePropertyEditor(selectionBinding, false);

			if (currentPropertyEditor != null) {
				foreach (MetaObjectEditor editor in propertyEditors.Values) {
					editor.Visible = (editor == currentPropertyEditor);
				}

				if (dataModified) 
					currentPropertyEditor.DataContext = currentPropertyEditor.DataContext;
			}
		}

		/// <summary>
		/// No render is requested until the preview has drawn once; the first draw triggers it.
		/// After that, preview_DimensionChanged re-renders on each resize.
		/// </summary>
		void preview_DrawNotify(GraphicsState gs) {
			if (!previewInitialized) {
				previewInitialized = true;
				MetaText_Changed(null, ChangeDetails.Undefined);
			}
		}

		void preview_DimensionChanged(CanvasNode canvas) {
			if (previewInitialized) {
				MetaText_Changed(null, ChangeDetails.Undefined);
			}
		}

		/// <summary>
		/// Preview bounds in host coordinates: its local origin converted by previewEditor.Convert,
		/// with the size truncated to int. The result is empty before the preview exists or after
		/// the queue is shut down, and an empty rectangle makes renderComposite skip the GDI pass
		/// and AsyncBlt skip the blit.
		/// </summary>
		Rectangle GetPreviewRectangle() {
			if (previewEditor != null && workQueue != null) {
				System.Drawing.PointF viewOrigin = previewEditor.Convert(new Point(0, 0), Space.Local, null);
				return new Rectangle((int) viewOrigin.X, (int) viewOrigin.Y,
					(int) previewEditor.Dimensions.Width, (int) previewEditor.Dimensions.Height);
			}
			return Rectangle.Empty;
		}

		/// <summary>
		/// A new block needs its timeline row before the change pass. The "RowContainer" suffix is
		/// appended to the binding path reported to the other views.
		/// </summary>
		void preview_TextBlockAdded(MetaTextNode node, int index) {
			CreateTextBlockRows((Titler)AttachedProperty);
			MetaText_ChangedEx(previewEditor, ChangeDetails.Undefined, "RowContainer");
		}

		void timeline_RowMuteChanged(Timeline.Row row) {
		}

		/// <summary>
		/// Level-1 rows are bound to a whole text node. Deleting one ends any edit on it, removes
		/// the node from the titler and ripples later row indices by −1. For example, removing node
		/// 2 passes index 2 to RippleIndices. Deeper rows only refresh the property editor's
		/// automation checks. Either way a ChannelLayoutChanged pass follows.
		/// </summary>
		void timeline_RowDeleted(Timeline.Row row) {
			MetaObjectEditor propertyEditor = ActivePropertyEditor;

			if (row.Level == 1) {
				previewEditor.EndEditForNode((MetaTextNode)DataBinding.GetProperty(row.DataContext, row.Binding));
				
				Titler titler = (Titler)AttachedProperty;
				int ixNode = titler.MetaTextNodes.IndexOf((MetaTextNode)DataBinding.GetProperty(row.DataContext, row.Binding));
				titler.MetaTextNodes.RemoveAt(ixNode);
				titler.AnimationTimeline.RowContainer.RippleIndices("MetaTextNodes", ixNode, -1);

				if (propertyEditor != null)
					propertyEditor.Invalidate();
			}
			else if (propertyEditor != null) {
				propertyEditor.UpdateChecks(true);
				propertyEditor.Invalidate();
			}
			MetaText_Changed(this, new ChangeDetails(ChangeDetails.CategoryEnum.ChannelLayoutChanged));
		}

		/// <summary>
		/// Mirrors timeline_RowDeleted for a block removed in the preview: its row at the given
		/// index is removed and later indices are rippled by −1.
		/// </summary>
		void preview_TextBlockDeleted(MetaTextNode node, int index) {
			Titler titler = (Titler)AttachedProperty;
			titler.AnimationTimeline.RowContainer.RemoveRow(titler, "MetaTextNodes." + DataBinding.IndexPropertyString(null, index), true, false);
			titler.AnimationTimeline.RowContainer.RippleIndices("MetaTextNodes", index, -1);
			MetaText_ChangedEx(previewEditor, ChangeDetails.Undefined, "RowContainer");
		}

		/// <summary>
		/// Inserts a copy of a dropped effect's text node and its timeline row. A negative position
		/// appends at Count without rippling. Otherwise rows from ixPos are rippled by +1 first;
		/// dropping at 2 into five nodes moves indices 2–4 up before the node is inserted at 2. The
		/// cloned row's placeholder index −1 is then replaced by ixPos.
		/// </summary>
		void timeline_MetaTextEffectDropped(MetaTextEffect effect, int ixPos) {
			Titler titler = (Titler)AttachedProperty;
			MetaTextNode newNmt = (MetaTextNode)effect.TextNode.Clone();

			if (ixPos >= 0)
				titler.AnimationTimeline.RowContainer.RippleIndices("MetaTextNodes", ixPos, +1);		// Make room for the new tvo
			else
				ixPos = titler.MetaTextNodes.Count;

			newNmt.Selected = false;
			titler.MetaTextNodes.Insert(ixPos, newNmt);

			Timeline.Row newRow	= effect.TimelineRow.Clone();
			newRow.DataContext = titler;
			
			newRow.ReplaceIndices("MetaTextNodes", -1, ixPos);
			
			titler.AnimationTimeline.RowContainer.AddRow(titler, newRow);

			// We can't just call MetaText_Changed() like this, because some data binding must be updated
			// ...so we'll force update of data binding now
			
			double t = titler.AnimationTimeline.Time;
			// Evaluating at 0 and then at the saved time makes the timeline re-resolve bindings
			// for the new row; a single update at an unchanged time might not.
			titler.AnimationTimeline.UpdateTime(0, true);		// Force zero and back
			titler.AnimationTimeline.UpdateTime(t, true);

			MetaText_Changed(this, ChangeDetails.Undefined);
		}

		/// <summary>
		/// Every contained editor fills 100% of its pane and is made visible, including each newly
		/// created property editor, until preview_SelectionChanged hides the others.
		/// </summary>
		void ApplyContainedEditorStyles(Editor editor) {
			editor.Box.ContentRectangle	= new LayoutRectangle(LayoutRectangle.Preset.Percentage100100_RelGrowFlow);
			editor.Visible				= true;
		}

		/// <summary>
		/// DEBUG-only: adds an "Iso" field for the host's IsometricSeparation to the header and
		/// rebinds it on every host change.
		/// </summary>
		[Conditional("DEBUG")]
		void AddDebugOverlay() {
			CanvasNode header = (CanvasNode)Skin.FindChildById("header");
			if (header != null) {
				StyleSheet.CreateWidgets(null, header, -1, new StyleSheet.EditorFactory(Factory.GetEditorType), Host, typeof(double),
					"IsometricSeparation", string.Empty, "Iso",
					true, null, null);

				HostChanged += new Node.HostChangedHandler(TitlerEditor_DebugHostChanged);
			}
		}

		void TitlerEditor_DebugHostChanged() {
			Editor isoField = (Editor)Skin.FindChildById("editor_IsometricSeparation");
			isoField.DataContext = Host;
		}

		/// <summary>
		/// A check is shown as on when a timeline row exists for the editor's full binding path.
		/// Without a titler it reports false.
		/// </summary>
		bool MetaText_AutomationQuery(Editor editor, Widget sourceWidget) {
			Titler titler = (Titler)AttachedProperty;
			if (titler != null) {
				string bindingPath = GetFullBindingPath(editor);
				Timeline.Row row = titler.AnimationTimeline.FindRow(titler, bindingPath, true);

				editor.TooltipText			= Resources.Tooltips.ToggleAutomation;
				return (row != null);
			}

			return false;
		}

		/// <summary>
		/// Adds or removes the automation row for one binding path. Adding is skipped when the row
		/// exists, so null is returned both for removals and for rows already present. A new value
		/// row gets a fresh curve, and a nominal range taken from the property's NumberAttribute as
		/// start Min and length Max − Min: Min −10, Max 10 gives Range(−10, 20). A new keyframe row
		/// is just initialized.
		/// </summary>
		Timeline.Row AddRemoveRow(Titler titler, bool add, string bindingPath) {
			Timeline timeline = titler.AnimationTimeline;
			Timeline.Row newRow = null;

			if (!add) 
				timeline.RemoveRow(titler, bindingPath, true, true);
			else if (timeline.FindRow(titler, bindingPath, true) == null) {
				newRow = timeline.AddRow(titler, bindingPath, false, true);
				if (newRow.Type == Timeline.Row.RowType.Value) {
					Timeline.ValueRow valueRow = (Timeline.ValueRow) newRow;
					NumberAttribute attr = (NumberAttribute) DataBinding.GetAttribute(titler, bindingPath, typeof(NumberAttribute));
					valueRow.Initialize(null, new CompositeCurve(new ControlValue(), true), null, true, false, null);
					if (attr != null)
						valueRow.NominalRange = new Range(attr.Min, attr.Max - attr.Min);
				}
				else if (newRow.Type == Timeline.Row.RowType.Keyframe) {
					Timeline.KeyframeRow keyframeRow = (Timeline.KeyframeRow) newRow;
					keyframeRow.Initialize();
				}
			}
			return newRow;
		}

		/// <summary>
		/// The check's Enabled state is used as the desired automation state. Paths through
		/// ActiveSpanProperties cannot be automated and get their check disabled. Range-typed
		/// properties are automated as two rows, .Left and .Right. Afterwards the layout-change
		/// pass runs and the timeline scrolls to the row returned last, when there is one.
		/// </summary>
		bool MetaText_AutomationChanged(Editor editor, Widget sourceWidget) {
			Check c = (Check) editor;
			object dataContext = ActiveDataContext;
			
			if (dataContext != null) {
				Titler titler = (Titler)DataBinding.GetProperty(dataContext, Binding);
				string bindingPath = GetFullBindingPath(editor);
				if (bindingPath.Contains("ActiveSpanProperties")) {
					c.Enabled = false;
					return true;
				}
				DataBinding.PropertyChain pc = new DataBinding.PropertyChain(titler, bindingPath);
				System.Type	bindingType	= pc.LastPropertyType;
				Timeline.Row row = null;
				if (bindingType == typeof(Range)) {
					row = AddRemoveRow(titler, c.Enabled, bindingPath+".Left");
					row = AddRemoveRow(titler, c.Enabled, bindingPath+".Right");
				} else {
					row = AddRemoveRow(titler, c.Enabled, bindingPath);
				}

				MetaText_Changed(this, new ChangeDetails(ChangeDetails.CategoryEnum.ChannelLayoutChanged));
				if (row != null)
					timelineEditor.ScrollToShow(row);
			}

			return true;
		}

		/// <summary>
		/// Changes to this editor's own settings, such as preview preferences, are pushed to the
		/// preview and re-rendered. The null source keeps them out of undo.
		/// </summary>
		void EditorSettings_Changed(Editor editor, ChangeDetails change) {
			if (previewEditor != null) {
				previewEditor.Preferences = preferences;
				MetaText_Changed(null, ChangeDetails.Undefined);
			}
		}

		void MetaText_Changed(Editor editor, ChangeDetails change) {
			MetaText_ChangedEx(editor, change, string.Empty);
		}

		/// <summary>
		/// Central change handler. A change marks the document dirty when it has a source editor or
		/// an undo hint. The source decides which views refresh. A change from the preview is not
		/// echoed back to it. A timeline change without an undo hint is not dirty, and one that
		/// changes no value stops before rendering. Otherwise UI state is saved into the titler,
		/// which is serialized and rendered, and an undo snapshot is raised when dirty.
		/// </summary>
		void MetaText_ChangedEx(Editor editor, ChangeDetails change, string bindingSuffix) {
			if (workQueue == null) return;

			// Renderer
			Titler titler = (Titler)AttachedProperty;

			// Forward notification
			bool	shouldSignalPeer = true;
			// With a null editor and an Undefined change this is false, which is how initial,
			// resize and settings renders stay out of the undo history.
			bool	shouldMarkDirty = (editor != null) || (change != ChangeDetails.Undefined && change.UndoHint == true);

			Stream undoStream = null;

			// Forward notification
			if (editor != null) {
				MetaObjectEditor	propertyEditor		= ActivePropertyEditor;
				TimelineEditor		timelineEditor		= this.timelineEditor;
				MetaTextDirectEditor previewControl		= this.previewEditor;
				
				bool skipPreviewInvalidation = false;

				// The source is this editor: both views re-read the whole text node list.
				if (editor == this) {
					// We got a change notification from an ancestor of this object (Hack!)
					previewControl.ExternalUpdateWithoutInvalidations("MetaTextNodes");

					timelineEditor.ExternalUpdate(string.Empty);
				}
				else if (editor == previewControl || editor.IsDescendantOf(previewControl)) {
					// We got a change notificaction that something has modified the meta text object in the titler
					string bindingPath = GetFullBindingPath(editor, bindingSuffix);
					// An empty path means the preview reported nothing specific, so the other
					// views are not refreshed.
					if (!string.IsNullOrEmpty(bindingPath)) {
						timelineEditor.ExternalUpdate(bindingPath);
						propertyEditor.ExternalUpdate(bindingPath);
					}

					skipPreviewInvalidation = true;
				}
				else if (editor == propertyEditor || editor.IsDescendantOf(propertyEditor)) {
					// We got a change notification that something has been modified in the property editor
					string bindingPath = GetFullBindingPath(editor, bindingSuffix);
					timelineEditor.ExternalUpdate(bindingPath);
					previewControl.ExternalUpdateWithoutInvalidations(bindingPath);
				}
				else {
					// Change notification originated at the timeline editor (or at least below it).
					if (editor == timelineEditor) 
						if (change == ChangeDetails.Undefined || change.UndoHint == false)
							shouldMarkDirty = false;

					// Re-evaluates the timeline at its current tick. When animated values change,
					// the preview and property editor are refreshed for the binding of the row
					// editor that raised the change, or for an empty binding if none is found.
					bool valueChanged = titler.AnimationTimeline.UpdateTick(titler.AnimationTimeline.Tick, true);
					if(valueChanged)
					{
						TimelineEditor.RowEditor myRowEditor = (TimelineEditor.RowEditor )editor.GetContainerOfType( typeof(TimelineEditor.RowEditor));

						Timeline.Row row = (myRowEditor != null)? (Timeline.Row)myRowEditor.AttachedProperty : null;
						string bindingPath = (row != null)? row.Binding : string.Empty;
						previewControl.ExternalUpdateWithoutInvalidations(bindingPath);
						propertyEditor.ExternalUpdate(bindingPath);
					}
					else
					{
						if (change == ChangeDetails.Undefined || change.UndoHint == false)
						{
							// Nothing visible changed, so there is no render; the change is still
							// reported when dirty, but the peer is not signalled.
							if (shouldMarkDirty)
								NotifyChange(change);
							shouldSignalPeer = false;
						}
					}
				} 

				// A change flagged MoreExpected defers the preview repaint until the last one in
				// the series.
				if (!skipPreviewInvalidation)
					if (change == ChangeDetails.Undefined || change.MoreExpected == false)
						this.previewEditor.ExternalChange();
			}

			// Pass changes to client...
			if (WidgetHost == null || WidgetHost.Control == null || !shouldSignalPeer) 
				return;

			undoStream	= null;

			try {
				if (change != null) {
					// The view state is stored into the titler before serialization, so it travels
					// with the snapshot and can be reapplied later by RestoreView.
					titler.UserInterfaceSettings.ActiveSubPane		= ActivePropertyEditor.ActivePropertyPage;

					titler.UserInterfaceSettings.TimelineView		= timelineEditor.View.Clone();
					titler.UserInterfaceSettings.TimelineVerticalScroll	= timelineEditor.VerticalScroll;

					titler.UserInterfaceSettings.ViewOffset			= previewEditor.ViewSettings.Offset;
					titler.UserInterfaceSettings.ViewZoom			= previewEditor.ViewSettings.Zoom;
				}

				Stream imageStream	= new MemoryStream();
				// Check if it is strictly necessary to create a pristine duplicate...
				bool needsDuplicate	= shouldMarkDirty || titler.AnimationTimeline.RowContainer.HasCascadingRows();

				if (needsDuplicate) {
					SerializerCache.Serialize(titler, imageStream);
				}
				else {
					Timeline timeline	= titler.AnimationTimeline;
					titler.AnimationTimeline	= null;		// Kludge :)
					SerializerCache.Serialize(titler, imageStream);
					titler.AnimationTimeline	= timeline;	// Restore
				}

				MetaTextDirectEditor previewControl = this.previewEditor;
				RenderSettings previewRenderSettings = previewControl.ViewSettings.Clone();
				double previewTime = titler.AnimationTimeline.Time;
				imageStream.Seek(0, SeekOrigin.Begin);			// We're about to do a sequence of reads/writes...

				// The serialized bytes are copied into a separate undo stream. Both streams are
				// then rewound to 0, because render reads imageStream from the start and
				// NotifyChangeEx receives undoStream.
				if (shouldMarkDirty) {
					// A second memory stream for undo purposes
					undoStream	= new MemoryStream((int)imageStream.Length);

					// Read back from data stream above
					SerializerCache.CopyStream(undoStream, imageStream);

					// Rewind data stream above
					imageStream.Seek(0, SeekOrigin.Begin);

					// Use new stream for data serialization for undo purposes
					undoStream.Seek(0, SeekOrigin.Begin);
				}

				// Queued under the name "render", with renderCancel disposing the stream if the
				// item is cancelled. Synchronous mode passes the same arguments straight to
				// render.
				if (asyncRendering)
					workQueue.QueueWorkItem("render", true, new _render(render), new _render(renderCancel), imageStream, previewRenderSettings, previewTime, WidgetHost.Control);
				else
					render(imageStream, previewRenderSettings, previewTime, WidgetHost.Control);
				
				// Did any global state change?
				if (change != ChangeDetails.Undefined && change.PeerModifier) {
					// The titler image may have changed:
					
					//   1) Refresh the timeline rows
					OnDataContextChange(true);						// Check for new rows, update align
		
					//   2) Update the property editor? Shouldn't have to, since that's supposed not to change

					//   3) Relayout the skin
					Skin.ApplyLayoutChange();

					//   4) Reset the focus, since and editor may have bailed max capacity checks
					WidgetHost.RestoreFocus();
				}
			} catch (Exception) {
			}

			// Undo stuff
			if (shouldMarkDirty) {
				if (undoStream != null)
					NotifyChangeEx(this, undoStream, change);
				else
					NotifyChange(change);
			}
		}

		/// <summary>
		/// Runs on the work queue thread when rendering is async. The buffer size rounds up, so a
		/// width of 640.2 gives 641, and it is pre-filled with the background. The titler copy
		/// deserialized from the stream is set to the requested time and rendered there, so the
		/// live object is never touched off the UI thread. Any failure fills the buffer with a
		/// translucent color instead of throwing.
		/// </summary>
		void render(Stream stream, RenderSettings settings, double time, Control asyncCallbackControl) {
			int width	= (int) Math.Ceiling(settings.Width);
			int height	= (int) Math.Ceiling(settings.Height);

			// Create a destination buffer
			ImageLock imageLock = ImageManager.Instance.GetFilledImageLock(width, height, PixelFormat.ARGB32_NonPremultiplied, settings.Background);

			try {
				// Set up the pretender
				Titler pretender = (Titler)SerializerCache.Deserialize(stream, true, typeof(Titler));
				if (pretender.AnimationTimeline != null)
					pretender.AnimationTimeline.UpdateTime(time, false);
	
				// Do the deed...
				pretender.RenderTo(imageLock, settings);
			} catch (Exception) {
				Composite.Fill(imageLock, Color.FromArgb(64, 128, 0, 0));
			}

			AsyncBlt(imageLock, asyncCallbackControl);
		}

		/// <summary>
		/// This function can be called from a worker queue thread... (CLR v2.0 GDI thread safety issues.)
		/// It will then perform an async callback on the main thread back to renderComposite()...
		/// </summary>
		void AsyncBlt(ImageLock imageLock, Control asyncCallbackControl) {
			try {
				// The rendered image is copied into a second buffer. The UI-thread callback draws
				// the host's widgets over this copy and installs the rendered image as the
				// preview's layer. Back on this thread the mixed buffer is blitted to the control
				// at the rectangle the callback reported; an empty rectangle skips the blit.
				using (ImageLock excessAlphaBuffer = ImageManager.Instance.GetImageLock(imageLock.Width, imageLock.Height, PixelFormat.ARGB32_NonPremultiplied)) {
						
					// Copy the 'background'...
					Composite.Copy(excessAlphaBuffer, imageLock);

					CompositeResult result = new CompositeResult();
					AsyncCall.AutoInvoke(asyncCallbackControl, false, new _renderComposite(renderComposite), excessAlphaBuffer, imageLock, result);
									
					// The image 'excess' buffer contains background color with prior excess alpha channel copied.
					// We compose the GDI layer 
					if (!result.Rectangle.IsEmpty) {
						using (Graphics g = asyncCallbackControl.CreateGraphics()) {
							Composite.Blt(g, excessAlphaBuffer, result.Rectangle.Left, result.Rectangle.Top);
						}
					}
				}
			
			} catch (Exception) {
			}
		}

		/// <summary>
		/// Runs on the UI thread. The host is drawn into mixBuffer translated so the preview's
		/// top-left lands at pixel 0,0, with a preview at 200,50 drawn at offset −200,−50, and
		/// clipped to the preview rectangle. Image layers are off during this draw, so it does not
		/// include the preview's current image layer. The new image then becomes the layer and the
		/// rectangle is reported back to AsyncBlt.
		/// </summary>
		void renderComposite(ImageLock mixBuffer, ImageLock renderedImage, CompositeResult result) {
			Rectangle previewRect = GetPreviewRectangle();
			
			if (!previewRect.IsEmpty) {
				using (Bitmap gdiImage = ImageManager.Instance.BitmapFromImageLock(mixBuffer)) {	// Handle to reference result so that we can paint in it
					using (Graphics g = Graphics.FromImage(gdiImage)) {
		
						previewEditor.ImageLayersDisabled = true;
		
						Matrix previewTrans = new Matrix();
						previewTrans.Translate(- previewRect.Left, -previewRect.Top);
					
						g.Transform	= previewTrans;
		
						g.Clip		= new Region(previewRect);
						WidgetHost.Draw(g);
						
						previewEditor.ImageLayersDisabled = false;
					}
				}
			}
			
			previewEditor.SetImageLayer(renderedImage, false);
			result.Rectangle = previewRect;
		}
	
		/// <summary>
		/// Cancellation hook for a queued render: only the serialized stream is released.
		/// </summary>
		void renderCancel(Stream stream, RenderSettings settings, double time, Control asyncCallbackControl) {
			if (stream != null) stream.Dispose();
		}

		void renderCompleted(ImageLock imageLock) {
			previewEditor.SetImageLayer(imageLock, true);
		}

		/// <summary>
		/// A cancelled drag restores the state captured at BeginDrag. The timeline splitter goes
		/// back with a zero offset from its anchors, and the vertical splitter's pane gets its
		/// saved width offset back.
		/// </summary>
		void TitlerEditor_EndDrag(bool cancel) {
			if (cancel && dragItem != null) {
				if (dragItem.Id == "timelinesplitter")
					SetSplitterOffset(0, false);
				else if (dragItem.Id == "vsplitter") {
					CanvasNode rightPane	= (CanvasNode)Skin.FindChildById("propertypane");
					rightPane.Box.ContentRectangle.Width.Offset = dragAnchor0;
					rightPane.ApplyLayoutChange();
				}
			}
			dragItem = null;
		}

		/// <summary>
		/// Clamps a desired offset so the pane's pixel size stays strictly inside its layout min
		/// and max, with 1px of margin. The size is computed from the rectangle's value and unit
		/// without its current offset. Example: a 100px pane with a min of 80px and a desired
		/// offset of −30 gives a total of 70, which is below 81, so the result is 81 − 100 = −19; a
		/// max of 300 caps the total at 299.
		/// </summary>
		double GetAllowedOffset(LayoutBox box, double containerSize, double desiredOffset, bool width) {
			double allowedOffset = desiredOffset;

			if (width == true) {
				LayoutValue valueObject = new LayoutValue(box.ContentRectangle.Width.Value, box.ContentRectangle.Width.Type);
				double currentSplit = valueObject.GetValue(LayoutValue.UnitType.Pixels, EmSize, containerSize);
				if (box.Min != null && box.Min.Width != null) {
					double totalSplit = currentSplit + allowedOffset;
					double minimum	= box.Min.Width.GetValue(LayoutValue.UnitType.Pixels, EmSize, containerSize) + 1;
					if (totalSplit < minimum) allowedOffset = minimum - currentSplit;
				}
				if (box.Max != null && box.Max.Width != null) {
					double totalSplit = currentSplit + allowedOffset;
					double maximum	= box.Max.Width.GetValue(LayoutValue.UnitType.Pixels, EmSize, containerSize) - 1;
					if (totalSplit > maximum) allowedOffset = maximum - currentSplit;
				}
			}
			else {
				LayoutValue valueObject = new LayoutValue(box.ContentRectangle.Height.Value, box.ContentRectangle.Height.Type);
				double currentSplit = valueObject.GetValue(LayoutValue.UnitType.Pixels, EmSize, containerSize);
				if (box.Min != null && box.Min.Height != null) {
					double totalSplit = currentSplit + allowedOffset;
					double minimum	= box.Min.Height.GetValue(LayoutValue.UnitType.Pixels, EmSize, containerSize) + 1;
					if (totalSplit < minimum) allowedOffset = minimum - currentSplit;
				}
				if (box.Max != null && box.Max.Height != null) {
					double totalSplit = currentSplit + allowedOffset;
					double maximum	= box.Max.Height.GetValue(LayoutValue.UnitType.Pixels, EmSize, containerSize) - 1;
					if (totalSplit > maximum) allowedOffset = maximum - currentSplit;
				}
			}

			return allowedOffset;
		}

		/// <summary>
		/// ptDelta is added to anchors captured at BeginDrag, so it is the total movement since the
		/// drag began, not the step since the last event. The vertical splitter's width offset is
		/// clamped against the client's width.
		/// </summary>
		void TitlerEditor_Drag(Point ptDelta, MouseState ms) {
			if (dragItem != null) {
				if (dragItem.Id == "timelinesplitter")
					SetSplitterOffset(ptDelta.Y, false);
				else if (dragItem.Id == "vsplitter") {
					CanvasNode client		= (CanvasNode)Skin.FindChildById("client");
					CanvasNode rightPane	= (CanvasNode)Skin.FindChildById("propertypane");

					double allowedOffset = GetAllowedOffset(rightPane.Box, client.Dimensions.Width, dragAnchor0 + ptDelta.X, true);

					rightPane.Box.ContentRectangle.Width.Offset = allowedOffset;
					rightPane.ApplyLayoutChange();
					rightPane.Update(false);
				}
			}
		}

		/// <summary>
		/// Records the two pane height offsets as drag anchors. With saveDefaults it also records
		/// them as the defaults that preferences are measured from, which only the constructor
		/// does.
		/// </summary>
		void SaveSplitterOffset(bool saveDefaults) {
			CanvasNode topPane		= (CanvasNode)Skin.FindChildById("centerpane");
			CanvasNode bottomPane	= (CanvasNode)Skin.FindChildById("timelinepane");

			dragAnchor0			= topPane.Box.ContentRectangle.Height.Offset;
			dragAnchor1			= bottomPane.Box.ContentRectangle.Height.Offset;
			
			if (saveDefaults) {
				defaultSplitterOffset0	= dragAnchor0;
				defaultSplitterOffset1	= dragAnchor1;
			}
		}

		/// <summary>
		/// Moves both panes by the same amount in opposite directions, limited by whichever pane
		/// reaches its limit first. Example: anchors 0 and 0 with an offset of 50; the top pane
		/// allows +50 but the bottom allows only −30, so both move by 30, giving 30 and −30. If
		/// either pane allows no movement, neither moves. Absolute mode measures from the defaults
		/// rather than the drag anchors.
		/// </summary>
		void SetSplitterOffset(double offset, bool absolute) {
			double anchor0 = dragAnchor0;
			double anchor1 = dragAnchor1;

			if (absolute) {
				anchor0 = defaultSplitterOffset0;
				anchor1 = defaultSplitterOffset1;
			}

			CanvasNode client		= (CanvasNode)Skin.FindChildById("client");
			CanvasNode topPane		= (CanvasNode)Skin.FindChildById("centerpane");
			CanvasNode bottomPane	= (CanvasNode)Skin.FindChildById("timelinepane");

			double allowedOffset0 = GetAllowedOffset(topPane.Box, client.Dimensions.Height, anchor0 + offset, false);
			double allowedOffset1 = GetAllowedOffset(bottomPane.Box, client.Dimensions.Height, anchor1 - offset, false);
			
			// As the user continues dragging we'll move until the first thing that IS limited breaks (if both breaks the one closest has priority). 
			// The move happens by manipulating the other OTHER gripper without constraints, so if both breaks the splitter movement will not stop 

			double adjust0 = allowedOffset0 - anchor0;
			double adjust1 = allowedOffset1 - anchor1;
			double unit = Math.Min(Math.Abs(adjust0), Math.Abs(adjust1));
			adjust0 = (adjust0 < 0) ? -unit : unit;
			adjust1 = (adjust1 < 0) ? -unit : unit;

			topPane.Box.ContentRectangle.Height.Offset		= anchor0+adjust0;
			bottomPane.Box.ContentRectangle.Height.Offset	= anchor1+adjust1;

			// Saved relative to the default, so the Preferences setter and RestoreView can reapply
			// it against the defaults.
			preferences.SplitterOffset						= anchor0+adjust0 - defaultSplitterOffset0;

			Skin.ApplyLayoutChange();
			Skin.Update(false);
		}

		/// <summary>
		/// Only the two splitter nodes start a drag; other hits leave dragItem null. The vertical
		/// splitter reuses dragAnchor0 for its width, and the next timeline-splitter drag re-saves
		/// it.
		/// </summary>
		void TitlerEditor_BeginDrag(Node hit) {
			if (hit.Id == "timelinesplitter") {
				dragItem = hit;

				SaveSplitterOffset(false);
			}
			else if (hit.Id == "vsplitter") {
				dragItem = hit;

				CanvasNode rightPane		= (CanvasNode)Skin.FindChildById("propertypane");
				dragAnchor0					= rightPane.Box.ContentRectangle.Width.Offset;
			}
		}

		/// <summary>
		/// Leaving the editor clears the hover tag string that names both splitters; entering sets
		/// only the tag of the splitter under the pointer.
		/// </summary>
		void TitlerEditor_MouseLeave() {
			ToggleActivationTags("timelinesplitterhover.hover.vsplitterhover", false);
		}

		void TitlerEditor_MouseEnter(Node hit) {
			if (hit.Id == "timelinesplitter") {
				ToggleActivationTags("timelinesplitterhover", true); 
			}
			else if (hit.Id == "vsplitter") {
				ToggleActivationTags("vsplitterhover", true);
			}
		}

		/// <summary>
		/// Removes exactly the delegates CreatePalettes(null) added to the four collection
		/// singletons. The palettes.Count test ties this to that registration having happened.
		/// </summary>
		void UnsubscribeToPersistentEvents() {
			if (palettes.Count > 0) {
				// Collectioneditors subsribes to this... as any other object may use this such collection
				BlockCollection.Instance.Changed -= new Collection<BlockCollectionItem>.ChangeHandler(Collection_Changed);
				BlockCollection.Instance.RenameRequested -= new Collection<BlockCollectionItem>.RenameHandler(Collection_Rename);

				MetaTextCollection.Instance.Changed -= new Collection<MetaTextCollectionItem>.ChangeHandler(Collection_Changed);
				MetaTextCollection.Instance.RenameRequested -= new Collection<MetaTextCollectionItem>.RenameHandler(Collection_Rename);

				EffectsCollection.Instance.Changed -= new Collection<EffectsCollectionItem>.ChangeHandler(Collection_Changed);
				EffectsCollection.Instance.RenameRequested -= new Collection<EffectsCollectionItem>.RenameHandler(Collection_Rename);

				GradientCollection.Instance.Changed -= new Collection<GradientCollectionItem>.ChangeHandler(Collection_Changed);
				GradientCollection.Instance.RenameRequested -= new Collection<GradientCollectionItem>.RenameHandler(Collection_Rename);
			}
		}

		// Create a palette entry for each collection (and more...)
		/// <param name="palette">The name of the desired palette (useful only if palettes.Count > 0)</param>
		/// <returns>
		/// - If UI init is still incomplete, null is returned (This condition is signalled by palettes.Count == 0)
		/// - If UI init has completed, the selected Editor is returned
		/// </returns>
		Editor CreatePalettes(string palette) {
			if (palette == null) {
				palettes.Add(BlockCollection.Instance.Description, new CollectionPalette(BlockCollection.Instance));
				palettes.Add(MetaTextCollection.Instance.Description, new CollectionPalette(MetaTextCollection.Instance));
				palettes.Add(EffectsCollection.Instance.Description, new CollectionPalette(EffectsCollection.Instance));
				palettes.Add(GradientCollection.Instance.Description, new CollectionPalette(GradientCollection.Instance));

				// Hack: Subscribing here, since 'palettes' is the only universene artifact available...
				BlockCollection.Instance.Changed			+= new Collection<BlockCollectionItem>.ChangeHandler(Collection_Changed);
				BlockCollection.Instance.RenameRequested	+= new Collection<BlockCollectionItem>.RenameHandler(Collection_Rename);

				MetaTextCollection.Instance.Changed			+= new Collection<MetaTextCollectionItem>.ChangeHandler(Collection_Changed);
				MetaTextCollection.Instance.RenameRequested	+= new Collection<MetaTextCollectionItem>.RenameHandler(Collection_Rename);

				EffectsCollection.Instance.Changed			+= new Collection<EffectsCollectionItem>.ChangeHandler(Collection_Changed);
				EffectsCollection.Instance.RenameRequested	+= new Collection<EffectsCollectionItem>.RenameHandler(Collection_Rename);

				GradientCollection.Instance.Changed			+= new Collection<GradientCollectionItem>.ChangeHandler(Collection_Changed);
				GradientCollection.Instance.RenameRequested	+= new Collection<GradientCollectionItem>.RenameHandler(Collection_Rename);

				return null;
			}

			// GUI already inited...
			object collection = palettes[palette].Collection;
			CanvasNode paletteEditorContainer = (CanvasNode)Skin.FindChildById("palettedialogpane");

			string id = "palette_" + palette.Replace(" ", "_");

			CollectionEditor editor = (CollectionEditor)StyleSheet.CreateWidget(paletteEditorContainer, -1, typeof(CollectionEditor), 
				collection, string.Empty,
				collection.GetType(), true,
				id, null);
			
			ListEditor listEditor = editor.CustomListEditor;
			if (listEditor != null) {
				listEditor.DeleteItems	+= new ListEditor.DeleteHandler(CollectionEditor_DeleteItems);
				listEditor.RenameItem	+= new ListEditor.RenameHandler(CollectionEditor_RenameItem);
			}

			palettes[palette].Editor = editor;
			return editor;
		}

		/// <summary>
		/// Maps an item to the Description key its palette was registered under. Item types outside
		/// the four collections give an empty string.
		/// </summary>
		string GetAssociatedPalette(ICollectionItem item) {
			if (item is MetaTextCollectionItem)
				return MetaTextCollection.Instance.Description;
			if (item is BlockCollectionItem)
				return BlockCollection.Instance.Description;
			if (item is EffectsCollectionItem)
				return EffectsCollection.Instance.Description;
			if (item is GradientCollectionItem)
				return GradientCollection.Instance.Description;

			return string.Empty;
		}
		/// <summary>
		/// A palette whose editor has not been built yet has nothing to refresh.
		/// </summary>
		void Collection_Changed(ICollectionItem item) {
			CollectionEditor editor = palettes[GetAssociatedPalette(item)].Editor;
			if (editor != null) {
				editor.ExternalUpdate(string.Empty);
				editor.ApplyLayoutChange();
			}
		}

		/// <summary>
		/// Opens the favorites popup for the item's collection and starts a rename in it. The popup
		/// is anchored inside the source widget's bounds; with Left 10, Top 20, Width 100, Height
		/// 30, gradients and effects anchor at (85, 35) near the right edge and text collections at
		/// (60, 35) in the center. Block items use Point.Empty. The palette selector is resynced
		/// afterwards in every case.
		/// </summary>
		void Collection_Rename(ICollectionItem item, object sourceObject) {
			itemToRename = item;

			CollectionEditor paletteEditor = null;
			if (sourceObject is Widget) {
				// Find anchor position
				Widget sourceWidget = sourceObject as Widget;

				RectangleF bounds = sourceWidget.RectangleF;

				if (item is GradientCollectionItem) {

					Point popupOffset	= new Point((int)(bounds.Width - bounds.Height/2), (int)(bounds.Top + bounds.Bottom)/2);
					paletteEditor		= PaletteManager.ShowPalettePopup(this, Resources.DisplayStrings._Gradients, GradientCollection.Instance, sourceWidget, popupOffset, new PaletteManager.CollectionItemSelectedHandler(Collection_Selected));
				}
				else if (item is EffectsCollectionItem) {
					Point popupOffset	= new Point((int)(bounds.Width - bounds.Height/2), (int)(bounds.Top + bounds.Bottom)/2);
					paletteEditor		= PaletteManager.ShowPalettePopup(this, Resources.DisplayStrings._Effects, EffectsCollection.Instance, sourceWidget, popupOffset, new PaletteManager.CollectionItemSelectedHandler(Collection_Selected));
				}
				else if (item is MetaTextCollectionItem) {
					Point popupOffset	= new Point((int)(bounds.Left + bounds.Right)/2, (int)(bounds.Top + bounds.Bottom)/2);
					paletteEditor		= PaletteManager.ShowPalettePopup(this, Resources.DisplayStrings._Collections, MetaTextCollection.Instance, sourceWidget, popupOffset, new PaletteManager.CollectionItemSelectedHandler(Collection_Selected));
				}
				else if (item is BlockCollectionItem)
					paletteEditor	= PaletteManager.ShowPalettePopup(this, Resources.DisplayStrings._Curves, BlockCollection.Instance, sourceWidget, Point.Empty, new PaletteManager.CollectionItemSelectedHandler(Collection_Selected));
			}

			if (paletteEditor != null)
				PaletteManager.BeginRename(paletteEditor, item);

			// Force sync of collection object
			this.paletteEditor.ExternalUpdate(string.Empty);
		}

		void Collection_RenameItem(Timeline.Row dummy) {
			if (itemToRename != null) {
				ListEditor listEditor = palettes[activePalette].Editor.CustomListEditor;
				listEditor.BeginRename(itemToRename);
				itemToRename = null;
			}
		}

		/// <summary>
		/// The list raises renames without knowing its collection, so it is found through the
		/// parent CollectionEditor's attached property.
		/// </summary>
		void CollectionEditor_RenameItem(ListEditor editor, object item, string newName) {
			CollectionEditor collectionEditor	= (CollectionEditor)editor.GetParentOfType(typeof(CollectionEditor));
			ICollection collection				= (ICollection)collectionEditor.AttachedProperty;

			collection.Rename((ICollectionItem)item, newName);
		}

		/// <summary>
		/// Items are deleted one at a time, in the order the list supplied them.
		/// </summary>
		void CollectionEditor_DeleteItems(ListEditor editor, List<object> itemsToDelete) {
			CollectionEditor collectionEditor	= (CollectionEditor)editor.GetParentOfType(typeof(CollectionEditor));
			ICollection collection				= (ICollection)collectionEditor.AttachedProperty;

			foreach (ICollectionItem item in itemsToDelete) {
				collection.Delete(item);
			}
		}

		/// <summary>
		/// Gradients and standard filters are saved to their collection as new items with an empty
		/// name; the true return marks the event handled. Other property types return false.
		/// </summary>
		bool MetaText_SaveRequested(Editor editor, Widget sourceWidget) {
			object peer		= editor.AttachedProperty;
			if (peer is GradientProperty) {
				GradientCollection.Instance.Save(new GradientCollectionItem((GradientProperty)peer, string.Empty), string.Empty, true, sourceWidget);
				return true;
			}
			if (peer is StandardFilter) {
				EffectsCollection.Instance.Save(new EffectsCollectionItem((StandardFilter)peer, string.Empty), string.Empty, true, sourceWidget);
				return true;
			}

			return false;
		}

		/// <summary>
		/// Remembers the requesting editor, which Collection_Selected needs once the popup reports
		/// a choice. Gradients and filter lists open their favorites popup; other types return
		/// false.
		/// </summary>
		bool MetaText_ShowFavorites(Editor editor, Widget sourceWidget) {
			currentCollectionEditor			= editor;
			object peer			= editor.AttachedProperty;
			if (peer is GradientProperty) {
				PaletteManager.ShowPalettePopup(editor, Resources.DisplayStrings._Gradients, GradientCollection.Instance, sourceWidget, Point.Empty, new PaletteManager.CollectionItemSelectedHandler(Collection_Selected));
				return true;
			}
			if (peer is List<StandardFilter>) {
				PaletteManager.ShowPalettePopup(editor, Resources.DisplayStrings._Effects, EffectsCollection.Instance, sourceWidget, Point.Empty, new PaletteManager.CollectionItemSelectedHandler(Collection_Selected));
				return true;
			}
			return false;
		}

		/// <summary>
		/// A chosen gradient is applied to the remembered gradient property. A chosen effect
		/// appends a copy of its filter to the end of the remembered list, so the collection's own
		/// filter is never shared. Either way the editor refreshes and a ChannelLayoutChanged pass
		/// runs with that editor as source, so it is marked for undo. The popup is closed by
		/// clearing ModalWidget whatever the item type.
		/// </summary>
		void Collection_Selected(ICollectionItem item) {
			if (item is GradientCollectionItem) {

				object propertyHolder			= currentCollectionEditor.AttachedProperty;
				GradientCollectionItem gradItem = (GradientCollectionItem) item;
				if (propertyHolder is GradientProperty) {
					PaletteManager.ApplyGradient((GradientProperty)propertyHolder, gradItem.Gradient);
				}

				currentCollectionEditor.OnDataContextChange(false);
				currentCollectionEditor.Invalidate();
				MetaText_Changed(this.currentCollectionEditor, new ChangeDetails(ChangeDetails.CategoryEnum.ChannelLayoutChanged));
			}
			else if (item is EffectsCollectionItem) {
				object propertyHolder = currentCollectionEditor.AttachedProperty;
				if (propertyHolder != null) {
					DataBinding.GenericList list = new DataBinding.GenericList(propertyHolder);
					EffectsCollectionItem effectsCollectionItem = (EffectsCollectionItem) item;
					list.Insert(list.Count, effectsCollectionItem.Filter.Clone());

					currentCollectionEditor.OnDataContextChange(false);
					currentCollectionEditor.Invalidate();
					MetaText_Changed(this.currentCollectionEditor, new ChangeDetails(ChangeDetails.CategoryEnum.ChannelLayoutChanged));
				}
			}
			WidgetHost.ModalWidget	= null;
		}
	}
}
