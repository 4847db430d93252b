/*
 * Picks an editor widget class for a data type and runs one shared popup editor. GetEditorType
 * tests a fixed series of rules, and the first rule that matches decides the editor. The two popup
 * methods create a MetaObjectEditor, make it the host's modal widget and record the host, parent,
 * target node, placement mode, offset and close handler in static fields. UpdatePopupPosition
 * reads those fields, so it can only run while a popup is open. A root resize handler keeps the
 * popup placed, and leaving modal unhooks that handler, removes the popup and calls the stored
 * close handler.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Reflection;
using System.Drawing;
using Sony.RaldaVo.TextGen.CoreUI;
using Sony.RaldaVo.TextGen.CoreGraphics;
using Sony.RaldaVo.TextGen.CoreGraphics.Layout;
using Sony.RaldaVo.TextGen.CoreGraphics.NodeLibrary;
using Sony.RaldaVo.TextGen.CoreGraphics.ParamLibrary;
using Sony.RaldaVo.TextGen.CorePrimitives;

namespace Sony.RaldaVo.TextGen.WidgetLibrary
{
    public class Factory
    {
        /// <summary>
        /// The order of the tests matters. An enum is also a value type, but it gets EnumEditor
        /// because the enum test comes first, and bool gets BooleanEditor before the general
        /// value-type rule can match. Lists are matched by full-name prefix, so every List&lt;T&gt;
        /// matches whatever T is.
        /// </summary>
        public static Type GetEditorType(Type type, bool writeable)
        {
            Type editor = null;
            if (type.IsEnum)
            {
                editor = typeof(EnumEditor);
            }
            else if (type.FullName.StartsWith("System.Collections.Generic.List"))
            {
                editor = typeof(ListEditor);
            }
            else if (type.BaseType != null && type.BaseType.FullName.StartsWith("Sony.RaldaVo.TextGen.CoreGraphics.Collection"))
            {
                editor = typeof(CollectionEditor);
            }
            else if (typeof(IRow).IsAssignableFrom(type))
            {
                editor = typeof(IRowEditor);
            }
            else if (type.Equals(typeof(bool)))
            {
                editor = typeof(BooleanEditor);
            }
            else if (type.Equals(typeof(double)) || type.Equals(typeof(float)))
            {
                editor = typeof(NumericEditor);
            }
            else if (type.Equals(typeof(Timeline)))
            {
                editor = typeof(TimelineEditor);
            }
            else if (type.Equals(typeof(Range)))
            {
                editor = typeof(RangeEditor);
            }
            else if (type.Equals(typeof(XmlColorFloat)) || type.Equals(typeof(XmlColor)))
            {
                editor = typeof(ColorEditor);
            }
            else if (type.Equals(typeof(CharacterPalette.CharacterEntry)))
            {
                editor = typeof(CharacterPalette);
            }
            else if (!writeable && type.IsValueType ||
                      type.IsValueType ||
                      type.IsArray ||
                      type.Equals(typeof(string)))
            {
                editor = typeof(StringEditor);
            }
            else
            {
                // Every remaining reference type is edited member by member as an object.
                editor = typeof(MetaObjectEditor);
            }
            return editor;
        }

        /// <summary>
        /// These fields describe a single popup, and opening a new popup overwrites them, so only
        /// the most recent popup is tracked.
        /// </summary>
        static WidgetHost PopupHost = null;
        static Editor PopupParent = null;
        static Node PopupTargetNode = null;
        static bool PopupHorizontalOffset = true;
        static PointF PopupTargetOffset = new PointF(0, 0);
        static Widget.CloseHandler PopupClose = null;
        /// <summary>
        /// The bound value is read only for its runtime type. The binding must therefore resolve to
        /// a non-null object, or GetType throws. The popup autosizes to width 360 and gets 15 extra
        /// height before it is positioned.
        /// </summary>
        public static MetaObjectEditor PopupModalEditor(string title, object datacontext, string binding, Editor parentEditor, Node targetNode, PointF targetOffset, bool popupHorizontalOffset, Editor.ChangeHandler changeHandler, Widget.CloseHandler closeHandler)
        {
            StyleSheet stylesheet = parentEditor.StyleSheet;
            string skin = "popupeditor";
            object dataObject = DataBinding.GetProperty(datacontext, binding);
            Widget root = parentEditor.WidgetHost.RootWidget;
            WidgetHost host = parentEditor.WidgetHost;

            // kill off any current popups
            if (host.ModalWidget != null && host.ModalWidget.Id == "id")
            {
                host.ModalWidget = null;
            }

            MetaObjectEditor editor = (MetaObjectEditor)stylesheet.CreateWidget(root, -1, typeof(MetaObjectEditor), datacontext,
                binding, dataObject.GetType(), true, skin, changeHandler);
                           
            editor.Title = title;
            editor.DisableMove = true;
            editor.DisableResize = true;
            editor.Autosize(360);
            editor.Dimensions = new SizeF(editor.Dimensions.Width, editor.Dimensions.Height + 15);

            editor.LeaveModal += new Widget.LeaveModalHandler(editor_LeaveModal);
            editor.Command += new MetaObjectEditor.CommandHandler(editor_Command);
            // This must happen before UpdatePopupPosition, which fetches the popup from
            // host.ModalWidget and places it using its final Dimensions.
            host.ModalWidget = editor;
            PopupHost = host;
            PopupParent = parentEditor;
            // With no target node the popup is anchored to the parent editor itself.
            PopupTargetNode = targetNode == null ? (Node)parentEditor : targetNode;
            PopupHorizontalOffset = popupHorizontalOffset;
            PopupTargetOffset = targetOffset;
            PopupClose = closeHandler;
            UpdatePopupPosition(targetOffset);
            // This is added on every popup and removed again in editor_LeaveModal.
            root.DimensionChanged += root_DimensionChanged;

            return editor;
        }


        /// <summary>
        /// the same as the other method but this one will
        /// use the specified type rather than the actual type
        /// from the node.
        /// </summary>
        public static MetaObjectEditor PopupModalTypedEditor(string title, Type type, object datacontext, string binding, Editor parentEditor, Node targetNode, PointF targetOffset, bool popupHorizontalOffset, Editor.ChangeHandler changeHandler, Widget.CloseHandler closeHandler)
        {
            StyleSheet stylesheet = parentEditor.StyleSheet;
            string skin = "popupeditor";
            object dataObject = DataBinding.GetProperty(datacontext, binding);
            Widget root = parentEditor.WidgetHost.RootWidget;
            WidgetHost host = parentEditor.WidgetHost;

            // kill off any current popups
            if (host.ModalWidget != null && host.ModalWidget.Id == "id")
            {
                host.ModalWidget = null;
            }

            MetaObjectEditor editor = (MetaObjectEditor)stylesheet.CreateWidget(root, -1, type, datacontext,
                binding, dataObject.GetType(), true, skin, changeHandler);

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
            PopupTargetNode = targetNode == null ? (Node)parentEditor : targetNode;
            PopupHorizontalOffset = popupHorizontalOffset;
            PopupTargetOffset = targetOffset;
            PopupClose = closeHandler;
            UpdatePopupPosition(targetOffset);
            root.DimensionChanged += root_DimensionChanged;

            return editor;
        }

        // dismiss the modal (popup) editor if it was one we spawned from the parent
        public static void DismissPopupEditor(Editor parent)
        {
            if (PopupParent == parent)
            {
                PopupHost.ModalWidget = null;
            }
        }

        /// <summary>
        /// Worked example: the root is 1000x800, the target point is (200,300), horizontal mode is
        /// on and the popup is 360x415. The target is in the left half and the upper half. So
        /// popupX = 200+40 = 240 and popupY = 300-207.5+80 = 172.5. Neither clamp fires, because
        /// 600 &lt;= 1000 and 172.5+415+40 = 627.5 &lt;= 800.
        /// </summary>
        public static void UpdatePopupPosition(PointF targetOffset)
        {
            PopupTargetOffset = targetOffset;

            Editor parent = PopupParent;
            Node targetNode = PopupTargetNode;
            CanvasNode root = (CanvasNode)parent.WidgetHost.RootWidget;
            Editor editor = (Editor)parent.WidgetHost.ModalWidget;

            // if the passed in offset is center of target... convert to root space
            PointF targetPoint = targetNode.Convert(targetOffset, Node.PointSpace.Offset, root);

            // These flags put the popup on the roomier side: a target in the left half gets a
            // popup on its right, and a target in the upper half gets one below it.
            bool horizontalHalf = targetPoint.X < (root.Dimensions.Width / 2);
            bool verticalHalf = (targetPoint.Y < (root.Dimensions.Height / 2));

            const float verticalOffset = 40; // desired gap (or overlap) between editor and node
            float popupWidth = editor.Dimensions.Width;
            float popupHeight = editor.Dimensions.Height;


            float popupX, popupY;
            if(PopupHorizontalOffset)
            {
                // popup to the right or left
                if (horizontalHalf)
                {
                    popupX = targetPoint.X + verticalOffset;
                }
                else
                {
                    popupX = targetPoint.X - popupWidth - verticalOffset;
                }

                // The popup starts centred on the target's height and is then shifted 80 down in
                // the upper half or 80 up in the lower half.
                popupY = (targetPoint.Y - (popupHeight / 2)) + (verticalHalf ? (verticalOffset * 2) : -(verticalOffset * 2));
            }
            else
            {
                // popup to the top or bottom
                if (verticalHalf)
                {
                    popupY = targetPoint.Y + verticalOffset;
                }
                else
                {
                    popupY = targetPoint.Y - popupHeight - verticalOffset;
                }

                // In vertical mode the popup starts centred on the target horizontally and is
                // shifted 80 toward the screen centre.
                popupX = (targetPoint.X - (popupWidth / 2)) + (horizontalHalf ? (verticalOffset * 2) : -(verticalOffset * 2));
            }
            // ensure that the popup can be seen
            if (popupX + popupWidth > root.Dimensions.Width)
            {
                popupX -= ((popupX + popupWidth) - root.Dimensions.Width);
            }

            // adjust for height of the footer that overlaps onto the editor
            float footerOffset = 40;
            if (popupY + popupHeight + footerOffset > root.Dimensions.Height)
            {
                popupY -= ((popupY + popupHeight + footerOffset) - root.Dimensions.Height);
            }
            
            if (popupX < 0)
                popupX = 0;
            if(popupY < 0) 
                popupY = 0;

            editor.Invalidate();
            editor.Pin(popupX, popupY);
            editor.Invalidate();
            
            // A skin with a "frame" node gets a bubble tail pointed at the target. The root-space
            // target point is converted back into the editor's own offset space first.
            CanvasNode frameNode = (CanvasNode)editor.Skin.FindChildById("frame");
            if (frameNode != null)
            {
                PointF pos = editor.Convert(targetPoint, Node.PointSpace.Offset | Node.PointSpace.Inverse, root);
                frameNode.BubbleTail = new LayoutPosition(new LayoutValue(pos.X, LayoutValue.UnitType.Points), new LayoutValue(pos.Y, LayoutValue.UnitType.Points));
            }

        }

        /// <summary>
        /// The stored offset is reused, so the popup follows the same point on the target as the
        /// root changes size.
        /// </summary>
        static void root_DimensionChanged(CanvasNode canvas)
        {
            UpdatePopupPosition(PopupTargetOffset);
        }

        /// <summary>
        /// Clearing PopupParent makes later DismissPopupEditor calls for the old parent do nothing.
        /// PopupHost and PopupTargetNode keep their last values. The close handler runs only after
        /// the widget is hidden and removed from its parent.
        /// </summary>
        static void editor_LeaveModal(Widget widget)
        {
            PopupParent = null;
            widget.WidgetHost.RootWidget.DimensionChanged -= root_DimensionChanged;

            widget.Visible = false;
            widget.Parent.RemoveChildById(widget.Id);
            if (PopupClose != null)
            {
                PopupClose();
            }
        }

        /// <summary>
        /// This routine is only used for the popup editor in composites.
        /// If the "Close" button on the composite editor is hit, the popup is
        /// dismissed.
        /// </summary>
        /// <param name="editor"></param>
        /// <param name="id"></param>
        /// <param name="node"></param>
        static void editor_Command(MetaObjectEditor editor, string id, Node node)
        {
            // Any command id other than "close" is ignored.
            if (id == "close")
                editor.WidgetHost.ModalWidget = null;
        }
    }
}
