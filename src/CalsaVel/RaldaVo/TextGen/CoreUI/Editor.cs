using System;
using System.Windows.Forms;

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
            NotifyChange(this, change);
        }

        public void NotifyChange(Editor editor, ChangeDetails change)
        {
            if (Changed != null)
            {
                Changed(editor ?? this, change);
            }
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
