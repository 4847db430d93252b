using System;
using System.ComponentModel;
using System.Threading;
using System.Xml.Serialization;
using CalsaVel.RaldaVo.TextGen.CorePrimitives;

namespace CalsaVel.RaldaVo.TextGen.CoreGraphics.NodeLibrary.MetaText
{
    /// <summary>
    /// What lines, words and characters share: their place in the text, their own transform and
    /// the matrices the block computes for them. A sub-node keeps its identity across edits that do
    /// not remove it, so its transform (and any animation bound to it) stays with it.
    /// </summary>
    [Serializable]
    public abstract class MetaTextSubNode : IMetaTextNode
    {
        private static int lastEditKey;

        private Matrix2D cookedMatrix = new Matrix2D();
        private Matrix2D parentMatrix = new Matrix2D();

        protected MetaTextSubNode()
        {
            EditKey = Interlocked.Increment(ref lastEditKey);
            EdTransform = new EditableMatrix();
            GradientFill = new MetaTextGradientFill();
        }

        public EditableMatrix EdTransform { get; set; }

        [XmlAttribute]
        [DefaultValue(false)]
        public bool Selected { get; set; }

        [Display("Gradient", 10, ActivationBinding = "Enabled")]
        public MetaTextGradientFill GradientFill { get; set; }

        /// <summary>
        /// Position of the node's first character in the block's text.
        /// </summary>
        [XmlIgnore]
        public int TextSourceIndex { get; internal set; }

        /// <summary>
        /// A number, unique in the process and above zero, that names this sub-node while edits move
        /// it around (see MetaTextNode.EditContext).
        /// </summary>
        [XmlIgnore]
        public int EditKey { get; private set; }

        /// <summary>
        /// Maps the node's own space to the view: ParentMatrix followed by EdTransform.
        /// </summary>
        [XmlIgnore]
        public Matrix2D CookedMatrix
        {
            get
            {
                if (Owner != null)
                {
                    Owner.EnsureMatrices();
                }
                return cookedMatrix;
            }
        }

        [XmlIgnore]
        public Matrix2D ParentMatrix
        {
            get
            {
                if (Owner != null)
                {
                    Owner.EnsureMatrices();
                }
                return parentMatrix;
            }
        }

        [XmlIgnore]
        public abstract string ContextDescription { get; }

        /// <summary>
        /// The block the node belongs to.
        /// </summary>
        [XmlIgnore]
        internal MetaTextNode Owner { get; set; }

        public abstract Range GetHorizontalExtent(bool ignoreEmpty, bool lineSpace);

        public abstract Range GetVerticalExtent(TextVerticalExtent extent);

        [EditorBrowsable(EditorBrowsableState.Never)]
        public bool ShouldSerializeEdTransform()
        {
            return EdTransform != null && !EdTransform.IsDefault(EditableMatrix.CenterPosition.Root);
        }

        [EditorBrowsable(EditorBrowsableState.Never)]
        public bool ShouldSerializeGradientFill()
        {
            return GradientFill != null && !GradientFill.IsDefault;
        }

        internal void SetMatrices(Matrix2D parent, Matrix2D cooked)
        {
            parentMatrix = parent;
            cookedMatrix = cooked;
        }

        internal static Range Union(Range a, Range b)
        {
            if (a == null)
            {
                return b;
            }
            if (b == null)
            {
                return a;
            }
            double start = Math.Min(a.Start, b.Start);
            return new Range(start, Math.Max(a.End, b.End) - start);
        }

        /// <summary>
        /// The horizontal or vertical range of a box mapped through matrix.
        /// </summary>
        internal static Range MapRange(Matrix2D matrix, Range horizontal, Range vertical, bool vertically)
        {
            double min = double.MaxValue;
            double max = double.MinValue;
            foreach (double x in new[] { horizontal.Start, horizontal.End })
            {
                foreach (double y in new[] { vertical.Start, vertical.End })
                {
                    PointD p = matrix.TransformPoint(new PointD(x, y));
                    double v = vertically ? p.Y : p.X;
                    min = Math.Min(min, v);
                    max = Math.Max(max, v);
                }
            }
            return new Range(min, max - min);
        }
    }
}
