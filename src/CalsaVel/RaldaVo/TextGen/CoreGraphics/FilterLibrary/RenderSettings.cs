using System;
using System.Drawing;

namespace CalsaVel.RaldaVo.TextGen.CoreGraphics.FilterLibrary
{
    /// <summary>
    /// How the canvas is shown in a view of Width x Height pixels. The canvas (text space) has its
    /// origin at the middle of the frame and Y running down; the frame is CanvasHeight units high
    /// and aspect * CanvasHeight wide. At zoom 1 a 16:9 frame fills the frame-fill share (the
    /// fourth constructor argument) of the view's height, or of its width when the view is
    /// narrower than 16:9; Zoom scales that, and Offset pans the canvas in canvas units.
    /// </summary>
    public class RenderSettings
    {
        /// <summary>
        /// Height of the frame in canvas units; em sizes are in the same units.
        /// </summary>
        public const double CanvasHeight = 20.0;

        private const double ReferenceAspect = 16.0 / 9.0;

        private readonly double frameFill;
        private PointD offset;

        /// <summary>
        /// width and height: the view in pixels. zoom: the starting zoom. frameFill: the share of
        /// the view that a 16:9 frame fills at zoom 1 (the rest is margin).
        /// </summary>
        public RenderSettings(double width, double height, double zoom, double frameFill)
        {
            Width = width;
            Height = height;
            Zoom = zoom;
            this.frameFill = frameFill;
            ZoomMin = 0.1;
            ZoomMax = 10.1;
            Background = Color.Black;
        }

        public double Width { get; set; }

        public double Height { get; set; }

        public double Zoom { get; set; }

        public double ZoomMin { get; set; }

        public double ZoomMax { get; set; }

        public Color Background { get; set; }

        /// <summary>
        /// Pan of the canvas in canvas units: (1, 0) moves the canvas one unit to the right.
        /// </summary>
        public PointD Offset
        {
            get { return offset; }
            set { offset = value; }
        }

        public double OffsetX
        {
            get { return offset.X; }
            set { offset.X = value; }
        }

        public double OffsetY
        {
            get { return offset.Y; }
            set { offset.Y = value; }
        }

        /// <summary>
        /// Pixels per canvas unit at the current zoom.
        /// </summary>
        public double UnitScaler
        {
            get { return Zoom * RestScale; }
        }

        /// <summary>
        /// Pixels per canvas unit at zoom 1.
        /// </summary>
        private double RestScale
        {
            get { return frameFill * Math.Min(Height, Width / ReferenceAspect) / CanvasHeight; }
        }

        /// <summary>
        /// Sets the zoom, bounded to ZoomMin..ZoomMax, keeping the canvas point under the view
        /// point (x, y) where it is. Returns false when the zoom does not change.
        /// </summary>
        public bool ZoomAbout(double x, double y, double zoom)
        {
            double newZoom = Math.Max(ZoomMin, Math.Min(ZoomMax, zoom));
            if (Math.Abs(newZoom - Zoom) < 1e-9 || RestScale <= 0)
            {
                return false;
            }
            double oldScale = UnitScaler;
            double newScale = newZoom * RestScale;
            double cx = x - Width / 2;
            double cy = y - Height / 2;
            offset.X += cx / newScale - cx / oldScale;
            offset.Y += cy / newScale - cy / oldScale;
            Zoom = newZoom;
            return true;
        }

        /// <summary>
        /// The matrix from canvas space to view pixels. With view false it is the resting view
        /// (zoom 1, no pan), which places the frame as the output image shows it.
        /// </summary>
        public Matrix2D CreateRenderingMatrix(bool view)
        {
            double scale = view ? UnitScaler : RestScale;
            Matrix2D m = new Matrix2D();
            m.Translate(Width / 2, Height / 2);
            m.Multiply(new Matrix2D(scale, 0, 0, scale, 0, 0));
            if (view)
            {
                m.Translate(offset.X, offset.Y);
            }
            return m;
        }

        /// <summary>
        /// The frame of the given aspect (width / height) in view pixels; with atRest true at zoom
        /// 1 and without pan.
        /// </summary>
        public RectangleF GetCanvasRectangle(double aspect, bool atRest)
        {
            Matrix2D m = CreateRenderingMatrix(!atRest);
            double halfWidth = aspect * CanvasHeight / 2;
            double halfHeight = CanvasHeight / 2;
            PointD topLeft = m.TransformPoint(new PointD(-halfWidth, -halfHeight));
            PointD bottomRight = m.TransformPoint(new PointD(halfWidth, halfHeight));
            return RectangleF.FromLTRB((float)topLeft.X, (float)topLeft.Y, (float)bottomRight.X, (float)bottomRight.Y);
        }

        public RenderSettings Clone()
        {
            return (RenderSettings)MemberwiseClone();
        }
    }
}
