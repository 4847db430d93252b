using System.Drawing;

namespace CalsaVel.RaldaVo.TextGen.CoreGraphics
{
    /// <summary>
    /// What a node draws with: the target graphics of one paint pass.
    /// </summary>
    public class GraphicsState
    {
        private readonly Graphics graphics;

        public GraphicsState(Graphics graphics)
        {
            this.graphics = graphics;
        }

        public Graphics Graphics
        {
            get { return graphics; }
        }
    }
}
