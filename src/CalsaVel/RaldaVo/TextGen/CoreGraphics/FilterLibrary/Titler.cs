using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Reflection;
using System.Xml.Serialization;
using CalsaVel.RaldaVo.TextGen.CoreGraphics.NodeLibrary;
using CalsaVel.RaldaVo.TextGen.CorePrimitives;
using GdiPixelFormat = System.Drawing.Imaging.PixelFormat;

namespace CalsaVel.RaldaVo.TextGen.CoreGraphics.FilterLibrary
{
    /// <summary>
    /// The titling document: its text blocks, the timeline that animates them (every row bound to
    /// this titler), and the editor's view of it. The whole document serializes to XML; the editor
    /// serializes it for undo and for rendering on the work queue's thread.
    /// </summary>
    [Serializable]
    public class Titler
    {
        /// <summary>
        /// Length in seconds of a new document's timeline.
        /// </summary>
        public const double DefaultDuration = 10;

        private Timeline animationTimeline;
        private List<MetaTextNode> metaTextNodes = new List<MetaTextNode>();
        private UserInterfaceSettings userInterfaceSettings = new UserInterfaceSettings();

        public Titler()
        {
            Timeline timeline = new Timeline();
            timeline.Range = DefaultDuration;
            AnimationTimeline = timeline;
        }

        /// <summary>
        /// May be null. Setting a timeline binds its rows to this titler (rows read back from XML
        /// have no data context of their own).
        /// </summary>
        public Timeline AnimationTimeline
        {
            get { return animationTimeline; }
            set
            {
                animationTimeline = value;
                if (animationTimeline != null)
                {
                    animationTimeline.RowContainer.DataContext = this;
                }
            }
        }

        /// <summary>
        /// The text blocks, drawn in this order (later blocks on top).
        /// </summary>
        public List<MetaTextNode> MetaTextNodes
        {
            get { return metaTextNodes; }
            set { metaTextNodes = value ?? new List<MetaTextNode>(); }
        }

        public UserInterfaceSettings UserInterfaceSettings
        {
            get { return userInterfaceSettings; }
            set { userInterfaceSettings = value ?? new UserInterfaceSettings(); }
        }

        /// <summary>
        /// Draws every visible text block, with its effects beneath it, over the image as the view
        /// of settings shows it (its zoom and pan; settings' size should be the image's). Blocks are
        /// drawn as they stand: animate them first with AnimationTimeline.UpdateTime.
        /// </summary>
        public void RenderTo(ImageLock image, RenderSettings settings)
        {
            if (image == null)
            {
                throw new ArgumentNullException("image");
            }
            if (settings == null)
            {
                throw new ArgumentNullException("settings");
            }

            Matrix2D view = settings.CreateRenderingMatrix(true);
            Rectangle area = new Rectangle(0, 0, image.Width, image.Height);
            using (Graphics graphics = Graphics.FromImage(image.Bitmap))
            {
                graphics.SmoothingMode = SmoothingMode.AntiAlias;
                foreach (MetaTextNode node in metaTextNodes)
                {
                    if (node != null)
                    {
                        DrawBlock(graphics, area, node, view, GetEffects(node), settings.UnitScaler);
                    }
                }
            }
        }

        /// <summary>
        /// The effects of a text block: its Effects list.
        /// </summary>
        internal static IList<StandardFilter> GetEffects(MetaTextNode node)
        {
            return node.Effects;
        }

        /// <summary>
        /// Draws a text block with its enabled effects beneath it. view maps the canvas to the
        /// graphics' coordinates; the effects are worked out in a layer covering area (graphics'
        /// coordinates), at pixelsPerUnit pixels per canvas unit.
        /// </summary>
        internal static void DrawBlock(Graphics graphics, Rectangle area, MetaTextNode node, Matrix2D view, IList<StandardFilter> effects, double pixelsPerUnit)
        {
            if (!node.Visible)
            {
                return;
            }

            List<StandardFilter> active = new List<StandardFilter>();
            if (effects != null)
            {
                foreach (StandardFilter effect in effects)
                {
                    if (effect != null && effect.Enabled)
                    {
                        active.Add(effect);
                    }
                }
            }
            if (active.Count == 0 || area.Width <= 0 || area.Height <= 0)
            {
                node.Draw(graphics, view);
                return;
            }

            using (Bitmap layer = new Bitmap(area.Width, area.Height, GdiPixelFormat.Format32bppArgb))
            {
                Matrix2D toLayer = new Matrix2D(1, 0, 0, 1, -area.X, -area.Y);
                toLayer.Multiply(view);
                using (Graphics layerGraphics = Graphics.FromImage(layer))
                {
                    layerGraphics.SmoothingMode = SmoothingMode.AntiAlias;
                    node.Draw(layerGraphics, toLayer);
                }

                // The first effect ends up lowest; the text goes over all of them.
                foreach (StandardFilter effect in active)
                {
                    effect.Render(graphics, layer, area.Location, pixelsPerUnit);
                }
                graphics.DrawImage(layer, area.X, area.Y, area.Width, area.Height);
            }
        }

        /// <summary>
        /// The editor's own settings, kept with the editor rather than with a document.
        /// </summary>
        [Serializable]
        public class Preferences
        {
            public Preferences()
            {
                SafeArea = 0.1;
                BackgroundColor = XmlColor.FromColor(Color.Black);
                FontFamily = "Arial";
                EmSize = 2;
            }

            /// <summary>
            /// The margin of the title-safe area on each edge, as a fraction of the frame.
            /// </summary>
            [Display("Safe area", 0, Category = "_Preferences")]
            [Number(0, 0.25, 0.1, DisplayScaler = 100)]
            public double SafeArea { get; set; }

            [Display("Background", 1, Category = "_Preferences")]
            public XmlColor BackgroundColor { get; set; }

            [Display("Lock aspect", 2, Category = "_Preferences")]
            public bool LockAspect { get; set; }

            /// <summary>
            /// Font family of new text blocks.
            /// </summary>
            [Display("Font", 3, Category = "_Preferences")]
            public string FontFamily { get; set; }

            /// <summary>
            /// Size of new text blocks, in canvas units (the frame is RenderSettings.CanvasHeight
            /// units high).
            /// </summary>
            [Display("Font size", 4, Category = "_Preferences")]
            [Number(0.25, 10, 2)]
            public double EmSize { get; set; }

            /// <summary>
            /// Where the user left the splitter between the preview and the timeline, in pixels
            /// from its place in the skin.
            /// </summary>
            public double SplitterOffset { get; set; }
        }
    }

    /// <summary>
    /// How the editor last showed a document, saved with it so that it opens the same way.
    /// </summary>
    [Serializable]
    public class UserInterfaceSettings
    {
        public UserInterfaceSettings()
        {
            TimelineView = new Range(0, 1);
            ViewZoom = 1;
            ActiveSubPane = string.Empty;
        }

        /// <summary>
        /// The part of the timeline in view, as fractions of its length.
        /// </summary>
        public Range TimelineView { get; set; }

        public double TimelineVerticalScroll { get; set; }

        /// <summary>
        /// Pan of the preview in canvas units (RenderSettings.Offset).
        /// </summary>
        public PointD ViewOffset { get; set; }

        public double ViewZoom { get; set; }

        /// <summary>
        /// The property page that was showing.
        /// </summary>
        public string ActiveSubPane { get; set; }
    }
}
