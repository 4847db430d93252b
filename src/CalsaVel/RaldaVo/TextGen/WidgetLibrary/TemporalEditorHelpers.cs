/*
 * Routes temporal edit and deselect requests from a node to the ITemporalEditor that should handle
 * them, found by walking up the parent chain.
 */
using System;

using CalsaVel.RaldaVo.TextGen.CoreGraphics;

namespace CalsaVel.RaldaVo.TextGen.WidgetLibrary
{
	public class TemporalEditorHelpers
	{
		/// <summary>
		/// Checks current, then each ancestor in turn, and returns the first ITemporalEditor that
		/// is either marked as root or is the given broadcaster node itself. Returns null once the
		/// top of the chain is passed.
		/// </summary>
		public static ITemporalEditor GetBroadcaster(Node current, Node broadcaster)
		{
			if (current is ITemporalEditor)
			{
				ITemporalEditor t = current as ITemporalEditor;
				if (t.RootTemporalEditor || ReferenceEquals(broadcaster, current))
					return t;
			}
			if (current.Parent != null)
				return GetBroadcaster(current.Parent, broadcaster);
			return null;
		}

		public static void Edit(Node source, Node broadcaster, TemporalEdit edit, EditStage editStage, double anchorT, ref double delta, ref double ydelta)
		{
			// Throws when no editor is found on the path; DeselectAll does the same.
			ITemporalEditor t = GetBroadcaster(source, broadcaster);
			if (t == null)
				throw new Exception("broadcaster not found");
			t.EditOperation(edit, editStage, anchorT, ref delta, ref ydelta);
		}

		/// <summary>
		/// In this overload the deltas the editor adjusts are discarded.
		/// </summary>
		public static void Edit(Node source, Node broadcaster, TemporalEdit edit, EditStage editStage, double anchorT, double delta, double ydelta)
		{
			TemporalEditorHelpers.Edit(source, broadcaster, edit, editStage, anchorT, ref delta, ref ydelta);
		}

		public static void DeselectAll(Node source, Node broadcaster, object skip)
		{
			ITemporalEditor t = GetBroadcaster(source, broadcaster);
			if (t == null)
				throw new Exception("broadcaster not found");
			t.DeselectAll(skip);
		}
	}
}
