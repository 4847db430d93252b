/*
 * Picks an editor widget type for a value's type, and opens one modal popup editor at a time
 * placed beside a target node. GetEditorType runs an ordered chain of type tests. The two popup
 * methods create an editor bound to datacontext and binding, make it the host's modal widget, and
 * store its host, parent, target, offset and close callback in static fields. They then call
 * UpdatePopupPosition, which reads those fields back. The popup follows root resizes until
 * editor_LeaveModal detaches it, removes it and calls the close callback, and opening a second
 * popup overwrites the stored state of the first.
 */
using System;
using System.Collections.Generic;
using System.Text;

using System.Drawing;

using CalsaVel.RaldaVo.TextGen.CoreUI;
using CalsaVel.RaldaVo.TextGen.CoreGraphics;
using CalsaVel.RaldaVo.TextGen.CoreGraphics.ParamLibrary;
using CalsaVel.RaldaVo.TextGen.CoreGraphics.Layout;
using CalsaVel.RaldaVo.TextGen.CoreGraphics.NodeLibrary;
using CalsaVel.RaldaVo.TextGen.CorePrimitives;

using Core = CalsaVel.RaldaVo.TextGen.CorePrimitives;

namespace CalsaVel.RaldaVo.TextGen.WidgetLibrary
{
    /// <summary>
    /// All members are static, so the popup fields carry the state of one popup across calls and
    /// across every caller.
    /// </summary>
    public class Factory
    {
        #region Editor attachment methods

        /// <summary>
        /// The tests run in order and the first match wins, so enums, bool, double and float are
        /// caught before the general value-type fallback; for example int falls through to
        /// StringEditor, and a class matching no earlier test gets MetaObjectEditor.
        /// </summary>
        public static Type GetEditorType(Type type, bool writeable)
        {
            Type editorType = null;

            // Choose Editor
            if (type.IsEnum)
            {
                editorType = typeof(EnumEditor);
            }
            else if (type.FullName.StartsWith("System.Collections.Generic.List"))
            {
                // The full name is compared by prefix, so any closed List<T> matches whatever its
                // element type.
                editorType = typeof(ListEditor);
            }
            else if (type.BaseType != null && type.BaseType.FullName.StartsWith("CalsaVel.RaldaVo.TextGen.CoreGraphics.Collection"))
            {
                // Only the immediate base type's full name is tested against the prefix, not the
                // type itself or deeper ancestors.
                editorType = typeof(CollectionEditor);
            }
            else if (typeof(CalsaVel.RaldaVo.TextGen.CoreGraphics.ParamLibrary.IRow).IsAssignableFrom(type))
            {
                // IsAssignableFrom makes this match the interface itself and any type implementing
                // it.
                editorType = typeof(IRowEditor);
            }
            else if (type.Equals(typeof(bool)))
            {
                editorType = typeof(BooleanEditor);
            }
            else if (type.Equals(typeof(double)) || type.Equals(typeof(float)))
            {
                editorType = typeof(NumericEditor);
            }
            else if (type.Equals(typeof(CalsaVel.RaldaVo.TextGen.CoreGraphics.Timeline)))
            {
                editorType = typeof(TimelineEditor);
            }
            else if (type.Equals(typeof(CalsaVel.RaldaVo.TextGen.CoreGraphics.Range)))
            {
                editorType = typeof(RangeEditor);
            }
            else if (type.Equals(typeof(CalsaVel.RaldaVo.TextGen.CoreGraphics.XmlColorFloat)) || type.Equals(typeof(CalsaVel.RaldaVo.TextGen.CoreGraphics.XmlColor)))
            {
                editorType = typeof(ColorEditor);
            }
            else if (type.Equals(typeof(CharacterPalette.CharacterEntry)))
            {
                editorType = typeof(CharacterPalette);
            }
            else if ((!writeable && type.IsValueType) || type.IsValueType || type.IsArray || type.Equals(typeof(string)))
            {
                // Value types that reach this point take StringEditor whatever writeable is, as do
                // arrays and strings.
                editorType = typeof(StringEditor);
            }
            else
            {
                editorType = typeof(MetaObjectEditor);
            }

            return editorType;
        }

        #endregion

        /// <summary>
        /// The bound value must be non-null, since its runtime type is passed to CreateWidget.
        /// targetNode falls back to parentEditor when null, targetOffset is in that node's local
        /// space, and popupHorizontalOffset chooses placement to the side of the target rather than
        /// above or below it.
        /// </summary>
        public static MetaObjectEditor PopupModalEditor(string title, object datacontext, string binding, Editor parentEditor, Node targetNode, PointF targetOffset, bool popupHorizontalOffset, Editor.ChangeHandler changeHandler, Widget.CloseHandler closeHandler)
        {
            StyleSheet stylesheet = parentEditor.StyleSheet;
            string skin = "popupeditor";
            object obj = DataBinding.GetProperty(datacontext, binding);
            Widget root = parentEditor.WidgetHost.RootWidget;
            WidgetHost host = parentEditor.WidgetHost;

            if (host.ModalWidget != null && host.ModalWidget.Id == "id")
            {
                host.ModalWidget = null;
            }

            MetaObjectEditor editor = (MetaObjectEditor)stylesheet.CreateWidget(root, -1, typeof(MetaObjectEditor), datacontext, binding, obj.GetType(), true, skin, changeHandler);
            editor.Title = title;
            editor.DisableMove = true;
            editor.DisableResize = true;
            editor.Autosize(360);
            editor.Dimensions = new SizeF(editor.Dimensions.Width, editor.Dimensions.Height + 15);
            editor.LeaveModal += new Widget.LeaveModalHandler(editor_LeaveModal);
            editor.Command += new MetaObjectEditor.CommandHandler(editor_Command);

            // This must precede UpdatePopupPosition, which reads the editor back from
            // host.ModalWidget.
            host.ModalWidget = editor;

            // UpdatePopupPosition, DismissPopupEditor and the event handlers read these static
            // fields, so they are set before positioning.
            PopupHost = host;
            PopupParent = parentEditor;
            PopupTargetNode = (targetNode == null) ? parentEditor : targetNode;
            PopupHorizontalOffset = popupHorizontalOffset;
            PopupTargetOffset = targetOffset;
            PopupClose = closeHandler;

            UpdatePopupPosition(targetOffset);

            // Keeps the popup placed while the root resizes; editor_LeaveModal removes this
            // subscription.
            root.DimensionChanged += new CanvasNode.DimensionChangeHandler(root_DimensionChanged);

            return editor;
        }

        /// <summary>
        /// Works like PopupModalEditor, except that the caller names the widget type, which must be
        /// MetaObjectEditor or derive from it for the cast to succeed, and the editor gets a fixed
        /// 360 by 400 size plus 40 instead of being autosized.
        /// </summary>
        public static MetaObjectEditor PopupModalTypedEditor(string title, Type type, object datacontext, string binding, Editor parentEditor, Node targetNode, PointF targetOffset, bool popupHorizontalOffset, Editor.ChangeHandler changeHandler, Widget.CloseHandler closeHandler)
        {
            StyleSheet stylesheet = parentEditor.StyleSheet;
            string skin = "popupeditor";
            object obj = DataBinding.GetProperty(datacontext, binding);
            Widget root = parentEditor.WidgetHost.RootWidget;
            WidgetHost host = parentEditor.WidgetHost;

            if (host.ModalWidget != null && host.ModalWidget.Id == "id")
            {
                host.ModalWidget = null;
            }

            MetaObjectEditor editor = (MetaObjectEditor)stylesheet.CreateWidget(root, -1, type, datacontext, binding, obj.GetType(), true, skin, changeHandler);
            editor.Title = title;
            editor.DisableMove = true;
            editor.DisableResize = true;

            editor.Resize(360, 400);
            editor.Dimensions = new SizeF(editor.Dimensions.Width, editor.Dimensions.Height + 40);
            editor.LeaveModal += new Widget.LeaveModalHandler(editor_LeaveModal);
            editor.Command += new MetaObjectEditor.CommandHandler(editor_Command);

            host.ModalWidget = editor;

            PopupHost = host;
            PopupParent = parentEditor;
            PopupTargetNode = (targetNode == null) ? parentEditor : targetNode;
            PopupHorizontalOffset = popupHorizontalOffset;
            PopupTargetOffset = targetOffset;
            PopupClose = closeHandler;

            UpdatePopupPosition(targetOffset);

            root.DimensionChanged += new CanvasNode.DimensionChangeHandler(root_DimensionChanged);

            return editor;
        }

        public static void DismissPopupEditor(Editor parent)
        {
            // Acts only for the parent that opened the current popup; once editor_LeaveModal has
            // set PopupParent to null, calls with any non-null parent do nothing.
            if (PopupParent == parent)
            {
                PopupHost.ModalWidget = null;
            }
        }

        /// <summary>
        /// Pins the current modal editor next to the target point in root coordinates and aims the
        /// frame's bubble tail at that point; the static popup fields must be set and the host's
        /// modal widget must be an Editor.
        /// </summary>
        public static void UpdatePopupPosition(PointF targetOffset)
        {
            PopupTargetOffset = targetOffset;

            Editor parent = PopupParent;
            Node targetNode = PopupTargetNode;
            Widget root = parent.WidgetHost.RootWidget;
            Editor editor = (Editor)parent.WidgetHost.ModalWidget;

            PointF point = targetNode.Convert(targetOffset, Node.ConversionMode.FromLocalToBoxTransPadding, root);
            float x;
            float y;

            // The half of the root that holds the point picks the side: a point in the left half
            // puts the popup to its right, and a point in the top half puts it below.
            bool positiveOffsetX = point.X < root.Dimensions.Width / 2;
            bool positiveOffsetY = point.Y < root.Dimensions.Height / 2;

            // Example with root 1000 by 800, editor 360 by 415 and point (700, 300) in horizontal
            // mode: the point is in the right half, so x = 700 - 360 - 40 = 300, and in the top
            // half, so y = 300 - 207.5 + 80 = 172.5.
            if (PopupHorizontalOffset)
            {
                if (positiveOffsetX) x = point.X + 40;
                else x = point.X - editor.Dimensions.Width - 40;
                y = point.Y - editor.Dimensions.Height / 2 + ((positiveOffsetY) ? 80 : -80);
            }
            else
            {
                if (positiveOffsetY) y = point.Y + 40;
                else y = point.Y - editor.Dimensions.Height - 40;
                x = point.X - editor.Dimensions.Width / 2 + ((positiveOffsetX) ? 80 : -80);
            }

            // Shifts left so the editor's right edge lands on the root's right edge.
            if (x + editor.Dimensions.Width > root.Dimensions.Width)
            {
                x -= (x + editor.Dimensions.Width) - root.Dimensions.Width;
            }

            // The bottom keeps 40 extra pixels of clearance from the root's lower edge.
            float effectVerticalPadding = 40;
            if (y + editor.Dimensions.Height + effectVerticalPadding > root.Dimensions.Height)
            {
                y -= (y + editor.Dimensions.Height + effectVerticalPadding) - root.Dimensions.Height;
            }

            // Clamping to zero comes last, so an editor larger than the root keeps its left and
            // top edges visible and overflows at the far edge.
            if (x < 0) x = 0;
            if (y < 0) y = 0;

            editor.Invalidate();
            editor.Pin(x, y);
            editor.Invalidate();

            // When the skin has a frame node, its bubble tail is set in pixels to the target point
            // converted into the editor's space, so the tail points at the target after the move.
            CanvasNode g = (CanvasNode)editor.Skin.FindChildById("frame");
            if (g != null)
            {
                PointF bubble = editor.Convert(point, Node.ConversionMode.FromLocalToBubbleWorld, root);
                g.BubbleTail = new LayoutPosition(new LayoutValue(bubble.X, LayoutValue.UnitType.PIXELS), new LayoutValue(bubble.Y, LayoutValue.UnitType.PIXELS));
            }
        }

        /// <summary>
        /// Repositions with the last stored offset whenever the root's dimensions change.
        /// </summary>
        private static void root_DimensionChanged(CanvasNode canvas)
        {
            UpdatePopupPosition(PopupTargetOffset);
        }

        /// <summary>
        /// Runs when the editor stops being modal. Removing a new delegate for the same static
        /// method still unsubscribes the earlier one, because delegate removal matches by method.
        /// The widget is then hidden and removed from its parent by id before the close callback
        /// runs.
        /// </summary>
        private static void editor_LeaveModal(Widget widget)
        {
            PopupParent = null;
            widget.WidgetHost.RootWidget.DimensionChanged -= new CanvasNode.DimensionChangeHandler(root_DimensionChanged);

            widget.Visible = false;
            widget.Parent.RemoveChildById(widget.Id);

            if (PopupClose != null)
            {
                PopupClose();
            }

        }

        /// <summary>
        /// A "close" command ends modality by clearing the host's modal widget; other ids are
        /// ignored here.
        /// </summary>
        private static void editor_Command(MetaObjectEditor editor, string id, Node node)
        {
            if (id == "close")
            {
                editor.WidgetHost.ModalWidget = null;
            }
        }

        /// <summary>
        /// State of the single open popup, shared by all static methods and overwritten by each new
        /// popup.
        /// </summary>
        private static WidgetHost PopupHost = null;
        private static Editor PopupParent = null;
        private static Node PopupTargetNode = null;
        private static bool PopupHorizontalOffset = true;
        private static PointF PopupTargetOffset = new PointF(0.0f, 0.0f);
        private static Widget.CloseHandler PopupClose = null;

    }
}
