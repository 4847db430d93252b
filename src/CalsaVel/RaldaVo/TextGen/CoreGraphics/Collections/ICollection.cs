using CalsaVel.RaldaVo.TextGen.CoreGraphics.NodeLibrary;

namespace CalsaVel.RaldaVo.TextGen.CoreGraphics
{
    /// <summary>
    /// A palette of presets: built-in items and the user's own (custom) items, which can be
    /// renamed and deleted and are kept between runs.
    /// </summary>
    public interface ICollection
    {
        /// <summary>
        /// The palette's name as the user sees it.
        /// </summary>
        string Description { get; }

        /// <summary>
        /// Renames a custom item; false for a built-in or unknown item or an empty name.
        /// </summary>
        bool Rename(ICollectionItem item, string name);

        /// <summary>
        /// Deletes a custom item; false for a built-in or unknown item.
        /// </summary>
        bool Delete(ICollectionItem item);

        /// <summary>
        /// How long, in seconds, one run of the item's preview should last.
        /// </summary>
        double GetSuggestedPreviewDuration(ICollectionItem item);

        /// <summary>
        /// Draws a preview of the item into preview's rectangle (in the node's own space, as in its
        /// draw events) at time, the fraction 0..1 of the preview run.
        /// </summary>
        void DrawItem(GraphicsState gs, CanvasNode preview, ICollectionItem item, double time);
    }

    /// <summary>
    /// An item of an <see cref="ICollection"/>; its text (ToString) is its Name.
    /// </summary>
    public interface ICollectionItem
    {
        string Name { get; }
    }
}
