using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Xml.Serialization;
using CalsaVel.RaldaVo.TextGen.CoreGraphics.NodeLibrary.MetaText;
using CalsaVel.RaldaVo.TextGen.CorePrimitives;

namespace CalsaVel.RaldaVo.TextGen.CoreGraphics.NodeLibrary
{
    /// <summary>
    /// A text block: its text as spans (TextSource), laid out into lines, words and characters,
    /// each with its own EdTransform. The block's own space runs Y down in text units (the units
    /// of the em size); x = 0 is the left edge of the widest line and y = 0 the top of the first
    /// line (its baseline is one ascent lower). EdTransform places that space on the canvas;
    /// CookedMatrix maps it on to the view (ViewMatrix).
    /// The matrices of a sub-node: its ParentMatrix is the CookedMatrix of the level above
    /// followed by the sub-node's layout place; its CookedMatrix adds its own EdTransform, about
    /// its own extent and scaled in by CascadingRenderStrength.
    /// Layout and matrices are recomputed when read after a change that the block sees (text,
    /// edits, layout properties, ViewMatrix); changes made in place to transforms or to the path
    /// take effect at UpdateSubNodeMatrices. The block serializes with its sub-nodes (their
    /// transforms and selection) and lays itself out again after being read back.
    /// </summary>
    [Serializable]
    public partial class MetaTextNode : IMetaTextNode
    {
        public enum LineAlignmentEnum
        {
            Left,
            Center,
            Right,
        }

        private MetaTextSource textSource;
        private readonly List<MetaTextLineNode> lines = new List<MetaTextLineNode>();
        private readonly List<MetaTextWordNode> words = new List<MetaTextWordNode>();
        private readonly List<MetaTextCharacterNode> characters = new List<MetaTextCharacterNode>();
        private MetaTextLineNode[] pendingLines;
        private string layoutText;
        private bool layoutDirty = true;
        private bool matricesDirty = true;

        private Matrix2D viewMatrix = new Matrix2D();
        private Matrix2D parentMatrix = new Matrix2D();
        private Matrix2D cookedMatrix = new Matrix2D();

        private bool verticalOrientation;
        private double lineSpacingScaler = 1.0;
        private LineAlignmentEnum lineAlignment = LineAlignmentEnum.Left;
        private double cascadingRenderStrength = 1.0;
        private List<FilterLibrary.StandardFilter> effects = new List<FilterLibrary.StandardFilter>();

        public MetaTextNode()
            : this(new MetaTextSource(new MetaTextSpan(string.Empty, new MetaTextSpanProperties())))
        {
        }

        public MetaTextNode(MetaTextSource source)
        {
            textSource = source;
            EdTransform = new EditableMatrix(EditableMatrix.CenterPosition.Root);
            Path = new MetaTextPath();
            GradientFill = new MetaTextGradientFill();
            Visible = true;
            Opacity = 1.0;
            OpacityAux = 1.0;
        }

        public MetaTextSource TextSource
        {
            get { return textSource; }
            set
            {
                textSource = value;
                Invalidate();
            }
        }

        public EditableMatrix EdTransform { get; set; }

        [Display("Path", 20, ActivationBinding = "Enabled")]
        public MetaTextPath Path { get; set; }

        [Display("Gradient", 21, ActivationBinding = "Enabled")]
        public MetaTextGradientFill GradientFill { get; set; }

        /// <summary>
        /// The effects drawn beneath the block's text, in order (the effects palette appends to it).
        /// </summary>
        [Display("Effects", 22)]
        public List<FilterLibrary.StandardFilter> Effects
        {
            get { return effects; }
            set { effects = value ?? new List<FilterLibrary.StandardFilter>(); }
        }

        public bool ShouldSerializeEffects()
        {
            return effects.Count > 0;
        }

        [XmlAttribute]
        [DefaultValue(false)]
        public bool Selected { get; set; }

        [XmlAttribute]
        [DefaultValue(true)]
        public bool Visible { get; set; }

        /// <summary>
        /// Upright characters on one em cells, for text that the block's rotation turns to run
        /// down the screen.
        /// </summary>
        [XmlAttribute]
        [DefaultValue(false)]
        [Display("Vertical", 3)]
        public bool VerticalOrientation
        {
            get { return verticalOrientation; }
            set
            {
                verticalOrientation = value;
                Invalidate();
            }
        }

        [XmlAttribute]
        [DefaultValue(1.0)]
        [Display("Line spacing", 2)]
        [Number(0.5, 3, 1)]
        public double LineSpacingScaler
        {
            get { return lineSpacingScaler; }
            set
            {
                lineSpacingScaler = value;
                Invalidate();
            }
        }

        [XmlAttribute]
        [DefaultValue(LineAlignmentEnum.Left)]
        [Display("Alignment", 1)]
        public LineAlignmentEnum LineAlignment
        {
            get { return lineAlignment; }
            set
            {
                lineAlignment = value;
                Invalidate();
            }
        }

        /// <summary>
        /// How much of the lines', words' and characters' transforms applies, from 0 (none: the
        /// text as laid out, as while typing) to 1 (all). The block's own transform always applies.
        /// </summary>
        [XmlAttribute]
        [DefaultValue(1.0)]
        public double CascadingRenderStrength
        {
            get { return cascadingRenderStrength; }
            set
            {
                cascadingRenderStrength = value;
                matricesDirty = true;
            }
        }

        [XmlAttribute]
        [DefaultValue(1.0)]
        [Display("Opacity", 4)]
        public double Opacity { get; set; }

        /// <summary>
        /// A second opacity factor that the editor animates (dimming the other blocks while one is
        /// edited); drawing uses Opacity * OpacityAux.
        /// </summary>
        [XmlAttribute]
        [DefaultValue(1.0)]
        public double OpacityAux { get; set; }

        [XmlIgnore]
        public List<MetaTextLineNode> Lines
        {
            get
            {
                EnsureLayout();
                return lines;
            }
        }

        /// <summary>
        /// Every word of the block, line after line.
        /// </summary>
        [XmlIgnore]
        public List<MetaTextWordNode> Words
        {
            get
            {
                EnsureLayout();
                return words;
            }
        }

        /// <summary>
        /// Every character of the block in text order.
        /// </summary>
        [XmlIgnore]
        public List<MetaTextCharacterNode> Characters
        {
            get
            {
                EnsureLayout();
                return characters;
            }
        }

        /// <summary>
        /// The lines in serialized form. Reading lays the block out; writing hands the sub-nodes
        /// read from a document to the next layout, which adopts them in order.
        /// </summary>
        [XmlArray("Lines")]
        [Browsable(false)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public MetaTextLineNode[] SerializedLines
        {
            get
            {
                EnsureLayout();
                return lines.ToArray();
            }
            set
            {
                pendingLines = value;
                Invalidate();
            }
        }

        /// <summary>
        /// The first line with a word that is not all white space, else the first line with any
        /// character, else the first line.
        /// </summary>
        [XmlIgnore]
        public MetaTextLineNode FirstNonEmptyLine
        {
            get
            {
                List<MetaTextLineNode> all = Lines;
                MetaTextLineNode line = all.Find(l => l.Words.Exists(w => !w.IsEmpty));
                if (line == null)
                {
                    line = all.Find(l => !l.IsEmpty);
                }
                return line ?? (all.Count > 0 ? all[0] : null);
            }
        }

        /// <summary>
        /// The number of selected lines.
        /// </summary>
        [XmlIgnore]
        public int SelectedChildren
        {
            get { return Lines.FindAll(l => l.Selected).Count; }
        }

        /// <summary>
        /// Maps the canvas to the view; the block's matrices follow it.
        /// </summary>
        [XmlIgnore]
        public Matrix2D ViewMatrix
        {
            get { return viewMatrix; }
            set
            {
                viewMatrix = value != null ? value.Clone() : new Matrix2D();
                matricesDirty = true;
            }
        }

        /// <summary>
        /// The view matrix: the block's space before its EdTransform is the canvas.
        /// </summary>
        [XmlIgnore]
        public Matrix2D ParentMatrix
        {
            get
            {
                EnsureMatrices();
                return parentMatrix;
            }
        }

        [XmlIgnore]
        public Matrix2D CookedMatrix
        {
            get
            {
                EnsureMatrices();
                return cookedMatrix;
            }
        }

        [XmlIgnore]
        public string ContextDescription
        {
            get
            {
                string text = TextSource.Text.Replace('\n', ' ').Trim();
                if (text.Length > 24)
                {
                    text = text.Substring(0, 24) + "...";
                }
                return "Text \"" + text + "\"";
            }
        }

        [EditorBrowsable(EditorBrowsableState.Never)]
        public bool ShouldSerializeGradientFill()
        {
            return GradientFill != null && !GradientFill.IsDefault;
        }

        /// <summary>
        /// The extent of the lines in the block's space; with ignoreEmpty white space counts only
        /// in a block that has nothing else. lineSpace has no meaning at this level.
        /// </summary>
        public Range GetHorizontalExtent(bool ignoreEmpty, bool lineSpace)
        {
            Range all = null;
            Range visible = null;
            foreach (MetaTextLineNode line in Lines)
            {
                if (line.IsEmpty)
                {
                    continue;
                }
                Range extent = MetaTextSubNode.MapRange(line.LineLayout, line.GetHorizontalExtent(ignoreEmpty, false),
                    line.GetVerticalExtent(TextVerticalExtent.Ascent), false);
                all = MetaTextSubNode.Union(all, extent);
                if (line.Words.Exists(w => !w.IsEmpty))
                {
                    visible = MetaTextSubNode.Union(visible, extent);
                }
            }
            Range result = ignoreEmpty && visible != null ? visible : all;
            return result ?? new Range(0, 0);
        }

        /// <summary>
        /// Ascent: from the top of the first line to the baseline of the last. Line: from the top
        /// of the first line to the bottom of the last.
        /// </summary>
        public Range GetVerticalExtent(TextVerticalExtent extent)
        {
            Range result = null;
            foreach (MetaTextLineNode line in Lines)
            {
                result = MetaTextSubNode.Union(result, MetaTextSubNode.MapRange(line.LineLayout, new Range(0, 0), line.GetVerticalExtent(extent), true));
            }
            return result ?? new Range(0, 0);
        }

        /// <summary>
        /// Lays the block out again and recomputes every matrix; call it after changing transforms,
        /// span properties or the path in place.
        /// </summary>
        public void UpdateSubNodeMatrices()
        {
            layoutDirty = true;
            EnsureMatrices();
        }

        /// <summary>
        /// A deep copy (through XML serialization), laid out anew; its sub-nodes get new edit keys.
        /// </summary>
        public MetaTextNode Clone()
        {
            XmlSerializer serializer = new XmlSerializer(typeof(MetaTextNode));
            using (MemoryStream stream = new MemoryStream())
            {
                serializer.Serialize(stream, this);
                stream.Position = 0;
                MetaTextNode copy = (MetaTextNode)serializer.Deserialize(stream);
                copy.ViewMatrix = viewMatrix;
                return copy;
            }
        }

        internal void Invalidate()
        {
            layoutDirty = true;
            matricesDirty = true;
        }

        internal void EnsureLayout()
        {
            if (layoutDirty)
            {
                Relayout(null, null);
            }
        }

        internal void EnsureMatrices()
        {
            EnsureLayout();
            if (matricesDirty)
            {
                ComputeMatrices();
            }
        }

        private void ComputeMatrices()
        {
            matricesDirty = false;
            parentMatrix = viewMatrix.Clone();
            cookedMatrix = viewMatrix.Clone();
            cookedMatrix.Multiply(EdTransform.GetMatrix(GetHorizontalExtent(true, false), GetVerticalExtent(TextVerticalExtent.Ascent), 1.0, false));

            double strength = cascadingRenderStrength;
            foreach (MetaTextLineNode line in lines)
            {
                Matrix2D lineParent = Compose(cookedMatrix, line.LineLayout);
                Matrix2D lineCooked = Compose(lineParent, line.EdTransform.GetMatrix(line.GetHorizontalExtent(true, false),
                    line.GetVerticalExtent(TextVerticalExtent.Ascent), strength, true));
                line.SetMatrices(lineParent, lineCooked);

                foreach (MetaTextWordNode word in line.Words)
                {
                    Matrix2D wordCooked = Compose(lineCooked, word.EdTransform.GetMatrix(word.GetHorizontalExtent(word.IsEmpty, false),
                        word.GetVerticalExtent(TextVerticalExtent.Ascent), strength, true));
                    word.SetMatrices(lineCooked.Clone(), wordCooked);

                    foreach (MetaTextCharacterNode character in word.Characters)
                    {
                        Matrix2D characterParent = Compose(wordCooked, character.LineLayout);
                        Matrix2D characterCooked = Compose(characterParent, character.EdTransform.GetMatrix(character.GetHorizontalExtent(true, false),
                            character.GetVerticalExtent(TextVerticalExtent.Ascent), strength, true));
                        character.SetMatrices(characterParent, characterCooked);
                    }
                }
            }
        }

        /// <summary>
        /// A new matrix that applies inner, then outer.
        /// </summary>
        private static Matrix2D Compose(Matrix2D outer, Matrix2D inner)
        {
            Matrix2D result = outer.Clone();
            result.Multiply(inner);
            return result;
        }
    }
}
