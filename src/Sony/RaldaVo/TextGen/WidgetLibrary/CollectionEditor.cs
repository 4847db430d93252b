/*
 * Shows an animated preview of the item selected in either of two list editors found in the skin.
 * Once a host is set, a PlayState driven by a host timer is created. A selection in either list
 * restarts playback over the duration the collection suggests for that item. Each playback update
 * invalidates the preview canvas, and its post-draw handler asks the collection to draw the item
 * at the current fraction of play time.
 */
using System.Collections.Generic;
using Sony.RaldaVo.TextGen.CorePrimitives;
using Sony.RaldaVo.TextGen.CoreUI;
using Sony.RaldaVo.TextGen.CoreGraphics;
using Sony.RaldaVo.TextGen.CoreGraphics.NodeLibrary;

namespace Sony.RaldaVo.TextGen.WidgetLibrary
{
    public class CollectionEditor : MetaObjectEditor
    {
        ListEditor listEditor;
        ListEditor customListEditor;
        PlayState playState;
        ICollectionItem previewObject;
        CanvasNode preview;

        /// <summary>
        /// A null or empty skin falls back to the built-in "#collection.xml" skin.
        /// </summary>
        public CollectionEditor( StyleSheet stylesheet, string skin )
            : base(stylesheet, ((skin == null) || (skin == string.Empty)) ? "#collection.xml" : skin, null)
        {
            // The preview node is optional; without it nothing is invalidated or drawn, though
            // selection still drives playback.
            preview = (CanvasNode)Skin.FindChildById( "preview" );
            if (preview != null)
            {
                preview.PostDraw += new Node.DrawHandler( preview_PostDraw );
            }

            // The playback timer comes from the widget host, so it can only be created once a host
            // is attached.
            HostChanged += new HostChangedHandler( CollectionEditor_HostChanged );
            Click += new ClickHandler( MetaObjectEditor_Click );
        }

        void CollectionEditor_HostChanged()
        {
            // Only the first host that arrives creates a PlayState; later host changes keep the
            // existing one, so the Updated handler is subscribed once.
            if ((playState == null) && (WidgetHost != null))
            {
                playState = new PlayState( WidgetHost.GetManagedTimer(1.0, false, false, null) );
                playState.Updated += new PlayState.UpdateHandler( playState_Updated );
            }
        }

        public ListEditor ListEditor
        {
            get
            {
                return listEditor;
            }
        }
        public ListEditor CustomListEditor
        {
            get 
            {
                return customListEditor;
            }
        }

        public override void OnDataContextChange(bool typechange)
        {
            base.OnDataContextChange(typechange);            

            // Both list editors are looked up again on each context change. Only a newly found
            // instance is subscribed, so one editor never gets the handler twice; a replaced
            // editor keeps its old subscription.
            ListEditor nEditor = (ListEditor)Skin.FindChildById("editor_Items");
            ListEditor nEditor2 = (ListEditor)Skin.FindChildById("editor_CustomItems");

            if (listEditor != nEditor)
            {
                listEditor = nEditor;
                if (nEditor != null)
                {
                    nEditor.SelectionChanged += new ListEditor.SelectionChangeHandler(ListEditor_SelectionChanged);
                }
            }
            if (customListEditor != nEditor2)
            {
                customListEditor = nEditor2;
                if (nEditor2 != null)
                {
                    nEditor2.SelectionChanged += new ListEditor.SelectionChangeHandler(ListEditor_SelectionChanged);
                }
            }
        }        

        /// <summary>
        /// Both lists share this handler. It needs playState to exist, so a host must already be
        /// set. The attached property must be an ICollection and the item an ICollectionItem.
        /// </summary>
        void ListEditor_SelectionChanged(ListEditor editor, object item, bool selectionGained)
        {
            if (selectionGained && (item != null))
            {
                // Stopping first makes a new selection restart playback from position 0, not
                // continue the previous item's run.
                playState.Stop(true);

                ICollection collection = (ICollection)AttachedProperty;
                previewObject = (ICollectionItem)item;
                playState.Play(0, collection.GetSuggestedPreviewDuration(previewObject), true);
            }
            else
            {
                playState.Stop(true);
                previewObject = null;
            }
        }

        private void playState_Updated( double position )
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
                ICollection collection = (ICollection)AttachedProperty;                
                // The drawn time is normalized; for example, a position of 0.5 in a length of 2.0
                // gives 0.25.
                double playTime = playState.PlayPosition / playState.PlayLength;

                collection.DrawItem( gs, preview, previewObject, playTime );
                // While the host performs a drag-drop, a running preview is stopped, using
                // Stop(false) instead of the Stop(true) used on selection.
                if (WidgetHost.PerformingDragDrop && playState.Playing)
                {
                    playState.Stop(false);
                }
            }
        }
    }
}
