/*
 * Holds one CoreGraphics collection, fixed once constructed, alongside a settable CollectionEditor
 * field that starts null.
 */
using System.Collections.Generic;
using System.ComponentModel;

using ICollection = CalsaVel.RaldaVo.TextGen.CoreGraphics.ICollection;

namespace CalsaVel.RaldaVo.TextGen.WidgetLibrary
{
	internal class CollectionPalette
	{
		#region public fields

		public readonly ICollection	Collection;

		/// <summary>
		/// Not set by the constructor; callers assign it.
		/// </summary>
		public CollectionEditor		Editor;

		#endregion public fields
		#region public constructors

		public CollectionPalette(ICollection collection)
		{
			this.Collection = collection;
		}

		#endregion public constructors
	}
}
