/*
 * NodeView shows one Node by its display name. It creates a NodeView for every descendant of that
 * node, and all these views go into a single container as a flat list. Clicking, or pressing
 * Return or Space, toggles an editor built for the node's primary object through
 * StyleSheet.CreateWidgets and pinned to the right of the view. Editor changes invalidate the node
 * and may refresh the editor. Hover, press and active states are shown by toggling skin activation
 * tags.
 */
using Sony.RaldaVo.TextGen.CoreGraphics.NodeLibrary;

namespace Sony.RaldaVo.TextGen.WidgetLibrary
{
    using System.Diagnostics;
    using System.Windows.Forms; // Keys
    using Sony.RaldaVo.TextGen.CoreGraphics;
    using Sony.RaldaVo.TextGen.CoreUI;
    using System.Drawing;

    //
    // NodeView
    //
    public class NodeView : Widget
    {
        /// <summary>
        /// The skin is loaded first because Text and every tag toggle read it. TabStop lets the
        /// view take keyboard focus, so KeyDown can open the editor.
        /// </summary>
        public NodeView()
        {
            LoadSkin(this, "node.xml", "nodeviewskin");
            this.MouseDown += this.NodeView_MouseDown;
            this.MouseUp += this.NodeView_MouseUp;
            this.Click += this.NodeView_Click;
            this.MouseEnter += this.NodeView_MouseEnter;
            this.MouseLeave += this.NodeView_MouseLeave;
            this.KeyDown += new KeyHandler(NodeView_KeyDown);

            this.TabStop = true;
        }

        public Node NodeElement
        {
            get
            {
                return nodeElm;
            }
            set
            {
                // Child views are added to this view's parent, so the tree is a flat list of
                // siblings; the entries of an earlier node go first. Without a parent they are
                // added to this view.
                if (this.Parent != null)
                    ((CanvasNode)this.Parent).RemoveChildSequence("nodeView_");
                SetNodeElement(value, this.Parent ?? this);
            }
        }

        /// <summary>
        /// nodeElm is stored first because GetBestNodeName and BuildNodeView both read it. A null
        /// node detaches an existing editor's data, and BuildNodeView then hides the view.
        /// </summary>
        private void SetNodeElement(Node node, Node parent)
        {
            nodeElm = node;

            if (node == null && editor != null)
            {
                editor.DataContext = null;
            }

            Text = GetBestNodeName();
            BuildNodeView(parent);
        }

        /// <summary>
        /// Reads and writes the skin's text child. When the skin has none, the getter returns an
        /// empty string and the setter does nothing.
        /// </summary>
        public string Text
        {
            get
            {
                TextNode tn = (TextNode)Skin.FindChildById("text");
                if (tn != null)
                    return tn.Text;

                return string.Empty;
            }
            set
            {
                TextNode tn = (TextNode)Skin.FindChildById("text");
                if (tn != null)
                {
                    tn.Text = value;
                }
            }
        }

        /// <summary>
        /// Only the views of the node's direct children are affected, found in the flat list beside
        /// this view; the counter is never read.
        /// </summary>
        public void ShowHideChildren(bool show, bool recursive)
        {
            int iChildren = 0;

            foreach (Node node in (this.Parent ?? this).Children)
            {
                // A view whose node is null, or is not among this node's children, is skipped.
                // When recursive is set, each matched child searches the same flat sibling list
                // again for its own children.
                if (node is NodeView && nodeElm != null && nodeElm.Children.Contains(((NodeView)node).nodeElm))
                {
                    NodeView nvc = (NodeView)node;

                    nvc.Visible = show;
                    ++iChildren;

                    if (recursive)
                        nvc.ShowHideChildren(show, recursive);
                }
            }
        }

        protected override void DrawFocus(GraphicsState gs)
        {
            // draw an inset rectangle around us
            System.Drawing.RectangleF r = RectangleF;
            // Inflate adds 3 to each side, so a 100×20 rectangle becomes 106×26, with corner radii
            // of 13 (half the new height), giving rounded ends.
            r.Inflate(3, 3);
            RectangleNode palm = new RectangleNode();
            palm.Visible = true;
            palm.RectangleF = r;
            palm.XRadius = r.Height / 2;
            palm.YRadius = r.Height / 2;
            palm.Style = new ShapeNodeStyle(System.Drawing.Color.FromArgb(32, 89, 104, 130), System.Drawing.Color.FromArgb(168, 89, 104, 130), 0.5f);

            // A throwaway RectangleNode paints straight into gs without being added to the widget
            // tree.
            palm.OnDraw(gs);
        }

        /// <summary>
        /// DisplayName is preferred; if it is null or empty, the primary object's ToString is used
        /// instead, which throws when PrimaryObject is null. With no node the result is an empty
        /// string.
        /// </summary>
        private string GetBestNodeName()
        {
            string name = string.Empty;

            if (nodeElm != null)
            {
                name = nodeElm.DisplayName;

                if (name == null || name == string.Empty)
                {
                    name = nodeElm.PrimaryObject.ToString();
                }
            }
            return name;
        }

        private void BuildNodeView(Node parent)
        {
            // This clears nodeView_ entries held by this view itself; entries placed in another
            // parent are cleared by the NodeElement setter.
            RemoveChildSequence("nodeView_");

            if (nodeElm != null)
            {
                Visible = true;

                foreach (Node element in nodeElm.Children)
                {
                    NodeView nodeView = new NodeView();

                    // Each child view copies this view's content rectangle and margin.
                    nodeView.Box.ContentRectangle = this.Box.ContentRectangle;
                    nodeView.Box.Margin = this.Box.Margin;
                    // The child's SetNodeElement runs before the child is added, so its
                    // descendants reach parent first and are counted in the Id. For example, if
                    // parent holds only this view and the node has child A, which has child B, B's
                    // view gets nodeView_1 and A's view gets nodeView_2.
                    nodeView.SetNodeElement(element, parent);
                    nodeView.Id = "nodeView_" + parent.Children.Count;

                    parent.Add(nodeView);
                }
            }
            else
            {
                // Without a node the view hides itself, along with any editor already created.
                Visible = false;
                if (editor != null)
                {
                    editor.Visible = false;
                }
            }
        }

        private void NodeView_MouseDown(Sony.RaldaVo.TextGen.CoreGraphics.Node hit, Widget.MouseState ms)
        {
            if (ms.LeftButton)
            {
                ToggleActivationTags("pressed", true);
            }
        }

        private void NodeView_MouseUp()
        {
            ToggleActivationTags("pressed", false);
        }

        /// <summary>
        /// Calls to this method are left out of builds where DEBUG is not defined. Dropping the
        /// editor makes the next click build a new one.
        /// </summary>
        [Conditional("DEBUG")]
        private void forceReload()
        {
            if (editor != null)
            {
                this.RemoveChildById(editor.Id);
                editor = null;
            }
        }

        private void NodeView_Click(Node hit, bool right)
        {
            // Right clicks are ignored. Otherwise this works as a toggle: a visible editor is
            // hidden, and with a node the editor is created on first use or shown again.
            if (right) return;

            if (editor != null && editor.Visible)
            {
                editor.Visible = false;
                ToggleActivationTags("active", false);
            }
            else if (nodeElm != null)
            {
                if (editor == null)
                {
                    object o = nodeElm.PrimaryObject;
                    string id = nodeElm.Id;

                    // The editor is looked up afterwards by the Id editor_; if no child has that
                    // Id, the Autosize call throws. A null PrimaryObject would already throw at
                    // GetType.
                    StyleSheet.CreateWidgets(null, this, -1, Factory.GetEditorType, o, o.GetType(),
                                             string.Empty, id, string.Empty, true
                                             , editor_Changed, null);

                    editor = (Editor)this.FindChildById("editor_");
                    editor.Autosize(440);

                    // Pinned 8 units past the view's right edge; for example, a view 120 wide puts
                    // the editor at x 128.
                    editor.Pin((int)this.Dimensions.Width + 8, 0);
                }
                else
                {
                    editor.Visible = true;
                }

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

        /// <summary>
        /// Works like NodeSymbol's handler, but with nodeElm; if nodeElm is null, Invalidate throws
        /// and the catch absorbs it.
        /// </summary>
        private void editor_Changed(Editor editor, Editor.ChangeDetails change)
        {
            try
            {
                nodeElm.Invalidate();

                if (change != Editor.ChangeDetails.Undefined && change.PeerModifier && this.editor != null)
                {
                    this.editor.OnDataContextChange(true);

                    this.editor.ApplyLayoutChange();

                    WidgetHost host = (WidgetHost)this.editor.Host;
                    host.RestoreFocus();
                }
            }
            catch (System.Exception)
            {
            }
        }

        /// <summary>
        /// Return and Space act as a left click; the null hit is harmless because NodeView_Click
        /// does not read it.
        /// </summary>
        private void NodeView_KeyDown(KeyEventArgs e)
        {
            switch (e.KeyCode)
            {
                case Keys.Return:
                case Keys.Space:
                    NodeView_Click(null, false);
                    break;
            }
        }

        /// <summary>
        /// The displayed node; null hides the view and its editor.
        /// </summary>
        private Node nodeElm;
        /// <summary>
        /// Created on the first click and then reused; only forceReload discards it.
        /// </summary>
        private Editor editor;
    }
}
