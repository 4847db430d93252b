/*
 * Gives the transform editor a fallback skin, event wiring, arrow-key nudging and its view and
 * selection properties. The constructor hooks layout, hit-test, click, drag and key handlers in
 * one place. Key presses go to the enclosing MetaTextDirectEditor first, and only keys it leaves
 * unhandled are used here. The setters for ViewMatrix and ReferenceBoundingBox re-run the skin
 * layout so the handles follow the new values. Selected and IndirectlySelected change the skin's
 * graphics only through activation tags.
 */
using System.Drawing;
using Sony.RaldaVo.TextGen.CoreGraphics;
using Sony.RaldaVo.TextGen.CoreUI;
using Sony.RaldaVo.TextGen.CoreGraphics.NodeLibrary;
using Sony.RaldaVo.TextGen.CoreGraphics.Layout;
using PropertyPair = Sony.RaldaVo.TextGen.CoreUI.Data.Property<string, string>;

namespace Sony.RaldaVo.TextGen.WidgetLibrary
{
	public partial class MetaTextDirectEditor
	{
		public partial class TransformEditor : Editor
		{
			private EditableMatrix edmtxDrag = null;
			private double rotationDrag = 0;

			private Matrix2D viewMatrix = new Matrix2D();
			private RectangleF referenceBoundingBox = new RectangleF(0, 0, 1, 1);

			private bool negateCenterOffset = false;
			private bool selected = false;
			private bool indirectlySelected = false;

			private PointD dragCenter = new PointD(0, 0);
			private Node dragItem = null;
			private bool constrain = false;

			private bool showGradientHandles = false;
			private bool lockAspect = false;
			private bool lockAspectByDefault = false;
			private ClickNotifier clickNotifier;
			private ClickNotifier doubleClickNotifier;
			private ChangeHandler changeNotifier = null;

			/// <summary>
			/// A null or empty skin name falls back to "#transform.xml".
			/// </summary>
			public TransformEditor(StyleSheet stylesheet, string skin) : base(stylesheet, (skin == null || skin == string.Empty) ? "#transform.xml" : skin)
			{
				TabStop = true;
				this.DynamicLayout += TransformEditor_DynamicLayout;
				this.Hittest += TransformEditor_Hittest;
				this.ClickEx += TransformEditor_ClickEx;
				this.DoubleClick += TransformEditor_DoubleClick;
				this.BeginDrag += TransformEditor_BeginDrag;
				this.Drag += TransformEditor_Drag;
				this.EndDrag += TransformEditor_EndDrag;
				this.KeyDown += TransformEditor_KeyDown;
			}

			private void TransformEditor_KeyDown(System.Windows.Forms.KeyEventArgs e)
			{
				// If there is no MetaTextDirectEditor ancestor, this method handles no keys at
				// all, arrows included.
				MetaTextDirectEditor host = (MetaTextDirectEditor)GetParentOfType(typeof(MetaTextDirectEditor));
				if (host != null)
				{
					// Pass to the container first, which in this case should be the host
					host.OnKeyDown(e);
					// Stopping here gives the host's shortcuts priority over the arrow-key nudges
					// below.
					if (e.Handled)
						return;

					// Otherwise, respond to any events handled in the transform editor
					switch (e.KeyCode)
					{
						// Each arrow key passes a unit step to TransformEditor_Move, with Up
						// giving +1 on y and Down giving -1, and marks the event handled so
						// nothing else acts on it.
						case System.Windows.Forms.Keys.Up:
							this.TransformEditor_Move(0, 1);
							e.Handled  = true;
							break;
						case System.Windows.Forms.Keys.Down:
							this.TransformEditor_Move(0, -1);
							e.Handled = true;
							break;
						case System.Windows.Forms.Keys.Left:
							this.TransformEditor_Move(-1, 0);
							e.Handled = true;
							break;
						case System.Windows.Forms.Keys.Right:
							this.TransformEditor_Move(1, 0);
							e.Handled = true;
							break;
					}
				}
			}

			public RectangleF ReferenceBoundingBox
			{
				get
				{
					return referenceBoundingBox;
				}
				set
				{
					referenceBoundingBox = value;
					// Changing the reference box changes where the handles sit, so the skin layout
					// is re-run.
					Skin.ApplyLayoutChange();
				}
			}

			public bool LockAspectByDefault
			{
				get
				{
					return lockAspectByDefault;
				}
				set
				{
					// Only the flag is stored here; nothing is laid out again.
					lockAspectByDefault = value;
				}
			}

			public bool NegateCenterOffset
			{
				get
				{
					return negateCenterOffset;
				}
				set
				{
					negateCenterOffset = value;
				}
			}

			public Matrix2D ViewMatrix
			{
				get
				{
					return viewMatrix;
				}
				set
				{
					viewMatrix = value;
					// Transform has to be recalculated when the view matrix changes
					Skin.ApplyLayoutChange();
				}
			}

			public bool Selected
			{
				get
				{
					return selected;
				}
				set
				{
					// The change check means setting the current value again does not toggle the
					// "selected" tags a second time.
					if (selected != value)
					{
						selected = value;
						// Toggle selected graphic elements
						ToggleActivationTags("selected", value);
					}
				}
			}

			public bool IndirectlySelected
			{
				get
				{
					return indirectlySelected;
				}
				set
				{
					if (indirectlySelected != value)
					{
						indirectlySelected = value;
						// Toggle selected graphic elements
						ToggleActivationTags("indirectlyselected", value);
					}
				}
			}
		}
	}
}
