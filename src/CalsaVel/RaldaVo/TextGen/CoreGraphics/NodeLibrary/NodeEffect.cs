namespace CalsaVel.RaldaVo.TextGen.CoreGraphics.NodeLibrary
{
    /// <summary>
    /// An effect on how a canvas node is drawn, found by name in <see cref="CanvasNode.Effects"/>;
    /// the "Opacity" effect's value multiplies the node's opacity.
    /// </summary>
    public class NodeEffect
    {
        public NodeEffect()
        {
            Value = 1;
        }

        public double Value { get; set; }
    }
}
