/*
 * Shows a modal popup for picking, renaming and deleting items of a collection and forwards
 * selections to a handler. ShowPalettePopup opens the popup and hooks the list editors' events to
 * static handlers, which act on the collection attached to the enclosing CollectionEditor. The
 * selection handler is a single static field, so each call replaces the one given before. Small
 * static helpers copy gradients and filters and find the editor that belongs to a label.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using CoreGraphics = CalsaVel.RaldaVo.TextGen.CoreGraphics;
using CalsaVel.RaldaVo.TextGen.CoreUI;

namespace CalsaVel.RaldaVo.TextGen.WidgetLibrary
{
	public class PaletteManager
	{
		public delegate	void		CollectionItemSelectedHandler(CoreGraphics.ICollectionItem item);
		public static	CollectionItemSelectedHandler	ItemSelected;

		private static Editor currentEditor = null;

		/// <summary>
		/// The popup is anchored one and a half label heights left of the label's right edge, at
		/// its vertical centre. For a label spanning 0..200 across and 10..30 down, that is (170,
		/// 20). A non-empty source replaces this point. With a null editor nothing opens and null
		/// is returned.
		/// </summary>
		public static CollectionEditor ShowPalettePopup(Editor editor, string name, CoreGraphics.ICollection collection, Widget label, Point source, CollectionItemSelectedHandler itemSelected)
		{
			RectangleF rect = label.RectangleF;
			PointF pos = new PointF(rect.Right-rect.Height*3f/2f, (rect.Top+rect.Bottom)/2);

			if(!source.IsEmpty)
				pos = source;

			CollectionEditor popup = null;
			
			if(null != editor)
			{
				currentEditor = editor;
				// Stored statically and read by CollectionEditor_ItemSelected, so the most recent
				// popup's handler receives selections.
				ItemSelected = itemSelected;
				popup = (CollectionEditor)Factory.PopupModalTypedEditor(name, typeof(CollectionEditor), collection, string.Empty, editor, label, pos, true, null, null);

				ListEditor itemEditor = popup.CustomListEditor;
				if(null != itemEditor)
				{
					itemEditor.DeleteItems += new ListEditor.DeleteHandler(CollectionEditor_DeleteItems);
					itemEditor.RenameItem += new ListEditor.RenameHandler(CollectionEditor_RenameItem);
					itemEditor.ItemSelected += new ListEditor.SelectedHandler(CollectionEditor_ItemSelected);
				}

				// The custom list and the main list both report selections through the same
				// handler.
				ListEditor colorEditor = popup.ListEditor;
				if(null != colorEditor)
					colorEditor.ItemSelected += new ListEditor.SelectedHandler(CollectionEditor_ItemSelected);
			}

			return popup;
		}

		private static void CollectionEditor_ItemSelected(ListEditor editor, object item)
		{
			if(null != ItemSelected)
				ItemSelected((CoreGraphics.ICollectionItem)item);
		}

		public static  void BeginRename(CollectionEditor collectionEditor, object item)
		{
			ListEditor itemEditor = collectionEditor.CustomListEditor;
			itemEditor.BeginRename(item);
		}

		/// <summary>
		/// Finds the enclosing CollectionEditor to reach the collection it edits, then renames the
		/// item there.
		/// </summary>
		private static void CollectionEditor_RenameItem(ListEditor editor, object item, string newName)
		{
			CollectionEditor o = (CollectionEditor)editor.GetParentOfType(typeof(CollectionEditor));
			CoreGraphics.ICollection collection = (CoreGraphics.ICollection)o.AttachedProperty;
			collection.Rename((CoreGraphics.ICollectionItem)item, newName);
		}

		/// <summary>
		/// Deletes each item from the collection attached to the enclosing CollectionEditor.
		/// </summary>
		private static void CollectionEditor_DeleteItems(ListEditor editor, List<object> itemsToDelete)
		{
			CollectionEditor o = (CollectionEditor)editor.GetParentOfType(typeof(CollectionEditor));
			CoreGraphics.ICollection collection = (CoreGraphics.ICollection)o.AttachedProperty;

			foreach(object item in itemsToDelete)
			{
				collection.Delete((CoreGraphics.ICollectionItem)item);
			}
		}

		public static void ApplyGradient(CoreGraphics.NodeLibrary.GradientProperty propertyDst, CoreGraphics.NodeLibrary.GradientProperty propertySrc)
		{
			// The points come from a clone of the source rather than from the source itself.
			propertyDst.Gradient.Points = ((CoreGraphics.NodeLibrary.GradientProperty)propertySrc.Clone()).Gradient.Points;
		}

		private static void AddFilterToList(CoreGraphics.FilterLibrary.StandardFilter filter, CalsaVel.RaldaVo.TextGen.CorePrimitives.DataBinding.GenericList glist)
		{
			// Appends a clone of the filter at the end of the list.
			glist.Insert(glist.Count, (CoreGraphics.FilterLibrary.StandardFilter)filter.Clone());
		}

		/// <summary>
		/// Maps a label id to its editor id in the parent skin's "client" node, e.g. "label_size"
		/// or "item_size" gives "editor_size". Other ids return null.
		/// </summary>
		public static Editor FindMatchingEditor(MetaObjectEditor parent, Label label)
		{
			CoreGraphics.NodeLibrary.CanvasNode client = (CoreGraphics.NodeLibrary.CanvasNode)parent.Skin.FindChildById("client");

			if(label.Id.StartsWith("label_"))
			{
				string edId = label.Id.Replace("label_", "editor_");
				return (Editor)client.FindChildById(edId);
			}
			else if(label.Id.StartsWith("item_"))
			{
				string edId = label.Id.Replace("item_", "editor_");
				return (Editor)client.FindChildById(edId);
			}
			return null;
		}
	}
}
