using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace CalsaVel.RaldaVo.TextGen.CoreGraphics
{
    /// <summary>
    /// What a node draws with: the target graphics of one paint pass, translated to the local space
    /// of the node being drawn, and stacks to set and restore the graphics' modes.
    /// </summary>
    public class GraphicsState
    {
        private readonly Graphics graphics;
        private readonly Stack<CompositingMode> compositing = new Stack<CompositingMode>();
        private readonly Stack<SmoothingMode> smoothing = new Stack<SmoothingMode>();
        private readonly Stack<Region> clips = new Stack<Region>();
        private readonly Stack<Matrix> transforms = new Stack<Matrix>();

        public GraphicsState(Graphics graphics)
        {
            this.graphics = graphics;
        }

        public Graphics Graphics
        {
            get { return graphics; }
        }

        /// <summary>
        /// World position of the origin of the space the graphics is translated to.
        /// </summary>
        internal PointF Origin { get; private set; }

        /// <summary>
        /// Translates the graphics to a node's local space; returns the origin to give back to
        /// <see cref="MoveOrigin"/> afterwards.
        /// </summary>
        internal PointF MoveOrigin(PointF origin)
        {
            PointF old = Origin;
            graphics.TranslateTransform(origin.X - old.X, origin.Y - old.Y);
            Origin = origin;
            return old;
        }

        /// <summary>
        /// The graphics' transform, to multiply further matrices into.
        /// </summary>
        public class TransformState
        {
            private readonly Graphics graphics;

            internal TransformState(Graphics graphics)
            {
                this.graphics = graphics;
            }

            /// <summary>
            /// Makes later drawing go through matrix first, then through the current transform.
            /// </summary>
            public void Multiply(Matrix2D matrix)
            {
                using (Matrix m = matrix.CreateStandardMatrix())
                {
                    graphics.MultiplyTransform(m, MatrixOrder.Prepend);
                }
            }
        }

        public TransformState Matrix
        {
            get { return new TransformState(graphics); }
        }

        /// <summary>
        /// Saves the transform, so what is multiplied into it afterwards is undone by
        /// <see cref="PopMatrix"/>.
        /// </summary>
        public void PushMatrix()
        {
            transforms.Push(graphics.Transform);
        }

        public void PopMatrix()
        {
            Matrix m = transforms.Pop();
            graphics.Transform = m;
            m.Dispose();
        }

        public void PushCompositingMode(CompositingMode mode)
        {
            compositing.Push(graphics.CompositingMode);
            graphics.CompositingMode = mode;
        }

        public void PopCompositingMode()
        {
            graphics.CompositingMode = compositing.Pop();
        }

        public void PushSmoothingMode(SmoothingMode mode)
        {
            smoothing.Push(graphics.SmoothingMode);
            graphics.SmoothingMode = mode;
        }

        public void PopSmoothingMode()
        {
            graphics.SmoothingMode = smoothing.Pop();
        }

        /// <summary>
        /// Saves the clip, so what is done to it afterwards is undone by <see cref="PopClipRegion"/>.
        /// </summary>
        public void PushClipRegion()
        {
            clips.Push(graphics.Clip);
        }

        public void PopClipRegion()
        {
            Region clip = clips.Pop();
            graphics.Clip = clip;
            clip.Dispose();
        }
    }
}
