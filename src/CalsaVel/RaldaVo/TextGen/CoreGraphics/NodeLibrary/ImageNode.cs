using System;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace CalsaVel.RaldaVo.TextGen.CoreGraphics.NodeLibrary
{
    /// <summary>
    /// Draws an image into RectfDst (the whole node when that is empty). The image is given directly
    /// or loaded from ImagePath; an auto-disposed image is disposed when it is replaced.
    /// </summary>
    public class ImageNode : CanvasNode
    {
        private Image image;
        private string imagePath;
        private Bitmap cache;

        public ImageNode()
        {
            InterpolationMode = InterpolationMode.Bilinear;
        }

        public Image Image
        {
            get { return image; }
            set
            {
                if (AutoDispose && image != null && image != value)
                {
                    image.Dispose();
                }
                image = value;
                DropCache();
                Invalidate();
            }
        }

        public string ImagePath
        {
            get { return imagePath; }
            set
            {
                imagePath = value;
                Image = Image.FromFile(value);
            }
        }

        public bool AutoDispose { get; set; }

        /// <summary>
        /// Keeps the image scaled to the last drawn size, so redrawing at that size does not scale again.
        /// </summary>
        public bool EnableSmartCache { get; set; }

        public InterpolationMode InterpolationMode { get; set; }

        public RectangleF RectfDst { get; set; }

        private void DropCache()
        {
            if (cache != null)
            {
                cache.Dispose();
                cache = null;
            }
        }

        public override void OnDraw(GraphicsState gs)
        {
            if (image == null)
            {
                return;
            }
            RectangleF dst = RectfDst.IsEmpty ? RectangleF : RectfDst;
            Size size = Size.Round(dst.Size);
            if (size.Width <= 0 || size.Height <= 0)
            {
                return;
            }
            if (!EnableSmartCache)
            {
                gs.Graphics.InterpolationMode = InterpolationMode;
                gs.Graphics.DrawImage(image, dst);
                return;
            }
            if (cache == null || cache.Size != size)
            {
                DropCache();
                cache = new Bitmap(size.Width, size.Height);
                using (Graphics g = Graphics.FromImage(cache))
                {
                    g.InterpolationMode = InterpolationMode;
                    g.DrawImage(image, new Rectangle(Point.Empty, size));
                }
            }
            gs.Graphics.DrawImageUnscaled(cache, (int)Math.Round(dst.X), (int)Math.Round(dst.Y));
        }
    }
}
