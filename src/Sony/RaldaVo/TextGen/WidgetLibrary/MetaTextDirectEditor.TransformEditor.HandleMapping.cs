/*
 * Declares delegate and enum types for MetaTextDirectEditor and part of its nested
 * TransformEditor, which draws no focus outline, keeps HandleMapping records and forwards
 * double-clicks. HandleMapping pairs a handle id with a location and a kind. The double-click
 * handler passes this editor and the mouse state to ba when ba is set.
 */
using System;
using System.Windows.Forms;


namespace Sony.RaldaVo.TextGen.WidgetLibrary
{
    using Sony.RaldaVo.TextGen.CoreGraphics;
    using Sony.RaldaVo.TextGen.CoreGraphics.NodeLibrary;
    using Sony.RaldaVo.TextGen.CoreUI;

    public partial class MetaTextDirectEditor : Editor
    {
        public delegate void SelectionChangeHandler(string selectionBinding, bool dataModified);
        public delegate void TextBlockChangeHandler(MetaTextNode node, int index);
        public delegate void TextBlockEditSessionHandler();

        /// <summary>
        /// Members are single bits (1, 2, 4), so they combine: Matricies | Spans is 5, and each bit
        /// can be tested on its own; None is the empty set.
        /// </summary>
        [Flags]
        private enum ChangeTriggerFlag
        {
            None = 0,
            Matricies = 0x01,
            Editors = 0x02,
            Spans = 0x04,
        }

        private delegate void _invalidate();

        //
        // TransformEditor
        //
        public partial class TransformEditor : Editor
        {
            protected override void DrawFocus(Sony.RaldaVo.TextGen.CoreGraphics.GraphicsState gs)
            {
                // don't draw focus for the TransformEditor.
            }

            public delegate void ClickNotifier(TransformEditor editor, Sony.RaldaVo.TextGen.CoreUI.Widget.MouseState ms);

            private class HandleMapping
            {
                public enum HandleType
                {
                    Default,
                    PathPoint,
                    GradientPoint,
                }

                /// <summary>
                /// All fields are readonly, so a mapping cannot change after construction; x and y
                /// are packed into one PointD.
                /// </summary>
                public HandleMapping(string id, double x, double y, HandleType type)
                {
                    Id = id;
                    Location = PointD.FromXY(x, y);
                    Type = type;
                }

                public readonly string Id;
                public readonly PointD Location;
                public readonly HandleType Type;
            }

            private void TransformEditor_DoubleClick(Node hit, Sony.RaldaVo.TextGen.CoreUI.Widget.MouseState ms)
            {
                // Invoking ba while it is null would throw, so the call is skipped in that case.
                if (ba != null)
                {
                    ba(this, ms);
                }
            }
        }

        public delegate void TransportCommandHandler(TimelineEditor.TransportCommand cmd);
    }
}
