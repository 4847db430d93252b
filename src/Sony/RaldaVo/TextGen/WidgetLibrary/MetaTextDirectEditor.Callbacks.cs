using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Forms;

using Sony.RaldaVo.TextGen.CorePrimitives;
using Sony.RaldaVo.TextGen.CoreUI;
using Sony.RaldaVo.TextGen.CoreGraphics;
using Sony.RaldaVo.TextGen.CoreGraphics.ParamLibrary;
using Sony.RaldaVo.TextGen.CoreGraphics.Timeline;
using Sony.RaldaVo.TextGen.CoreGraphics.FilterLibrary;
using Sony.RaldaVo.TextGen.CoreGraphics.FilterLibrary.Titler;
using Sony.RaldaVo.TextGen.CoreGraphics.NodeLibrary;
using Sony.RaldaVo.TextGen.CoreGraphics.NodeLibrary.MetaText;

namespace Sony.RaldaVo.TextGen.WidgetLibrary
{
    /// <summary>
    /// This editor manages creating, editing, positioning, zooming and panning blocks of text.
    /// </summary>
    public partial class MetaTextDirectEditor : Editor
    {
        /// <summary>
        /// Gets the current font, size, color, etc that is active for the edited text.
        /// </summary>
        public MetaTextSpanProperties SpanProperties
        {
            get
            {
                return spanProperties;
            }
        }

        /// <summary>
        /// Gets the render settings (zoom, offset, background) of the viewport.
        /// </summary>
        public RenderSettings ViewSettings
        {
            get
            {
                return settings;
            }
        }

        #region " Mouse Event Handlers "
        #region " Zoom Handler - OnMouseWheel "
        //------------------------------------------------------------------------
        /// <summary>
        /// Handler to handle Mouse wheel event to zoom in the viewport.
        /// If zoom is changed, then animates the zoom indicator.
        /// </summary>
        /// <param name="ptf">posision where mouse is at</param>
        /// <param name="delta">value to show magnitude of zoom</param>
        /// <returns>Always TRUE</returns>
        //------------------------------------------------------------------------
        public override bool OnMouseWheel(CanvasNode hit, int delta, PointF ptf)
        {
            // Zoom grows by 0.03% per wheel unit, so a typical wheel notch of 120 gives 1.036
            // times the current zoom, and a negative delta zooms out. When ZoomAbout reports no
            // change, the indicator animation and the change notifications are skipped.
            if(!settings.ZoomAbout(ptf.X, ptf.Y, settings.Zoom + settings.Zoom * 0.0003 * delta))
                return true;

            if(this.AnimationDisabled)
            {
                return true;
            }

            //--- Find the Node
            CanvasNode zoomNode = (CanvasNode)Skin.FindChildById("zoom");

            //--- Find the client area
            CanvasNode viewBoxNode = (CanvasNode)Skin.FindChildById("viewport");

            // find the mouse position in the space of the client area
            PointF cursor = viewBoxNode.Convert(ptf, 27, this);

            SizeF viewPortDimension = viewBoxNode.Dimensions;
            double longestViewLength = Math.Max(viewPortDimension.Width, viewBoxNode.Dimensions.Height);

            double scale = 0.175;             //--- default scale to render after animation
            double maxLength = 80;            //--- allowable size of rectangle
            // Keeps the indicator rectangle within 80 units on the viewport's longer side. For
            // example, with a longest side of 800, 0.175 * 800 = 140, so scale becomes 0.175 * 80
            // / 140 = 0.1.
            if(scale * longestViewLength > maxLength)
            {
                scale *= maxLength / (scale * longestViewLength);
            }

            //--- "Normalize" cursor position in viewPort
            cursor.X = cursor.X / viewBoxNode.Dimensions.Width;
            cursor.Y = cursor.Y / viewBoxNode.Dimensions.Height;

            //--- "Center" cursor position for zoomed rectangle
            cursor.X -= (float)(cursor.X * scale);
            // Shifts the rectangle so the cursor keeps the same relative spot inside it. For
            // example, a cursor at 0.5 with a scale of 0.1 gives a rectangle from 0.45 to 0.55.
            cursor.Y -= (float)(cursor.Y * scale);

            WidgetHost widgetHost = WidgetHost;

            //--- Actual RectangleF in which we may or may not zoom
            RectangleF actual = new RectangleF(cursor.X, cursor.Y, (float)scale, (float)scale);

            //--- Normalize rectangle
            RectangleF nRect = Macro.Lerp(actual, new RectangleF(0, 0, 1, 1), 0.2);

            //--- Animation time 
            double start = widgetHost.AnimationTime;
            double duration = 0.3;                //--- Default duration of animation

            //--- Handle the "ZoomIn/ZoomOut" opacity based on zoomIn/Out
            if(delta < 0)
            {
                // For zoom-out the start and end rectangles are swapped, so the indicator shrinks
                // instead of growing.
                RectangleF rect = nRect;
                nRect = actual;
                actual = rect;
            }

            //--- Add and enable "Opacity" effect
            zoomNode.AddEffect("Opacity", null);
            zoomNode.Visible = true;

            ValueRow opacityZoomRow = (ValueRow)widgetHost.AnimationTimeline.AddRow(
                zoomNode, "Effects.[\"Opacity\"].Value", true, false);

            //--- Add Animation to row (for opacity)
            Spline evaluator = new Spline(Spline.SplineType.Linear);
            // Opacity rises to 0.7 at 40% of the animation and falls back to 0, so the indicator
            // fades out without further work.
            evaluator.AddValue(0, 0);
            evaluator.AddValue(0.4, 0.7);
            evaluator.AddValue(1, 0);

            opacityZoomRow.Initialize(
                "opacity_zoom", null, (new Block(start, duration, 1, evaluator)), true, true);

            ValueRow topRow = (ValueRow)widgetHost.AnimationTimeline.AddRow(
                zoomNode, "Box.ContentRectangle.Top.Value", true, false);
            ValueRow rightRow = (ValueRow)widgetHost.AnimationTimeline.AddRow(
                zoomNode, "Box.ContentRectangle.Right.Value", true, false);
            ValueRow bottomRow = (ValueRow)widgetHost.AnimationTimeline.AddRow(
                zoomNode, "Box.ContentRectangle.Bottom.Value", true, false);
            ValueRow leftRow = (ValueRow)widgetHost.AnimationTimeline.AddRow(
                zoomNode, "Box.ContentRectangle.Left.Value", true, false);

            topRow.Initialize(
                "zoom", null, (new Block(start, duration, 1,
                new SegmentEvaluator(actual.Top, nRect.Top))), true, true);
            rightRow.Initialize(
                "zoom", null, (new Block(start, duration, 1,
                new SegmentEvaluator(actual.Right, nRect.Right))), true, true);
            bottomRow.Initialize(
                "zoom", null, (new Block(start, duration, 1,
                new SegmentEvaluator(actual.Bottom, nRect.Bottom))), true, true);
            // Only the last edge row passes the viewport's layout delegate, so layout is applied
            // after all four edges are set.
            leftRow.Initialize(
                "zoom", null, (new Block(start, duration, 1,
                new SegmentEvaluator(actual.Left, nRect.Left))), true, true,
                viewBoxNode.ApplyLayoutChangeDelegate);

            ViewSettingsChanged(this);

            NotifyChange(null, Editor.ChangeDetails.Undefined);

            return true;
        }
        #endregion
        #endregion

        #region " Preferences and General Properties "
        //------------------------------------------------------------------------
        /// <summary>
        /// Getter/Setter method for preferences
        /// </summary>
        /// <value>Gets/Sets the preferences property</value>
        //------------------------------------------------------------------------
        public CoreGraphics.FilterLibrary.Titler.Preferences Preferences
        {
            set
            {
                preferences = value;

                // Settings is null before the data context is set up; the preference is stored and
                // its effects are applied later.
                if(settings != null)
                {
                    settings.Background = preferences.BackgroundColor;
                    UpdateTitleSafeArea(true);
                    UpdateToolbar();
                }
            }
            get
            {
                return preferences;
            }
        }
        #endregion

        #region " Image Layer Operations "
        //------------------------------------------------------------------------
        /// <summary>
        /// Add the video layer data to the Editor.
        /// Your code should be done being manipulated with it before calling 
        /// this method (and before calling Dispose on it, as well).
        /// </summary>
        /// <param name="image">ImageLock instance, wrapping the video layer</param>
        /// <param name="invalidate">
        /// Whether or not to update/invalidate the editor
        /// </param>
        //------------------------------------------------------------------------
        public void SetImageLayer(ImageLock image, bool invalidate)
        {
            // The previous image is disposed here, so the editor owns the image it is given until
            // it is replaced.
            if(imageLayer != null)
            {
                imageLayer.Dispose();
            }

            imageLayer = image;

            if(invalidate)
            {
                Invalidate();
            }
        }

        //------------------------------------------------------------------------
        /// <summary>
        /// Gets/Sets whether the video layers are disabled in the viewport.
        /// </summary>
        //------------------------------------------------------------------------
        public bool ImageLayersDisabled
        {
            get
            {
                return imageLayersDisabled;
            }
            set
            {
                imageLayersDisabled = value;
            }
        }
        #endregion

        #region " Context Menus "
        //------------------------------------------------------------------------
        /// <summary>
        /// Provide context menu items when based on a relevant context (which is given
        /// to the object when the matching StageControl calls 
        /// StageControl.HandleContextMenu). Will only be called if a ContextMenu does
        /// not already exist (i.e. ContextMenu == null).
        /// </summary>
        /// <param name="context">Determines which context menu will be returned.</param>
        /// <returns>A ContextMenu for the given context, or null if no context menu will be displayed</returns>
        //------------------------------------------------------------------------
        public override ContextMenu CreateContextMenu(object context)
        {
            //--- the right-click context menu for the viewport
            if(context is TransformEditor)
            {
                if(hit != null)
                {
                    if(hit.Level != Hit.HitLevel.Info)
					{
                        ContextMenu ctxMenu = new ContextMenu();
                        ctxMenu.MenuItems.Add(Resources.Menus.ResetTransform);

                        if(hit.Level == Hit.HitLevel.Node)
                        {
                            ctxMenu.MenuItems.Add( "-" );
                            ctxMenu.MenuItems.Add( Resources.Menus.Delete );
                        }
                        return ctxMenu;
                    }
                    else
                    {
                        return null;
                    }
                }
                else
                {
                    return null;
                }
            }

            //--- the right-click context menu for the text entry row
            else if(edit != null)
            {
                ContextMenu ctxMenu = new ContextMenu();

                MenuItem cut = ctxMenu.MenuItems.Add(Resources.Menus.Cut);
                MenuItem copy = ctxMenu.MenuItems.Add(Resources.Menus.Copy);
                MenuItem paste = ctxMenu.MenuItems.Add(Resources.Menus.Paste);

                // Cut and Copy are disabled when the selection has zero length.
                if(edit.Selection == 0)
                {
                    cut.Enabled = false;
                    copy.Enabled = false;
                }

                paste.Enabled = CanPaste();

                ctxMenu.MenuItems.Add("-");

                MenuItem vertical = ctxMenu.MenuItems.Add(Resources.Menus.Vertical);
                vertical.Checked = edit.Node.VerticalOrientation;

                ctxMenu.MenuItems.Add("-");

                ctxMenu.MenuItems.Add(Resources.Menus.Symbols);

                return ctxMenu;
            }

            return null;
        }

        //------------------------------------------------------------------------
        /// <summary>
        /// Handles the click event for context menu items that were created when
        /// the CreateContextMenu callback was invoked.
        /// </summary>
        /// <param name="item">
        /// The MenuItem that has been clicked by the user.
        /// </param>
        /// <param name="context">
        /// The object that was passed into the original CreateContextMenu callback.
        /// </param>
        //------------------------------------------------------------------------
        public override void OnContextMenuSelect(MenuItem item, object context)
        {
            //--- handle the edit field context menu with minimal impact
            if(context is TransformEditor)
            {
                if(item.Text == Resources.Menus.Delete)
                {
                    DeleteSelection();
                }
                else if(item.Text == Resources.Menus.ResetTransform)
                {
                    TransformEditor transformEditor = (TransformEditor)context;

                    // A node-level hit resets around the node's own centre setting; any other
                    // level resets around the origin.
                    if(hit.Level == Hit.HitLevel.Node)
                    {
                        transformEditor.ResetTransform(hit.Node.EdTransform.Center);
                    }
                    else
                    {
                        transformEditor.ResetTransform(EditableMatrix.CenterPosition.Origin);
                    }
                }

                return;
            }

            //--- handle edit field context menu, need to call
            //    update routines & artifacts
            if(edit != null)
            {
                //--- handle cut
                if(item.Text == Resources.Menus.Cut)
                {
                    // Cut deletes the text only when the copy succeeded, so a failed clipboard
                    // write keeps the text.
                    if(Copy())
                    {
                        edit.Delete(true);
                    }
                }

                //--- handle copy
                else if(item.Text == Resources.Menus.Copy)
                {
                    Copy();
                }

                //--- handle paste
                else if(item.Text == Resources.Menus.Paste)
                {
                    Paste();
                }

                //--- handle symbol chooser
                else if(item.Text == Resources.Menus.Symbols)
                {
                    MetaObjectEditor symbolEditor = Factory.PopupModalEditor(ResManager.GetDisplayString(typeof(MetaTextDirectEditor),
						"_Punctuations_and_Symbols"), this, string.Empty, this, this, new PointF(), false, ExternalInput, ExternalInputClosed);

                    //--- locate any editors that have character palettes on them
                    symbolEditor.Traverse(FindCharacterPalette, false, false);

                    UpdateExternalEditorPosition();
                    UpdateSpanProperties();
                }

                //--- This is the context menu option to make the selected text block/text object
                //    vertical... it's a user-specified setting.
                else if(item.Text == Resources.Menus.Vertical)
                {
                    // item.Checked reflects the state when the menu was built, so negating it
                    // toggles the orientation.
                    edit.Node.VerticalOrientation = !item.Checked;
                    // Vertical text is shown as a quarter turn; switching back resets the rotation
                    // to 0 and discards any other rotation.
                    edit.Node.EdTransform.Rotation = (edit.Node.VerticalOrientation ? Math.PI / 2.0 : 0);
                    NotifyChange(new Editor.ChangeDetails(
                        Editor.ChangeDetails.CategoryEnum.Defined));
                    
                    UpdateSubNodeMatrices();
                    Invalidate();
                }
            }
        }
        #endregion

        #region " ExternetInput Callbacks "
        public override void OnDataContextChange(bool typechange)
		{
			//--- typechange is not currently used, meaning that objects using this code must
			//    either be regenerated every time they are needed in a new context, or
			//    their underlying data must always be commensurate with their implementations.

			Factory.DismissPopupEditor(this);   //--- make certain any external editor has been clobbered

			if(edit != null)
			{
				// Any text entry in progress is ended before the context changes, so it does not
				// act on the previous data.
				EndInput();
			}
			
			UpdateSubNodeMatrices();
			ViewSettingsChanged(this);          //--- default values must be set when data context changes
			RestoreSelection();

			//--- find the toolbar widgets, and create them
			if(toolbarButtons == null)
			{
				toolbarButtons = new Dictionary<string, Check>();

				CanvasNode tools = (CanvasNode)Skin.FindChildById("transformtoolbar");
				CanvasNode toolsClient = (CanvasNode)tools.FindChildById("client");

				//--- toolbar buttons
				ButtonProperties[] toolProperties = new ButtonProperties[]{
                    new ButtonProperties("addtext", Resources.Tooltips.AddText),   
                    new ButtonProperties("edit", Resources.Tooltips.EditText),
					new ButtonProperties("up", Resources.Tooltips.NavUp),
					new ButtonProperties("down", Resources.Tooltips.NavDown),
					new ButtonProperties("left", Resources.Tooltips.NavLeft),
					new ButtonProperties("right", Resources.Tooltips.NavRight),
					new ButtonProperties("lockaspect", Resources.Tooltips.LockAspect)};

				foreach(ButtonProperties button in toolProperties)
				{
					Check virtualCheck = (Check)StyleSheet.CreateWidget(toolsClient, -1, typeof(Check),
                        null, string.Empty, null, true, button.Id, Toolbar_Changed);
					virtualCheck.TooltipText = button.Tooltip;
					toolbarButtons.Add(button.Id, virtualCheck);
				}
			}

			//--- find the transport widgets, and create them
			if(transportButtons == null)
			{
				transportButtons = new Dictionary<string, Check>();

				CanvasNode transport = (CanvasNode)Skin.FindChildById("transportcontainer");
				CanvasNode transportClient = (CanvasNode)transport.FindChildById("client");

				//--- toolbar buttons
				ButtonProperties[] transportProperties = new ButtonProperties[]{
                    new ButtonProperties("playstart", Resources.Tooltips.PlayStart),
                    new ButtonProperties("play", Resources.Tooltips.Play),
					new ButtonProperties("pause", Resources.Tooltips.Pause),
					new ButtonProperties("stop", Resources.Tooltips.Stop)};

				foreach( ButtonProperties button in transportProperties )
				{
					Check virtualCheck = (Check)StyleSheet.CreateWidget(transportClient, -1, typeof(Check),
                        null, string.Empty, null, true, button.Id, Transport_Changed);
					virtualCheck.TooltipText = button.Tooltip;
					transportButtons.Add(button.Id, virtualCheck);
				}
			}

			UpdateToolbar();

			if(zoomer == null)
			{
				CanvasNode zoomContainer = (CanvasNode)Skin.FindChildById("zoomercontainer");
                zoomer = (Zoomer)StyleSheet.CreateWidget(zoomContainer, -1, typeof(Zoomer), null,
                    string.Empty, typeof(double), true, "zoomer", Zoomer_Changed);
			}

			if(panner == null)
			{
				CanvasNode pannerContainer = (CanvasNode)Skin.FindChildById("pannercontainer");
                panner = (ViewPanner)StyleSheet.CreateWidget(pannerContainer, -1, typeof(ViewPanner),
                    null, string.Empty, typeof(PointD), true, "panner", null);
				panner.PanEvents += new ViewPanner.PanHandler(panner_PanEvents);
			}

			ToggleActivationTags("transform", true);
		}
		#endregion

		#region " Panning Callbacks "
		private void panner_PanEvents(ViewPanner.PanEvent eventType, PointD delta)
		{
			bool invalidate = false;
			// The widget's delta is divided by UnitScaler to convert it into the units of the view
			// offset.
			delta /= settings.UnitScaler;

			switch(eventType)
			{
				case ViewPanner.PanEvent.Begin:
					// The offset at drag start is stored. Pan deltas are measured from this anchor
					// rather than accumulated, and EndCancel restores it.
					dragAnchor = settings.Offset;
					break;
				case ViewPanner.PanEvent.Pan:
					settings.Offset = dragAnchor + delta;
					invalidate = true;
					break;
				case ViewPanner.PanEvent.EndCancel:
					settings.Offset = dragAnchor;
					invalidate = true;
					break;
				case ViewPanner.PanEvent.Reset:
					settings.Offset = new PointD(0, 0);
					invalidate = true;
					break;
			}

			if(invalidate)
			{
				ViewSettingsChanged(panner);
				Update(false);
				NotifyChange(null, Editor.ChangeDetails.Undefined);
			}
		}
		#endregion

		#region " Zooming Callbacks "
		//------------------------------------------------------------------------
		/// <summary>
		/// Converts between the normalized zoom of the zoomer widget and the zoom
		/// of the render settings.
		/// </summary>
		/// <param name="value">The value to convert.</param>
		/// <param name="inverse">True to convert a zoom into a normalized zoom.</param>
		//------------------------------------------------------------------------
		private double ZoomConvert(double value, bool inverse)
		{
			double min = settings.ZoomMin;
			double range = (settings.ZoomMax - min);

			if(inverse)
			{
				// The zoomer works on a quartic curve, which gives finer control near the minimum
				// zoom. The inverse is the fourth root of the position normalised to 0..1. For
				// example, with min 1 and max 10, a zoom of 1.5625 maps to 0.5.
				return Math.Pow((value - min) / range, 1 / 4.0);
			}

			// This is the forward map, min + value^4 * range. For example, 0.5 with min 1 and
			// range 9 gives 1 + 0.0625 * 9 = 1.5625.
			return min + Math.Pow(value, 4) * range;
		}

        //------------------------------------------------------------------------
        /// <summary>
        /// Handler to perform action when zoomer widget is changed.
        /// Zoom's the viwer based on the normalized zoom of Zoomer.
        /// </summary>
        /// <param name="edior">The editor for widget</param>
        /// <param name="change">change happend to widget</param>
        //------------------------------------------------------------------------
        private void Zoomer_Changed(Editor edior, Editor.ChangeDetails change)
        {
            // Zooming from the widget is centred on the editor rather than on a cursor position.
            settings.ZoomAbout(Dimensions.Width / 2.0f, Dimensions.Height / 2.0f,
                ZoomConvert(zoomer.NormalizedZoom, false));
            ViewSettingsChanged(zoomer);
            NotifyChange(null, Editor.ChangeDetails.Undefined);
        }
		#endregion

		#region " Transport Callbacks "
        //------------------------------------------------------------------------
        /// <summary>
        /// Handler to perform action when transport button is clicked.
        /// bases on the id of the ediotr performs POST-STARt/PLAY/PAUSE/STOP  actions
        /// </summary>
        /// <param name="edior">the editor for which the button is responcible for</param>
        /// <param name="change">Event happend to the widget</param>
        //------------------------------------------------------------------------
        private void Transport_Changed(Editor editor, Editor.ChangeDetails change)
		{
            if(au != null)
            {
                // An unknown button id falls back to Stop.
                TimelineEditor.TransportCommand command = TimelineEditor.TransportCommand.Stop;

				switch(editor.Id)
				{
					case "playstart":
						command = TimelineEditor.TransportCommand.PlayFromStart;
						break;
					case "play":
						command = TimelineEditor.TransportCommand.Play;
						break;
					case "pause":
						command = TimelineEditor.TransportCommand.Pause;
						break;
					case "stop":
						command = TimelineEditor.TransportCommand.Stop;
						break;
				}

                au(command);
            }
		}
		#endregion

		#region " Toolbar Callbacks "
		private void Toolbar_Changed(Editor editor, Editor.ChangeDetails change)
		{
			bool needsUpdate = false;

			switch(editor.Id)
			{
				case "addtext":
					AddNewTextBlock(new PointF(0, 0));
					break;
				case "edit":
					if(hit.Level != Hit.HitLevel.Info)
					{
						BeginInput(hit.Node, hit.TextPositionFromSelectedItem(false), 0);
					}
					break;
				case "up":
					hit.Navigate(Hit.NavigationDirection.Up);
					needsUpdate = true;
					break;
				case "down":
					hit.Navigate(Hit.NavigationDirection.Down);
					needsUpdate = true;
					break;
				case "left":
					hit.Navigate(Hit.NavigationDirection.Left);
					needsUpdate = true;
					break;
				case "right":
					hit.Navigate(Hit.NavigationDirection.Right);
					needsUpdate = true;
					break;
				case "lockaspect":
					preferences.LockAspect = ((Check)editor).Enabled;

					foreach(Editor visibleEditor in onScreenEditors)
					{
						if(visibleEditor is TransformEditor)
						{
							((TransformEditor)visibleEditor).LockAspectByDefault = preferences.LockAspect;
						}
					}
					break;
			}

			if(needsUpdate)
			{
				UpdateOnScreenEditors(true);
				Invalidate();
			}
		}
		#endregion

		#region " Abstracted Edit Operations "
        //------------------------------------------------------------------------
        /// <summary>
        /// Adds a new <see cref="MetaTextNode"/> to this instance and notify the
        /// data context.
        /// </summary>
        /// <param name="ptf">new node offset</param>
        //------------------------------------------------------------------------
        private void AddNewTextBlock(PointF ptf)
		{
			List<MetaTextNode> attached = AttachedNodes;

			if(attached != null)
			{
				//--- create a new block with an initial sample text, 
                //    with defaults from the user preferences object
				string unspecifiedTextBlockString = ResManager.GetDisplayString(typeof(MetaTextDirectEditor),
                    "_Sample_Text");

				MetaTextSpan initialSpan = new MetaTextSpan(unspecifiedTextBlockString, preferences.FontFamily,
					MetaTextSpanProperties.FontStyleEnum.Normal, MetaTextSpanProperties.FontWeightEnum.Medium, preferences.EmSize);

				MetaTextNode newNode = new MetaTextNode(new MetaTextSource(initialSpan));
				newNode.EdTransform.Offset.X = ptf.X;
				newNode.EdTransform.Offset.Y = ptf.Y;
				newNode.EdTransform.Center = EditableMatrix.CenterPosition.Center;	//--- by default, come in on the center
				newNode.Visible = true;

				//--- add to the node (to make sure the right things are referenced), 
                //    then notify datacontext
				attached.Add(newNode);

				if(ao != null)
				{
					// The new node's index is always the last index in the list, because it was
					// just appended.
					ao(newNode, attached.Count - 1);
				}

                if(an != null)
				{
					an("MetaTextNodes." + DataBinding.IndexPropertyString((newNode).GetType(), attached.Count - 1), false);
				}

				if(hit != null)
				{
					hit.DeselectAll();
				}

				//--- select the newly created node for editing
				newNode.Selected = true;
				// The hit is rebuilt around the new node only, so later toolbar and menu actions
				// apply to it.
				hit = new Hit(AttachedNodes, newNode, null, Hit.HitLevel.Node);

				newTextEntry = true;
				// Starts input with the caret after the sample text and a negative selection
				// length covering all of it, so the first typed characters replace the sample.
				BeginInput(newNode, unspecifiedTextBlockString.Length, -unspecifiedTextBlockString.Length);
			}
		}

		public void SetDisplayAspect(double aspect)
		{
			// Changes smaller than 1e-7 are ignored to avoid repeated view refreshes.
			if(Macro.IsOutsideEpsilon(this.aspect, aspect, 1e-07))
			{
				this.aspect = aspect;
				ViewSettingsChanged(this);
			}
		}

		private void HandleSpanPropertyChange(string binding)
		{
		 	if(edit != null)
		 	{
				string replaceStr = "ActiveSpanProperties.";

				int index;
				// Passes only the part after the prefix. For example,
				// "X.ActiveSpanProperties.Font" becomes "Font".
				if((index = binding.IndexOf(replaceStr)) >= 0)
				{
					edit.SpanPropertyChanged(binding.Substring(index + replaceStr.Length));
				}
			}
		}
		#endregion

		#region " IMetaTextEditLink Implementation and Support "
        //------------------------------------------------------------------------
        /// <summary>
        /// Implementations of IMetaTextEditLink notify edit window when external
        /// change in handlers linked to other objects using the same data context 
        /// (i.e. CoreGraphics.MetaTextSource).
        /// </summary>
        /// <param name="binding">propery name directly changed</param>
        /// <returns>true for which ever properties edit window interested in</returns>
        //------------------------------------------------------------------------
        public override bool ExternalUpdate(string binding)
		{
			foreach(ChangeTrigger trigger in ChangeTriggers)
			{
				if(trigger.IsMatch(binding))
				{
					// This is recorded before the editors are removed; afterwards the count would
					// always be zero.
					bool reopenShowingEditors = (onScreenEditors.Count > 0);

					if(trigger.Editors)
					{
						RemoveOnScreenEditors();
					}

					if(trigger.Spans)
					{
						HandleSpanPropertyChange(binding);
					}

					if(trigger.Matrices)
					{
						UpdateSubNodeMatrices();
						ViewSettingsChanged(null);
					}

					if(trigger.Editors)
					{
						if(reopenShowingEditors)
						{
							// On-screen editors are reopened only if some were showing before the
							// update.
							UpdateOnScreenEditors(false);
						}
					}

					// Only the first matching trigger is acted on.
					return true;
				}
			}

			return false;
		}

		public bool ExternalUpdateWithoutInvalidations(string binding)
		{
			WidgetHost.DisableInvalidations(true);
			bool ret = ExternalUpdate(binding);
			WidgetHost.DisableInvalidations(false);
			
			return ret;
		}

		public void ExternalChange()
		{
			if((edit != null) && (WidgetHost != null))
			{
				if(WidgetHost.ModalWidget != null)
				{
					// While a modal widget is open, focus is deferred until it closes.
					WidgetHost.ModalWidget.LeaveModal += new Widget.LeaveModalHandler(ModalWidget_LeaveModal);
				}
				else
				{
					WidgetHost.Focus = this;
				}
			}
		}

		private void ModalWidget_LeaveModal(Widget widget)
		{
			// Edit may have ended while the modal widget was open, so this is checked again.
			if((edit != null) && (WidgetHost != null))
			{
				WidgetHost.Focus = this;
			}
		}
		#endregion
	}
}
