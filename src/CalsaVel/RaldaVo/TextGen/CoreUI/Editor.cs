using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;

using CalsaVel.RaldaVo.TextGen.CoreGraphics;
using CalsaVel.RaldaVo.TextGen.CoreGraphics.Layout;
using CalsaVel.RaldaVo.TextGen.CoreGraphics.ParamLibrary;
using CalsaVel.RaldaVo.TextGen.CorePrimitives;

namespace CalsaVel.RaldaVo.TextGen.CoreUI
{
    /// <summary>
    /// A widget that edits the value found at <see cref="Widget.Binding"/> in its data context and
    /// reports each change through <see cref="Changed"/>.
    /// </summary>
    public class Editor : Widget
    {
        public delegate void ChangeHandler(Editor editor, ChangeDetails change);

        public event ChangeHandler Changed;

        private bool notificationEnabled = true;
        private bool restoring;
        private readonly List<string> parameterMaskTags = new List<string>();

        public Editor()
        {
        }

        /// <summary>
        /// Creates the editor with a skin: a "#file.xml" name, a skin name from the stylesheet, or
        /// nothing for an editor without a skin.
        /// </summary>
        public Editor(StyleSheet stylesheet, string skin)
            : base(stylesheet)
        {
            if (!string.IsNullOrEmpty(skin))
            {
                LoadSkin(skin.StartsWith("#") ? this : null, skin.TrimStart('#'), null);
            }
        }

        /// <summary>
        /// The data context of this editor, or else of the nearest widget above it that has one.
        /// </summary>
        public object ActiveDataContext
        {
            get
            {
                for (CoreGraphics.Node node = this; node != null; node = node.Parent)
                {
                    Widget widget = node as Widget;
                    if (widget != null && widget.DataContext != null)
                    {
                        return widget.DataContext;
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// The value at the binding in the active data context.
        /// </summary>
        public object AttachedProperty
        {
            get
            {
                object context = ActiveDataContext;
                return context != null ? DataBinding.GetProperty(context, Binding) : null;
            }
        }

        public object GetAttachedProperty(Type type)
        {
            object context = ActiveDataContext;
            return context != null ? DataBinding.GetProperty(context, Binding, type) : null;
        }

        public virtual bool IsSupportedType(Type type)
        {
            return true;
        }

        /// <summary>
        /// Called when the value at binding (everything when it is empty) changed outside the editor;
        /// returns whether the editor showed something new.
        /// </summary>
        public virtual bool ExternalUpdate(string binding)
        {
            if (string.IsNullOrEmpty(binding) || binding.StartsWith(Binding))
            {
                OnDataContextChange(false);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Called when the data context is set; shows the bound value anew.
        /// </summary>
        public virtual void OnDataContextChange(bool typechange)
        {
            Invalidate();
        }

        public void NotifyChange(ChangeDetails change)
        {
            // An edit of a property marked PeerModifier tells the sheet holding this editor to
            // refresh the property's siblings.
            if (change != null && change != ChangeDetails.Undefined && Binding.Length > 0 && ActiveDataContext != null
                && DataBinding.GetAttribute(ActiveDataContext, Binding, typeof(PeerModifierAttribute)) != null)
            {
                change.PeerModifier = true;
            }
            NotifyChange(this, change);
        }

        /// <summary>
        /// Raises Changed for a change made by editor (this one when null), unless notification is
        /// off. A DisplayOnly change says editor's value was set from outside it (a section's
        /// enable check): editor first shows it anew.
        /// </summary>
        public void NotifyChange(Editor editor, ChangeDetails change)
        {
            if (editor != null && editor != this && change != null && change.Category == ChangeDetails.CategoryEnum.DisplayOnly)
            {
                editor.ExternalUpdate(string.Empty);
            }
            if (Changed != null && NotificationEnabled)
            {
                Changed(editor ?? this, change);
            }
        }

        /// <summary>
        /// Reports a change that makes an undo step: snapshot holds the edited object as it is after
        /// the change, serialized.
        /// </summary>
        public void NotifyChangeEx(Editor editor, Stream snapshot, ChangeDetails change)
        {
            WidgetHost host = WidgetHost;
            if (host != null && snapshot != null)
            {
                host.RecordUndoStep(snapshot);
            }
            NotifyChange(editor, change);
        }

        /// <summary>
        /// Puts the edited object back as it was one undo step before (or after, for redo), and
        /// reports the change.
        /// </summary>
        public void RequestUndoRedo(Editor editor, bool redo)
        {
            WidgetHost host = WidgetHost;
            object current = AttachedProperty;
            byte[] step = host != null && current != null ? host.StepUndo(redo) : null;
            if (step == null)
            {
                return;
            }
            object restored = SerializerCache.Deserialize(new MemoryStream(step), false, current.GetType());
            if (Binding.Length == 0)
            {
                restoring = true;
                DataContext = restored;
                restoring = false;
            }
            else
            {
                DataBinding.SetProperty(ActiveDataContext, Binding, restored);
                OnDataContextChange(false);
            }
            // The widget that had the focus may have gone with the editors of the old object; the
            // keys (the next undo) then go to the first widget in this editor that takes the focus.
            if (host.Focus != null && host.Focus.WidgetHost != host)
            {
                host.Focus = FirstTabStop(this) ?? this;
            }
            NotifyChange(editor, new ChangeDetails(ChangeDetails.CategoryEnum.Structure, false));
        }

        private static Widget FirstTabStop(CoreGraphics.Node node)
        {
            foreach (CoreGraphics.Node child in node.Children)
            {
                Widget widget = child as Widget;
                if (widget != null && widget.TabStop && widget.Visible)
                {
                    return widget;
                }
                Widget inner = FirstTabStop(child);
                if (inner != null)
                {
                    return inner;
                }
            }
            return null;
        }

        /// <summary>
        /// Called as the data context is set: the first object an editor at the top of its host
        /// is given starts the host's undo history, so that the first change can be undone.
        /// </summary>
        internal void RecordInitialUndoStep()
        {
            WidgetHost host = WidgetHost;
            object edited = AttachedProperty;
            if (restoring || host == null || Parent != host.RootWidget || edited == null || host.HasUndoSteps)
            {
                return;
            }
            MemoryStream snapshot = new MemoryStream();
            try
            {
                SerializerCache.Serialize(edited, snapshot);
            }
            catch (InvalidOperationException)
            {
                // An object XML serialization cannot write has no undo history.
                return;
            }
            host.RecordInitialUndoStep(snapshot);
        }

        /// <summary>
        /// Whether Changed is raised; off while an editor rebuilds itself.
        /// </summary>
        public bool NotificationEnabled
        {
            get { return notificationEnabled; }
            set { notificationEnabled = value; }
        }

        /// <summary>
        /// Whether the editor takes data dragged onto it.
        /// </summary>
        public bool DropTarget { get; set; }

        /// <summary>
        /// Pixels in one em of the editor's stylesheet.
        /// </summary>
        public double EmSize
        {
            get { return StyleSheet != null ? StyleSheet.EmSize : 0; }
        }

        /// <summary>
        /// Property tags whose properties the editor does not show.
        /// </summary>
        public List<string> ParameterMaskTags
        {
            get { return parameterMaskTags; }
        }

        /// <summary>
        /// Whether the editor jumps to new view settings instead of animating to them.
        /// </summary>
        public bool AnimationDisabled { get; set; }

        /// <summary>
        /// Whether the editor edits an object's properties, as a sheet of other editors.
        /// </summary>
        public virtual bool IsMetaEditor
        {
            get { return false; }
        }

        /// <summary>
        /// The binding path of editor, an editor inside this one, from this editor's data context,
        /// with suffix appended when it is not empty.
        /// </summary>
        public string GetFullBindingPath(Editor editor)
        {
            return GetFullBindingPath(editor, string.Empty);
        }

        public string GetFullBindingPath(Editor editor, string suffix)
        {
            List<string> parts = new List<string>();
            for (CoreGraphics.Node node = editor; node != null && node != this; node = node.Parent)
            {
                Widget widget = node as Widget;
                if (widget != null && widget.Binding.Length > 0)
                {
                    parts.Insert(0, widget.Binding);
                }
            }
            if (Binding.Length > 0)
            {
                parts.Insert(0, Binding);
            }
            if (!string.IsNullOrEmpty(suffix))
            {
                parts.Add(suffix);
            }
            return string.Join(".", parts.ToArray());
        }

        /// <summary>
        /// Brings back the view settings (scroll, zoom, pane) that the edited object keeps; an editor
        /// without any passes the call to the editors it holds.
        /// </summary>
        public virtual void RestoreView()
        {
            RestoreViews(this);
        }

        private static void RestoreViews(CoreGraphics.Node node)
        {
            foreach (CoreGraphics.Node child in node.Children)
            {
                Editor editor = child as Editor;
                if (editor != null)
                {
                    editor.RestoreView();
                }
                else
                {
                    RestoreViews(child);
                }
            }
        }

        /// <summary>
        /// Shows or hides editor with a fade of its opacity from startOpacity (its current opacity
        /// when unset) to endOpacity and a slide from (or, when hiding, to) slideX, slideY pixels off
        /// its place, over duration seconds after delay. completion runs when it is done.
        /// </summary>
        public void AnimateVisibilityChange(Editor editor, bool visible, double startOpacity, float endOpacity, double duration, double delay, float slideX, double slideY, Timeline.Row.RemoveNotifyHandler completion)
        {
            WidgetHost host = WidgetHost;
            editor.AddEffect("Opacity", null);
            if (!Macro.IsNaN(startOpacity))
            {
                editor.Effects["Opacity"].Value = startOpacity;
            }
            editor.Visible = true;
            LayoutRectangle cr = editor.Box.ContentRectangle;
            cr.Left = cr.Left ?? new LayoutValue(0);
            cr.Right = cr.Right ?? new LayoutValue(1, LayoutValue.UnitType.Ratio);
            cr.Top = cr.Top ?? new LayoutValue(0);
            cr.Bottom = cr.Bottom ?? new LayoutValue(1, LayoutValue.UnitType.Ratio);
            double start = host.AnimationTime + delay, length = Math.Max(duration, 1e-3);
            Timeline.ValueRow fade = (Timeline.ValueRow)host.AnimationTimeline.AddRow(editor, "Effects.[\"Opacity\"].Value", true, false);
            fade.RemoveNotify += delegate (Timeline.Row row)
            {
                if (!visible)
                {
                    editor.Visible = false;
                }
                if (completion != null)
                {
                    completion(row);
                }
            };
            fade.Initialize("fade", null, new Block(start, length, 1, new LinearRamp(endOpacity), Block.CombineMode.Join), true, true, editor.InvalidationDelegate);
            string[] edges = { "Left", "Right", "Top", "Bottom" };
            for (int i = 0; i < edges.Length; i++)
            {
                double slide = i < 2 ? slideX : slideY;
                string path = "Box.ContentRectangle." + edges[i] + ".Offset";
                if (visible)
                {
                    DataBinding.SetProperty(editor, path, slide);
                }
                Timeline.ValueRow move = (Timeline.ValueRow)host.AnimationTimeline.AddRow(editor, path, true, false);
                move.Initialize("slide", null, new Block(start, length, 1, new LinearRamp(visible ? 0 : slide), Block.CombineMode.Join), true, true, editor.ApplyLayoutChangeDelegate);
            }
        }

        /// <summary>
        /// Hands a key to the editor as if it had the focus.
        /// </summary>
        public void OnKeyDown(KeyEventArgs e)
        {
            RaiseKeyDown(e);
        }

        /// <summary>
        /// The menu the editor offers for a right click on context; null for none.
        /// </summary>
        public virtual ContextMenu CreateContextMenu(object context)
        {
            return null;
        }

        public virtual void OnContextMenuSelect(MenuItem item, object context)
        {
        }

        public virtual void OnContextMenuDismiss(object context)
        {
        }
    }
}
