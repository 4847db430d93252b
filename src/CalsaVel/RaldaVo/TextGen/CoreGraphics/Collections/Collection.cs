using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Windows.Forms;
using System.Xml.Serialization;
using CalsaVel.RaldaVo.TextGen.CoreGraphics.FilterLibrary;
using CalsaVel.RaldaVo.TextGen.CoreGraphics.NodeLibrary;
using CalsaVel.RaldaVo.TextGen.CoreGraphics.NodeLibrary.MetaText;
using CalsaVel.RaldaVo.TextGen.CorePrimitives;

namespace CalsaVel.RaldaVo.TextGen.CoreGraphics
{
    /// <summary>
    /// A palette of presets of one kind. Items holds the built-in presets, made in code; CustomItems
    /// the user's own, which Save adds and Rename and Delete change, and which are written after
    /// every change to an XML file of the per-user configuration folder and read back when the
    /// collection is made. Changed is raised with the item after every change.
    /// </summary>
    public abstract class Collection<T> : ICollection where T : PresetItem
    {
        public delegate void ChangeHandler(T item);

        /// <summary>
        /// source is the widget (or other object) the request came from, for placing a rename
        /// field near it.
        /// </summary>
        public delegate void RenameHandler(T item, object source);

        public event ChangeHandler Changed;

        /// <summary>
        /// Raised by Save when asked to: the saved item wants a name from the user.
        /// </summary>
        public event RenameHandler RenameRequested;

        private readonly string configurationFile;
        private readonly List<T> items;
        private readonly List<T> customItems = new List<T>();

        /// <param name="configurationFile">File name of the custom items in the configuration folder.</param>
        protected Collection(string configurationFile, IEnumerable<T> builtInItems)
        {
            this.configurationFile = configurationFile;
            items = new List<T>(builtInItems);

            List<T> saved = TitlerEnvironment.LoadConfiguration(configurationFile, typeof(List<T>)) as List<T>;
            if (saved != null)
            {
                foreach (T item in saved)
                {
                    if (item != null && item.Payload != null)
                    {
                        if (string.IsNullOrEmpty(item.Name))
                        {
                            item.Name = UniqueName(DefaultItemName(item), item);
                        }
                        customItems.Add(item);
                    }
                }
            }
        }

        public abstract string Description { get; }

        [Display("Presets", 0)]
        public List<T> Items
        {
            get { return items; }
        }

        [Display("Saved", 1)]
        public List<T> CustomItems
        {
            get { return customItems; }
        }

        /// <summary>
        /// Adds item to the custom items under name, or under its own name when name is empty, or
        /// under a default name; a number is added to a name that is taken. With requestRename
        /// RenameRequested is raised afterwards, with source.
        /// </summary>
        public T Save(T item, string name, bool requestRename, object source)
        {
            if (item == null)
            {
                throw new ArgumentNullException("item");
            }

            string wanted = string.IsNullOrEmpty(name) ? item.Name : name;
            if (string.IsNullOrEmpty(wanted) || wanted.Trim().Length == 0)
            {
                wanted = DefaultItemName(item);
            }
            item.Name = UniqueName(wanted.Trim(), item);
            customItems.Add(item);
            Persist();
            OnChanged(item);

            if (requestRename && RenameRequested != null)
            {
                RenameRequested(item, source);
            }
            return item;
        }

        public bool Rename(T item, string name)
        {
            if (item == null || name == null || name.Trim().Length == 0 || !customItems.Contains(item))
            {
                return false;
            }
            item.Name = name.Trim();
            Persist();
            OnChanged(item);
            return true;
        }

        public bool Delete(T item)
        {
            if (item == null || !customItems.Remove(item))
            {
                return false;
            }
            Persist();
            OnChanged(item);
            return true;
        }

        public abstract double GetSuggestedPreviewDuration(T item);

        public abstract void DrawItem(GraphicsState gs, CanvasNode preview, T item, double time);

        public override string ToString()
        {
            return Description;
        }

        /// <summary>
        /// The name an item saved without one gets (before a number is added).
        /// </summary>
        protected abstract string DefaultItemName(T item);

        bool ICollection.Rename(ICollectionItem item, string name)
        {
            return Rename(item as T, name);
        }

        bool ICollection.Delete(ICollectionItem item)
        {
            return Delete(item as T);
        }

        double ICollection.GetSuggestedPreviewDuration(ICollectionItem item)
        {
            return GetSuggestedPreviewDuration(item as T);
        }

        void ICollection.DrawItem(GraphicsState gs, CanvasNode preview, ICollectionItem item, double time)
        {
            T typed = item as T;
            if (gs != null && preview != null && typed != null)
            {
                DrawItem(gs, preview, typed, time);
            }
        }

        private string UniqueName(string name, T except)
        {
            string candidate = name;
            for (int number = 2; IsTaken(candidate, except); number++)
            {
                candidate = name + " " + number;
            }
            return candidate;
        }

        private bool IsTaken(string name, T except)
        {
            foreach (T item in items)
            {
                if (item != except && string.Equals(item.Name, name, StringComparison.CurrentCultureIgnoreCase))
                {
                    return true;
                }
            }
            foreach (T item in customItems)
            {
                if (item != except && string.Equals(item.Name, name, StringComparison.CurrentCultureIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        private void OnChanged(T item)
        {
            if (Changed != null)
            {
                Changed(item);
            }
        }

        /// <summary>
        /// Writes the custom items. When the folder cannot be written the items stay for this run.
        /// </summary>
        private void Persist()
        {
            try
            {
                TitlerEnvironment.SaveConfiguration(configurationFile, customItems);
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
    }

    /// <summary>
    /// An item of a <see cref="Collection{T}"/>: a name and the preset it holds (its own copy).
    /// (Its name does not start with "Collection": the editor factory takes any type whose base
    /// type's name does for a collection.)
    /// As drag data it offers itself and its preset, each under the names of its type and of
    /// their base types.
    /// </summary>
    public abstract class PresetItem : ICollectionItem, IDataObject
    {
        [XmlAttribute]
        public string Name { get; set; }

        /// <summary>
        /// The preset: a Block, MetaTextEffect, StandardFilter or GradientProperty.
        /// </summary>
        protected internal abstract object Payload { get; }

        public override string ToString()
        {
            return Name ?? string.Empty;
        }

        private object Find(string format)
        {
            if (format == null)
            {
                return null;
            }
            if (IsOfType(this, format))
            {
                return this;
            }
            object payload = Payload;
            return IsOfType(payload, format) ? payload : null;
        }

        private static bool IsOfType(object value, string format)
        {
            for (Type type = value != null ? value.GetType() : null; type != null && type != typeof(object); type = type.BaseType)
            {
                if (type.FullName == format)
                {
                    return true;
                }
            }
            return false;
        }

        object IDataObject.GetData(string format, bool autoConvert)
        {
            return Find(format);
        }

        object IDataObject.GetData(string format)
        {
            return Find(format);
        }

        object IDataObject.GetData(Type format)
        {
            return format == null ? null : Find(format.FullName);
        }

        bool IDataObject.GetDataPresent(string format, bool autoConvert)
        {
            return Find(format) != null;
        }

        bool IDataObject.GetDataPresent(string format)
        {
            return Find(format) != null;
        }

        bool IDataObject.GetDataPresent(Type format)
        {
            return format != null && Find(format.FullName) != null;
        }

        string[] IDataObject.GetFormats(bool autoConvert)
        {
            List<string> formats = new List<string>();
            foreach (object value in new object[] { this, Payload })
            {
                for (Type type = value != null ? value.GetType() : null; type != null && type != typeof(object); type = type.BaseType)
                {
                    formats.Add(type.FullName);
                }
            }
            return formats.ToArray();
        }

        string[] IDataObject.GetFormats()
        {
            return ((IDataObject)this).GetFormats(true);
        }

        // The data of an item is fixed: what a drop target would store is ignored.
        void IDataObject.SetData(string format, bool autoConvert, object data)
        {
        }

        void IDataObject.SetData(string format, object data)
        {
        }

        void IDataObject.SetData(Type format, object data)
        {
        }

        void IDataObject.SetData(object data)
        {
        }
    }

    /// <summary>
    /// Drawing shared by the collections' previews.
    /// </summary>
    internal static class CollectionPreview
    {
        public static readonly Color Backdrop = Color.FromArgb(255, 88, 94, 102);

        public static string SampleText
        {
            get { return ResManager.GetDisplayString(typeof(CollectionPreview), "_Sample_Text"); }
        }

        /// <summary>
        /// The preview's rectangle, less a small margin.
        /// </summary>
        public static RectangleF GetArea(CanvasNode preview)
        {
            RectangleF area = preview.RectangleF;
            area.Inflate(-2, -2);
            return area;
        }

        public static void FillBackdrop(Graphics graphics, RectangleF area)
        {
            using (Brush brush = new SolidBrush(Backdrop))
            {
                graphics.FillRectangle(brush, area);
            }
        }

        /// <summary>
        /// A one-line text block in the default look.
        /// </summary>
        public static MetaTextNode CreateSampleNode()
        {
            MetaTextSpanProperties look = new MetaTextSpanProperties();
            return new MetaTextNode(new MetaTextSource(new MetaTextSpan(SampleText, look.FontFamily, look.FontStyle, look.FontWeight, look.EmSize)));
        }

        /// <summary>
        /// The block's box on the canvas as it stands (its transform applied).
        /// </summary>
        public static RectangleF GetCanvasBounds(MetaTextNode node)
        {
            node.ViewMatrix = new Matrix2D();
            Range horizontal = node.GetHorizontalExtent(true, false);
            Range vertical = node.GetVerticalExtent(TextVerticalExtent.TextVerticalExtentLine);
            Matrix2D matrix = node.CookedMatrix;
            PointD[] corners =
            {
                matrix.TransformPoint(new PointD(horizontal.Start, vertical.Start)),
                matrix.TransformPoint(new PointD(horizontal.End, vertical.Start)),
                matrix.TransformPoint(new PointD(horizontal.Start, vertical.End)),
                matrix.TransformPoint(new PointD(horizontal.End, vertical.End)),
            };
            double left = double.MaxValue;
            double top = double.MaxValue;
            double right = double.MinValue;
            double bottom = double.MinValue;
            foreach (PointD corner in corners)
            {
                left = Math.Min(left, corner.X);
                top = Math.Min(top, corner.Y);
                right = Math.Max(right, corner.X);
                bottom = Math.Max(bottom, corner.Y);
            }
            return RectangleF.FromLTRB((float)left, (float)top, (float)right, (float)bottom);
        }

        /// <summary>
        /// The matrix that centres bounds (canvas units) in area, scaled to fill the share fill of
        /// it; scale is the pixels per canvas unit.
        /// </summary>
        public static Matrix2D FitMatrix(RectangleF bounds, RectangleF area, double fill, out double scale)
        {
            double width = Math.Max(bounds.Width, 1e-3);
            double height = Math.Max(bounds.Height, 1e-3);
            scale = Math.Min(area.Width * fill / width, area.Height * fill / height);
            if (double.IsNaN(scale) || double.IsInfinity(scale) || scale <= 0)
            {
                scale = 1;
            }
            Matrix2D matrix = new Matrix2D(1, 0, 0, 1, area.X + area.Width / 2.0, area.Y + area.Height / 2.0);
            matrix.Multiply(new Matrix2D(scale, 0, 0, scale, 0, 0));
            matrix.Multiply(new Matrix2D(1, 0, 0, 1, -(bounds.X + bounds.Width / 2.0), -(bounds.Y + bounds.Height / 2.0)));
            return matrix;
        }

        /// <summary>
        /// Draws a text block with effects into area, fitted by its bounds, on the backdrop.
        /// </summary>
        public static void DrawText(Graphics graphics, RectangleF area, MetaTextNode node, RectangleF bounds, IList<StandardFilter> effects)
        {
            FillBackdrop(graphics, area);
            double scale;
            Matrix2D view = FitMatrix(bounds, area, 0.8, out scale);

            System.Drawing.Drawing2D.GraphicsState saved = graphics.Save();
            try
            {
                graphics.SetClip(area, CombineMode.Intersect);
                graphics.SmoothingMode = SmoothingMode.AntiAlias;
                Titler.DrawBlock(graphics, Rectangle.Round(area), node, view, effects, scale);
            }
            finally
            {
                graphics.Restore(saved);
            }
        }
    }
}
