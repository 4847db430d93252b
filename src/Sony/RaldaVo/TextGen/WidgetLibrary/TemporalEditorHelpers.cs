/*
 * Finds the temporal editor that handles an edit for a node by walking up the node's parent chain,
 * then forwards edit operations or deselect-all to it. The search stops at the nearest ancestor,
 * or the node itself, that implements ITemporalEditor and is either marked as a root temporal
 * editor or is the given broadcaster node. Edit and DeselectAll throw when the walk reaches the
 * top without a match.
 */
using System;
using Sony.RaldaVo.TextGen.CoreUI;
using Sony.RaldaVo.TextGen.CoreGraphics;

namespace Sony.RaldaVo.TextGen.WidgetLibrary
{
    public class TemporalEditorHelpers
    {
        /// <summary>
        /// Recursive: each level checks the current node and then moves to its parent, returning
        /// null past the root. A null broadcaster means that only RootTemporalEditor can end the
        /// search.
        /// </summary>
        public static ITemporalEditor GetBroadcaster(Node current, Node broadcaster)
        {
            if (current is ITemporalEditor)
            {
                ITemporalEditor te = (ITemporalEditor)current;

                if (te.RootTemporalEditor || current == broadcaster)
                {
                    return (te);
                }
            }

            if (current.Parent != null)
            {
                return (GetBroadcaster(current.Parent, broadcaster));
            }

            return (null);
        }

        public static void Edit(Node source, Node broadcaster, TemporalEdit edit, EditStage editStage, double anchorT, ref double delta, ref double ydelta)
        {
            ITemporalEditor te = GetBroadcaster(source, broadcaster);

            if (te == null)
            {
                throw new Exception("broadcaster not found");
            }

            te.EditOperation(edit, editStage, anchorT, ref delta, ref ydelta);
        }

        /// <summary>
        /// Convenience overload for callers that do not need the adjusted deltas: the local copies
        /// are passed by ref, and any changes made by the editor are discarded.
        /// </summary>
        public static void Edit(Node source, Node broadcaster, TemporalEdit edit, EditStage editStage, double anchorT, double delta, double ydelta)
        {
            Edit(source, broadcaster, edit, editStage, anchorT, ref delta, ref ydelta);
        }

        public static void DeselectAll(Node source, Node broadcaster, object skip)
        {
            ITemporalEditor te = GetBroadcaster(source, broadcaster);

            if (te == null)
            {
                throw new Exception("broadcaster not found");
            }

            te.DeselectAll(skip);
        }
    }
}
