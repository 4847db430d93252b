/*
 * Edits a collection object and previews, as a short animation, whichever item is selected in
 * either of its two list editors. The list editors are looked up in the skin after each data
 * context change, and their selection events start or stop a shared play state. That play state is
 * created once a widget host is attached, from a timer the host manages, and is shut down when the
 * host closes. Each timer update invalidates the preview node, whose post-draw handler asks the
 * attached collection to draw the selected item at the fraction of the play length reached.
 * Selection handling uses the play state, so the host must be attached before a selection changes.
 */
using System;
using System.Collections.Generic;
using CalsaVel.RaldaVo.TextGen.CoreUI;
using CalsaVel.RaldaVo.TextGen.CoreGraphics;
using System.Media;
using CalsaVel.RaldaVo.TextGen.CoreGraphics.NodeLibrary;

namespace CalsaVel.RaldaVo.TextGen.WidgetLibrary
{
    #region CollectionEditor

    /// <summary>
    /// Editor class for items within collection
    /// </summary>
    public class CollectionEditor : MetaObjectEditor
    {
        private const string defaultEditorUri = "#collection.xml";

        private ListEditor listEditor;
        private ListEditor customListEditor;

        private PlayState playState;
        private ICollectionItem previewObject;
        private CanvasNode preview;

        /// <summary>
        /// Create instance of CollectionEditor
        /// </summary>
        /// <param name="stylesheet">Stylesheet instance</param>
        /// <param name="skin">Uri of skin to use</param>
        public CollectionEditor(StyleSheet stylesheet, string skin)
            : base(stylesheet, (skin == null || skin == string.Empty) ? CollectionEditor.defaultEditorUri : skin, null)
        {
            // Extract the preview node and monitor changes.
            preview = (CanvasNode)Skin.FindChildById("preview");
            // The skin may have no "preview" node; then nothing is drawn, and timer updates have
            // nothing to invalidate.
            if (preview != null)
            {
                preview.PostDraw += new Node.DrawHandler(preview_PostDraw);
            }

            // Manage preview running.
            HostChanged += new Node.HostChangedHandler(CollectionEditor_HostChanged);
            Click += new Widget.ClickHandler(MetaObjectEditor_Click);
        }

        private void CollectionEditor_HostChanged()
        {
            // The null check means the play state is built only for the first host that appears;
            // later host changes keep the same play state and timer.
            if (playState == null && WidgetHost != null)
            {
                playState = new PlayState(WidgetHost.GetManagedTimer(1.0, false, false, null));
                playState.synchObject = WidgetHost.Control;
                playState.Updated += new PlayState.UpdateHandler(playState_Updated);
                // Removing the handler before adding it keeps it from being registered twice on
                // the same host.
                WidgetHost.Closing -= new WidgetHost.ClosingHandler(CollectionEditor_WidgetHostClosing);
                WidgetHost.Closing += new WidgetHost.ClosingHandler(CollectionEditor_WidgetHostClosing);
            }
        }

        private void CollectionEditor_WidgetHostClosing()
        {
            if (playState != null)
            {
                // The play state is shut down but stays non-null, so a later host change will not
                // create a new one.
                playState.Shutdown();
            }
        }

        /// <summary>
        /// Gets the list editor for predefined collection items
        /// </summary>
        public ListEditor ListEditor
        {
            get
            {
                return listEditor;
            }
        }

        /// <summary>
        /// Gets the list editor for custom collection items
        /// </summary>
        public ListEditor CustomListEditor
        {
            get
            {
                return customListEditor;
            }
        }

        /// <summary>
        /// Respond to data context change after node update
        /// </summary>
        /// <param name="typechange">Type changed?</param>
        public override void OnDataContextChange(bool typechange)
        {
            base.OnDataContextChange(typechange);

            ListEditor l1 = (ListEditor)Skin.FindChildById("editor_Items");
            ListEditor l2 = (ListEditor)Skin.FindChildById("editor_CustomItems");

            // The handler is attached only when the skin returns a different editor than the one
            // held, so repeated context changes do not add duplicate subscriptions.
            if (listEditor != l1)
            {
                listEditor = l1;
                if (l1 != null)
                {
                    l1.SelectionChanged += new ListEditor.SelectionChangeHandler(ListEditor_SelectionChanged);
                }
            }

            // The custom list shares the same handler, so a selection in either list replaces the
            // current preview.
            if (customListEditor != l2)
            {
                customListEditor = l2;
                if (l2 != null)
                {
                    l2.SelectionChanged += new ListEditor.SelectionChangeHandler(ListEditor_SelectionChanged);
                }
            }
        }

        private void ListEditor_SelectionChanged(ListEditor editor, object item, bool selectionGained)
        {
            if (selectionGained && item != null)
            {
                // Any running preview is stopped first, so the new item always starts playing from
                // position 0.
                playState.Stop(true);

                // This is a hard cast, so the attached property must implement ICollection or an
                // InvalidCastException is thrown.
                ICollection m = (ICollection)AttachedProperty;
                previewObject = (ICollectionItem)item;

                // Play it
                playState.Play(0, m.GetSuggestedPreviewDuration(previewObject), true);
            }
            else
            {
                // Losing the selection, or gaining it with a null item, clears the preview object,
                // so the post-draw handler draws nothing.
                playState.Stop(true);
                previewObject = null;
            }
        }

        private void playState_Updated(double position)
        {
            if (preview != null)
            {
                preview.Invalidate();
            }
        }

        private void preview_PostDraw(GraphicsState gs)
        {
            if (previewObject != null)
            {
                ICollection m = (ICollection)AttachedProperty;
                // t is the fraction of playback reached; for example, a position of 0.5 in a
                // length of 2.0 gives 0.25.
                double t = playState.PlayPosition / playState.PlayLength;

                m.DrawItem(gs, preview, previewObject, t);

                // Playback is halted while the host is performing a drag and drop, but the item at
                // its current position is still drawn.
                if (WidgetHost.PerformingDragDrop && playState.Playing)
                {
                    playState.Stop(false);
                }
            }
        }
     }

    #endregion
}
