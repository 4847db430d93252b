using CalsaVel.RaldaVo.TextGen.CoreGraphics;
using CalsaVel.RaldaVo.TextGen.CoreGraphics.NodeLibrary;
using CalsaVel.RaldaVo.TextGen.CoreUI;
using System.Collections.Generic;
using System;
using System.Globalization;

namespace CalsaVel.RaldaVo.TextGen.WidgetLibrary
{
	//  -----------------------------------------------------------------------
	/// <summary>
	/// Provides a widget that represents a node.
	/// </summary>
	//  -----------------------------------------------------------------------
	class NodeSymbol : Widget
	{
		public enum Shape
		{
			Ellipse,
			Box
		};

		public enum TextMode
		{
			Disabled,
			Internal,
			External
		};

		private Shape shape;
		private TextMode textMode;
		private Node node;
		private Editor editor;
		private int iid;
		private static int UniqueId;

		//  -------------------------------------------------------------------
		//  NodeSymbol  (constructor)
		/// <summary>
		/// Construct a node symbol instance.
		/// </summary>
		//  -------------------------------------------------------------------
		public NodeSymbol(Node node, Shape shape, TextMode textMode)
		{
			this.node = node;
			this.SymbolShape = shape;
			this.SymbolTextMode = textMode;

			UpdateText();

			MouseEnter 	+= NodeSymbol_MouseEnter;
			MouseLeave 	+= NodeSymbol_MouseLeave;
			Click 			+= NodeSymbol_Click;

			// Pre-increments the shared counter and keeps the new value, so the first symbol gets
			// 1 and each later one gets the next number; the value names this symbol's editor
			// below.
			iid = UniqueId = UniqueId+1;
		}

		//  -------------------------------------------------------------------
		//  NodeSymbolNode  (property)
		/// <summary>
		/// Gets or sets the node element associated with the node symbol.
		/// </summary>
		//  -------------------------------------------------------------------
		public Node NodeSymbolNode
		{
		  get { return node; }
		  set { node = value; }
		}

		//  -------------------------------------------------------------------
		//  NodeSymbol_Click
		/// <summary>
		/// Invoked as a result of the user clicking a node symbol.
		/// </summary>
		//  -------------------------------------------------------------------
		private void NodeSymbol_Click(Node hit, bool right)
		{
			// A second click on an open editor hides it rather than rebuilding it, so the editor
			// and its state are kept across toggles.
			if (editor != null && editor.Visible)
			{
				editor.Visible = false;
				ToggleActivationTags("active", false);
			}
			else if (node != null)
			{
				if (editor == null)
				{
					List<Widget> widgets = new List<Widget>();
					// The id uses the invariant culture so the per-instance suffix is plain digits
					// on every locale, e.g. "NodeSymbolNode_3".
					string id = "NodeSymbolNode_" + iid.ToString(CultureInfo.InvariantCulture);
					// The editor is bound to this symbol's "NodeSymbolNode" property, with the
					// node's runtime type, so it edits the node held here.
					StyleSheet.CreateWidgets(widgets, Root, -1, Factory.GetEditorType, this, node.GetType(), "NodeSymbolNode", id, string.Empty, true, editor_Changed);
					// Takes the first widget created as the editor; this cast and index assume the
					// style sheet produced at least one widget, an Editor.
					editor = (Editor)widgets[0];

					editor.Resize(440, 360);
					editor.Pin(40, 20);
					editor.Visible = true;
				}
				else
					editor.Visible = true;


				ToggleActivationTags("active", true);
			}
		}

		//  -------------------------------------------------------------------
		//  editor_Changed
		/// <summary>
		/// The hosted editor content changed.
		/// </summary>
		//  -------------------------------------------------------------------
		private void editor_Changed(Editor editor, Editor.ChangeDetails change)
		{
			try
			{
				node.Invalidate();

				// Only a defined change that alters peer data forces the editor to reread its
				// context and relayout; other edits just invalidate the node.
				if (change != Editor.ChangeDetails.Undefined)
				{
					if (change.PeerModifier)
					{
						if (this.editor != null)
						{
							this.editor.OnDataContextChange(true);
							this.editor.ApplyLayoutChange();

							WidgetHost host = (WidgetHost)this.editor.Host;
							// Rebuilding the layout can move keyboard focus, so focus is handed
							// back to the host afterwards.
							host.RestoreFocus();
						}
					}
				}
			}
			catch (Exception)
			{
			}
		}

		//  -------------------------------------------------------------------
		//  InputPinLocation  (property)
		/// <summary>
		/// Gets the pivot point for an incoming connection.
		/// </summary>
		//  -------------------------------------------------------------------
		public PointD InputPinLocation
		{
			get
			{
				// The 0.01 tolerance treats near-square sizes as square. Wider symbols take input
				// on the left edge, taller ones on the top edge, and square ones at the centre.
				if (Dimensions.Width > Dimensions.Height + 0.01)
					return PointD.FromXY(0, Dimensions.Height / 2);
				else if (Dimensions.Height > Dimensions.Width + 0.01)
					return PointD.FromXY(Dimensions.Width / 2, 0);

				return PointD.FromXY(Dimensions.Width / 2, Dimensions.Height / 2);
			}
		}

		//  -------------------------------------------------------------------
		//  OutputPinLocation  (property)
		/// <summary>
		/// Gets the pivot point for an outgoing connection.
		/// </summary>
		//  -------------------------------------------------------------------
		public PointD OutputPinLocation
		{
			get
			{
				// Mirrors the input pin: right edge for wide, bottom edge for tall, centre for
				// near-square, e.g. 100x40 gives (100, 20).
				if (Dimensions.Width > Dimensions.Height + 0.01)
					return PointD.FromXY(Dimensions.Width, Dimensions.Height / 2);
				else if (Dimensions.Height > Dimensions.Width + 0.01)
					return PointD.FromXY(Dimensions.Width / 2, Dimensions.Height);

				return PointD.FromXY(Dimensions.Width / 2, Dimensions.Height / 2);
			}
		}

		//  -------------------------------------------------------------------
		//  NodeSymbol_Draw
		/// <summary>
		/// Draws the node symbol node.
		/// </summary>
		//  -------------------------------------------------------------------
		private void NodeSymbol_Draw(GraphicsState gs)
		{
			ShapeNodeStyle style = new ShapeNodeStyle(System.Drawing.Color.FromArgb(128, 200, 200, 200), System.Drawing.Color.FromArgb(128, 0, 0, 0), 1.5f);

			using (System.Drawing.Brush brush = style.CreateFillBrush(this))
			{
				if (brush != null)
					gs.Graphics.FillEllipse(brush, RectangleF);
			}

			using (System.Drawing.Pen pen = style.CreateStroke(this))
			{
				if (pen != null)
					gs.Graphics.DrawEllipse(pen, RectangleF);
			}
		}

		//  -------------------------------------------------------------------
		//  SymbolShape  (property)
		/// <summary>
		/// Gets or sets the shape of the symbol.
		/// </summary>
		//  -------------------------------------------------------------------
		public Shape SymbolShape
		{
			get { return shape; }
			set
			{
				// Loading a skin replaces the visual tree, so text and activation tags set before
				// this call may need reapplying; the constructor sets the shape before the text
				// mode for this reason.
				switch (value)
				{
				case Shape.Ellipse: LoadSkin(this, "nodesimple.xml", "skin");
					break;
				// Any value other than Ellipse, including undefined enum values, falls back to the
				// box skin.
				case Shape.Box:
				default: LoadSkin(this, "nodesymbol.xml", "skin");
					break;
				}
				shape = value;
			}
		}

		//  -------------------------------------------------------------------
		//  SymbolTextMode  (property)
		/// <summary>
		/// Gets or sets the text mode of the node.
		/// </summary>
		//  -------------------------------------------------------------------
		public TextMode SymbolTextMode
		{
			get { return textMode; }
			set
			{
				textMode = value;
				switch (value)
				{
				case TextMode.Disabled:

					ToggleActivationTags("text.externaltext", false);
					break;

				case TextMode.External:

					ToggleActivationTags("text", false);
					ToggleActivationTags("externaltext", true);
					break;

				case TextMode.Internal:

					ToggleActivationTags("text", true);
					ToggleActivationTags("externaltext", false);
					break;
				}
			}
		}

		//  -------------------------------------------------------------------
		//  UpdateText
		/// <summary>
		/// Updates the text of the node symbol based on the content of the node.
		/// </summary>
		//  -------------------------------------------------------------------
		private void UpdateText()
		{
			string text = node.GetType().Name;

			// Appends the id on a second line only when it is non-empty, e.g. a node of type Foo
			// with id "a" shows "Foo\n(a)".
			if (node.Id != null && node.Id != string.Empty)
				text += "\n(" + node.Id + ")";

			// Both text nodes get the same string so switching text mode never needs a refresh; a
			// skin lacking either id is skipped.
			TextNode internalText = (TextNode)Skin.FindChildById("text");
			if (internalText != null)
				internalText.Text = text;

			TextNode externalText = (TextNode)Skin.FindChildById("externaltext");
			if (externalText != null)
				externalText.Text = text;
		}

		//  -------------------------------------------------------------------
		//  NodeSymbol_MouseEnter
		/// <summary>
		/// Mouse moved over the node symbol canvas node.
		/// </summary>
		//  -------------------------------------------------------------------
		private void NodeSymbol_MouseEnter(Node hit)
		{
			ToggleActivationTags("hover", true);
		}

		//  -------------------------------------------------------------------
		//  NodeSymbol_MouseLeave
		/// <summary>
		/// Mouse moved off the node symbol canvas node.
		/// </summary>
		//  -------------------------------------------------------------------
		private void NodeSymbol_MouseLeave()
		{
			ToggleActivationTags("hover", false);
		}
	}
}
