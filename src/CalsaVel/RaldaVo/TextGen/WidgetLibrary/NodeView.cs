/*
 * A widget that shows one node as a skinned label, mirrors the node's children as more NodeView
 * entries in the same flat parent, and opens an editor for the node's primary object. Setting
 * NodeElement clears the old child views, sets the label text, then builds one view per child,
 * each of which builds its own children in turn. A left click, Enter or Space toggles the editor,
 * which is created on the first use and then reused. The "pressed", "hover" and "active" tags
 * follow the mouse and the editor's state.
 */
using System;
using System.Diagnostics;

using System.Windows.Forms;
using System.Drawing;
using CalsaVel.RaldaVo.TextGen.CoreUI;
using CalsaVel.RaldaVo.TextGen.CoreGraphics;
using CalsaVel.RaldaVo.TextGen.CoreGraphics.NodeLibrary;

namespace CalsaVel.RaldaVo.TextGen.WidgetLibrary
{
	public class NodeView : Widget
	{
		/// <summary>
		/// The node shown; when it is null the view hides itself and its editor.
		/// </summary>
		private Node nodeElm;
		/// <summary>
		/// Created on the first click as a child of this view and kept, so later clicks only show
		/// or hide it.
		/// </summary>
		private Editor editor;

		public NodeView()
			: base()
		{
			LoadSkin(this, "node.xml", "nodeviewskin");

			MouseDown   += NodeView_MouseDown;
			MouseUp     += NodeView_MouseUp;
			Click       += NodeView_Click;
			MouseEnter  += NodeView_MouseEnter;
			MouseLeave  += NodeView_MouseLeave;
			KeyDown     += NodeView_KeyDown;

			TabStop = true;
		}

		public Node NodeElement
		{
			get { return nodeElm; }
			// Child views are added to the widget's parent, not to this widget, so the tree shows
			// as a flat list of siblings; the entries of an earlier node go first. A view not yet
			// added to a parent holds them itself.
			set
			{
				if (Parent != null)
					((CanvasNode)Parent).RemoveChildSequence("nodeView_");
				// Parent ?? this is the container that receives the new child views.
				SetNodeElement(value, Parent ?? this);
			}
		}

		private void SetNodeElement(Node node, Node parent)
		{
			nodeElm = node;

			// Detaches the open editor from the old data when the node is cleared.
			if (node == null && editor != null)
				editor.DataContext = null;

			Text = GetBestNodeName();
			BuildNodeView(parent);
		}

		public string Text
		{
			get
			{
				TextNode textNode = (TextNode)Skin.FindChildById("text");
				if (textNode != null)
					return textNode.Text;

				return string.Empty;
			}
			set
			{
				TextNode textNode = (TextNode)Skin.FindChildById("text");
				if (textNode != null)
					textNode.Text = value;
			}
		}

		/// <summary>
		/// With recursive true, each matching view scans the same sibling list again for its own
		/// node's children.
		/// </summary>
		public void ShowHideChildren(bool show, bool recursive)
		{
			// The child views stand in the flat list beside this view (see NodeElement); those of
			// this view show a child of this view's node.
			foreach (Node child in (Parent ?? this).Children)
			{
				if (child is NodeView && nodeElm != null && nodeElm.Children.Contains(((NodeView)child).nodeElm))
				{
					NodeView childView = (NodeView)child;
					childView.Visible = show;
					if (recursive)
						childView.ShowHideChildren(show, recursive);
				}
			}
		}

		protected override void DrawFocus(GraphicsState gs)
		{
			RectangleF rect = this.RectangleF;
			// For a 100 by 20 view the ring is 106 by 26, and the radius of 13 rounds its ends
			// fully.
			rect.Inflate(3, 3);
			RectangleNode r = new RectangleNode();
			r.Visible = true;
			r.RectangleF = rect;
			r.XRadius = rect.Height / 2;
			r.YRadius = rect.Height / 2;
			r.Style = new ShapeNodeStyle(System.Drawing.Color.FromArgb(32, 89, 104, 130), System.Drawing.Color.FromArgb(168, 89, 104, 130), 0.5f);
			r.OnDraw(gs);
		}

		/// <summary>
		/// Uses DisplayName, falls back to PrimaryObject.ToString() when that is null or empty, and
		/// gives an empty string when there is no node.
		/// </summary>
		private string GetBestNodeName()
		{
			string text = string.Empty;
			if (nodeElm != null)
			{
				text = nodeElm.DisplayName;
				if (text == null || string.Empty == text)
				{
					object elmObj = nodeElm.PrimaryObject;
					text = elmObj.ToString();
				}
			}

			return text;
		}

		private void BuildNodeView(Node parent)
		{
			RemoveChildSequence("nodeView_");

			if (nodeElm != null)
			{
				this.Visible = true;
				foreach (Node child in nodeElm.Children)
				{
					NodeView node = new NodeView();
					// Copies the size and margin so every child view matches this one.
					node.Box.ContentRectangle = this.Box.ContentRectangle;
					node.Box.Margin = this.Box.Margin;
					node.SetNodeElement(child, parent);
					// The id is taken after the recursive call, so the count already includes that
					// child's descendants; with 3 entries in parent the id is "nodeView_3".
					node.Id = "nodeView_" + parent.Children.Count.ToString();
					parent.Add(node);
				}
			}
			else
			{
				this.Visible = false;
				if (editor != null)
					editor.Visible = false;
			}
		}

		private void NodeView_MouseDown(Node hit, MouseState ms)
		{
			if (ms.LeftButton)
				ToggleActivationTags("pressed", true);
		}

		private void NodeView_MouseUp()
		{
			ToggleActivationTags("pressed", false);
		}

		[Conditional("DEBUG")]
		private void forceReload()
		{
			if (editor != null)
			{
				RemoveChildById(editor.Id);
				editor = null;
			}
		}


		private void NodeView_Click(Node hit, bool right)
		{
			// Right clicks do nothing.
			if (right)
				return;

			if (editor != null && editor.Visible)
			{
				editor.Visible = false;
				ToggleActivationTags("active", false);
			}
			else if (nodeElm != null)
			{
				if (editor == null)
				{
					object data = nodeElm.PrimaryObject;
					string instancename = this.nodeElm.Id;

					StyleSheet.CreateWidgets(null, this, -1, Factory.GetEditorType, data, data.GetType(), string.Empty, instancename, string.Empty, true, editor_Changed);
					// CreateWidgets adds the editor under this view, so it is fetched back by its
					// id.
					editor = (Editor)FindChildById("editor_");

					editor.Autosize(440);					
					// Places the editor 8 units to the right of the view.
					editor.Pin((int)Dimensions.Width+8, 0);					
				}
				else
					editor.Visible = true;

				ToggleActivationTags("active", true);
			}
		}

		private void NodeView_MouseEnter(Node hit)
		{
			ToggleActivationTags("hover", true);
		}

		private void NodeView_MouseLeave()
		{
			ToggleActivationTags("hover", false);
		}

		private void editor_Closed()
		{
			ToggleActivationTags("active", false);
		}


		private void editor_Changed(Editor editor, Editor.ChangeDetails change)
		{
			// Any exception from invalidating or refreshing is caught and dropped here.
			try
			{
				nodeElm.Invalidate();

				if (change != Editor.ChangeDetails.Undefined)
				{
					// Only a peer modification reloads the editor's data, relayouts it and
					// restores focus.
					if (change.PeerModifier)
					{
						if (this.editor != null)
						{
							this.editor.OnDataContextChange(true);
							this.editor.ApplyLayoutChange();

							WidgetHost host = (WidgetHost)this.editor.Host;
							host.RestoreFocus();
						}
					}

				}
			}
			catch (Exception)
			{

			}
		}


		private void NodeView_KeyDown(KeyEventArgs e)
		{
			Keys key = e.KeyCode;
			switch (key)
			{
			case Keys.Enter:
				// Enter and Space act as a left click with no hit node.
				NodeView_Click(null, false);
				break;
			case Keys.Space:
				NodeView_Click(null, false);
				break;
			default:
				return;
			}
		}
	}
}
