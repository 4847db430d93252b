using System;
using System.Collections.Generic;
using System.Drawing;
using System.Xml.Serialization;
using System.Windows.Forms;

using CalsaVel.RaldaVo.TextGen.CoreGraphics;
using CalsaVel.RaldaVo.TextGen.CoreGraphics.NodeLibrary;

using CalsaVel.RaldaVo.TextGen.CorePrimitives;
using CalsaVel.RaldaVo.TextGen.CoreUI;

namespace CalsaVel.RaldaVo.TextGen.WidgetLibrary
{
    #region Check

    /// <summary>
    /// A control that has two states - checked and unchecked
    /// </summary>
    public class Check : Editor
    {
        private const string defaultUri = "#check.xml";

        private bool enabled;
        private bool hidden;

        private Dictionary<string, string> map;

        private string iconpath = string.Empty;
        private string iconMap = string.Empty;

        private bool changeOnMouseDown;

        /// <summary>
        /// Create new instance of Check
        /// </summary>
        /// <param name="stylesheet">Stylesheet instance</param>
        /// <param name="skin">Uri of skin to use</param>
        public Check(StyleSheet stylesheet, string skin)
            : base(stylesheet, (skin == null || skin == string.Empty) ? Check.defaultUri : skin)
        {
            //Capture some mouse/keyboard events
            this.MouseDown += new Widget.MouseDownHandler(Check_MouseDown);
            this.Click += new Widget.ClickHandler(Check_Click);
            this.KeyDown += new Widget.KeyHandler(Check_KeyDown);

            //Set desired behaviour
            this.Subhittest += new Widget.SubHittestHandler(Check_Subhittest);
            this.FocusChanged += new Widget.FocusHandler(Check_FocusChanged);

            // The field is still false here, so a new check always starts unchecked and has its
            // "unchecked" activation tag switched on.
            this.Enabled = enabled;
            this.TabStop = true;
            this.WantsDoubleClick = false;
            this.ReadProtectionChanged += new Widget.ReadProtectionChangeHandler(Check_ReadProtectionChanged);

        }

        /// <summary>
        /// Gets/Sets enabled state for checkbox
        /// </summary>
        public bool Enabled
        {
            get
            {
                return enabled;
            }
            set
            {
                // Exactly one of the "checked" and "unchecked" tags is active at a time, so the
                // skin shows one state; the value is reapplied even when unchanged.
                enabled = value;
                ToggleActivationTags("checked", value);
                ToggleActivationTags("unchecked", !value);
            }
        }

        /// <summary>
        /// Gets/Sets whether the widget is hidden or not.
        /// </summary>
        public bool Hidden
        {
            get
            {
                return hidden;
            }
            set
            {
                hidden = value;
            }
        }

        /// <summary>
        /// Determine whether the value changes on mouse down rather than click
        /// </summary>
        public bool ChangeOnMouseDown
        {
            get
            {
                return changeOnMouseDown;
            }
            set
            {
                changeOnMouseDown = value;
            }
        }

        /// <summary>
        /// Draw the check
        /// </summary>
        /// <param name="gs">Graphics state</param>
        /// <param name="skipTopMostChildren">True to skip the drawing of the top-most children</param>
        /// <param name="isometric">True if the current drawing is to acquire isometric boundaries</param>
        /// <param name="ixlevel">Instancing level to draw</param>
        /// <param name="separation">Instancing separation</param>
        public override void OnInnerDraw(GraphicsState gs, bool skipTopMostChildren, bool isometric, int ixlevel, float separation)
        {
            // A hidden check draws nothing, and the sub-hittest below also returns null, so it
            // cannot be clicked either.
            if (!hidden)
            {
                base.OnInnerDraw(gs, skipTopMostChildren, isometric, ixlevel, separation);
            }
        }

        /// <summary>
        /// Gets/Sets the skin text of the widget.
        /// </summary>
        public string Text
        {
            get
            {
                // The cast assumes any skin child with id "text" is a TextNode; a skin with no
                // such child yields an empty string.
                TextNode node = (TextNode)Skin.FindChildById("text");
                if (node == null)
                {
                    return string.Empty;
                }
                return node.Text;
            }
            set
            {
                TextNode node = (TextNode)Skin.FindChildById("text");
                if (node != null)
                {
                    CanvasNode textregion = (CanvasNode)Skin.FindChildById("textregion");
                    if (textregion != null)
                    {
                        // The text region is hidden for an empty string, so a check without a
                        // label takes up no label space.
                        textregion.Visible = value != string.Empty;
                    }
                    node.Text = value;
                }
            }
        }


        private void SetSvgIcon(string pathPattern, string context)
        {
            // Update the graphics based on the context.
            CanvasNode node = (CanvasNode)Skin.FindChildById("check_" + context);
            if (node != null)
            {
                // The map changes only the file name that is substituted; the node is still looked
                // up by the original state name.
                if (map != null && map.ContainsKey(context))
                {
                    context = map[context];
                }

                // Example: pattern "icons/?_id_.svg", state "hover", id "bold" gives
                // "icons/hoverbold.svg".
                string path = pathPattern.Replace("?", context);
                path = path.Replace("_id_", this.Id);
                SvgImport icon = new SvgImport(path);

                // A missing icon file leaves the skin graphic for that state as it was.
                if (icon.Exists(this))
                {
                    node.ImportSvg(icon, this, true);
                }
            }
        }

        /// <summary>
        /// Gets/Sets the icon path.  In the path, ? is replaced by the icon state and _id_ by the widget id.
        /// The states are def, hover, pressed, checked, checkglow, unchecked
        /// </summary>
        public string IconPath
        {
            get
            {
                return iconpath;
            }
            set
            {
                // Icons load only when the path changes, so set IconMap first; changing the map
                // afterwards does not reload icons already set.
                if (value != iconpath)
                {
                    iconpath = value;
                    SetSvgIcon(iconpath, "def");
                    SetSvgIcon(iconpath, "hover");
                    SetSvgIcon(iconpath, "pressed");
                    SetSvgIcon(iconpath, "checked");
                    SetSvgIcon(iconpath, "checkglow");
                    SetSvgIcon(iconpath, "unchecked");
                }
            }
        }


        /// <summary>
        /// Gets/Sets the icon map. The icon map consists of a sequence of state:name pairs which determine the names used in place of the states when loading icon paths.
        /// The pairs are separated by ';'
        /// </summary>
        public string IconMap
        {
            get
            {
                return iconMap;
            }
            set
            {
                if (map == null)
                {
                    map = new Dictionary<string, string>();
                }
                else
                {
                    map.Clear();
                }
                iconMap = value;

                // Example: "def: plain; hover:lit" maps def to plain and hover to lit; pieces
                // without exactly one ':' are skipped.
                String[] components = iconMap.Split(new char[] { ';' });

                foreach (String c in components)
                {
                    String[] kvpair = c.Split(new char[] { ':' });

                    if (kvpair.Length == 2)
                    {
                        // Add throws on a repeated state name such as "def:a;def:b", so each state
                        // may appear once.
                        map.Add(kvpair[0].Trim(), kvpair[1].Trim());
                    }
                }

            }
        }

        /// <summary>
        /// Draw "focus" rectangle around widget
        /// </summary>
        /// <param name="gs">Istance of Graphics State</param>
        protected override void DrawFocus(GraphicsState gs)
        {
            // The default focus rectangle is drawn only when the skin has no "focus" tag to show
            // focus itself.
            if (CountTagMatches("focus") == 0)
            {
                base.DrawFocus(gs);
            }
        }


        private void Check_FocusChanged(Node node, bool gained)
        {
            this.ToggleActivationTags("focus", gained);
        }

        /// <summary>
        /// Updates the widget when a binding has changed 
        /// </summary>
        /// <param name="binding">Qualified path of the binding that changed</param>
        /// <returns>Returns false</returns>
        public override bool ExternalUpdate(string binding)
        {
            return false;
        }

        private void Check_Click(Node hit, bool right)
        {
            if (ReadProtect)
            {
                return;
            }

            // With ChangeOnMouseDown set, the toggle has already happened in the mouse-down
            // handler, so the click must not toggle it back.
            if (!right && !changeOnMouseDown)
            {
                this.Enabled = !this.enabled;
                NotifyChange(ChangeDetails.Undefined);
            }
        }

        private void Check_MouseDown(Node hit, MouseState ms)
        {
            if (ReadProtect)
            {
                return;
            }
            if (changeOnMouseDown && ms.LeftButton)
            {
                this.Enabled = !this.enabled;
                NotifyChange(ChangeDetails.Undefined);
            }
        }

        private Node Check_Subhittest(Node subnode, bool dragDropTest)
        {
            if (hidden)
            {
                return null;
            }
            // A read-protected check returns itself instead of the sub node, so inner parts of the
            // skin show no hover or press feedback.
            if (ReadProtect)
            {
                return this;
            }
            return subnode;
        }

        private void Check_KeyDown(KeyEventArgs e)
        {
            if (ReadProtect)
            {
                return;
            }

            Keys k = e.KeyCode;
            if (k == Keys.Enter || k == Keys.Space)
            {
                Enabled = !Enabled;
                NotifyChange(ChangeDetails.Undefined);

                // Marking the key handled keeps Enter and Space from also reaching other handlers
                // after the toggle.
                e.Handled = true;
            }
        }

        private void Check_ReadProtectionChanged(bool readprotect)
        {
            ToggleActivationTags("readprotect", readprotect);
            if (readprotect)
            {
                // Read-protected checks are drawn at 40% opacity as a visual cue.
                Opacity = 0.4;
            }
            else
            {
                Opacity = 1;
            }
        }
    }

    #endregion
}
