namespace CalsaVel.RaldaVo.TextGen.CoreGraphics.NodeLibrary.MetaText
{
    /// <summary>
    /// What every level of a text block offers its editors: a text block, line, word or character.
    /// </summary>
    public interface IMetaTextNode
    {
        /// <summary>
        /// Maps the node's own space, before its EdTransform, to the view.
        /// </summary>
        Matrix2D ParentMatrix { get; }

        MetaTextGradientFill GradientFill { get; }

        /// <summary>
        /// A short text naming the node, e.g. for the title of its property sheet.
        /// </summary>
        string ContextDescription { get; }

        /// <summary>
        /// The untransformed horizontal extent in the node's own space. ignoreEmpty leaves
        /// white-space characters out of a line, word or block unless there is nothing else;
        /// lineSpace measures a character in the space of its line instead of its own.
        /// </summary>
        Range GetHorizontalExtent(bool ignoreEmpty, bool lineSpace);

        Range GetVerticalExtent(TextVerticalExtent extent);
    }
}
