/*
 * Shows a row of thumbnails for a bound list of folder paths, file paths or images. When the data
 * context changes, Filmstrip clears earlier thumbs from the skin's client canvas and adds one
 * inlined Thumb per list item, sized by layout units. Each Thumb loads its own skin and shows a
 * folder icon, an image loaded from a file, or an in-memory Image. It also toggles a hover tag as
 * the mouse enters and leaves.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Windows.Forms;

using CalsaVel.RaldaVo.TextGen.CoreGraphics.NodeLibrary;
using CalsaVel.RaldaVo.TextGen.CorePrimitives;
using CalsaVel.RaldaVo.TextGen.CoreUI;

using Common = CalsaVel.RaldaVo.TextGen.CoreGraphics;
using Core   = CalsaVel.RaldaVo.TextGen.CorePrimitives;

namespace CalsaVel.RaldaVo.TextGen.WidgetLibrary
{
    public class Filmstrip : Editor
    {
        public Filmstrip()
            : base()
        {
            LoadSkin(this, "filmstrip.xml", "filmstrip");
        }

        /// <summary>
        /// Rebuilds only when there is a context and a non-empty binding.
        /// </summary>
        public override void OnDataContextChange(bool typechange)
        {
            object context = ActiveDataContext;

            if (context != null && String.Empty != Binding)
            {
                CanvasNode canvas = (CanvasNode) Skin.FindChildById("client");
                // Clearing by the image_ prefix drops the thumbs of the previous rebuild before
                // new ones are added.
                canvas.RemoveChildSequence("image_");

                // The bound value must be an ArrayList; a value of another type fails this cast.
                ArrayList list = (ArrayList) DataBinding.GetProperty(context, Binding);
                int index = 0;
                foreach (object obj in list)
                {
                    Thumb thumb = new Thumb("image_" + index.ToString(System.Globalization.CultureInfo.InvariantCulture), obj);
                    Common.Layout.LayoutRectangle r = new Common.Layout.LayoutRectangle();
                    r.Height = new Common.Layout.LayoutValue(1.0, Common.Layout.LayoutValue.UnitType.RATIO);
                    r.Width = new Common.Layout.LayoutValue(10.0, Common.Layout.LayoutValue.UnitType.EMS);
                    thumb.Visible = true;
                    thumb.Box.Inlined = true;
                    thumb.Box.ContentRectangle = r;
                    canvas.Add(thumb);
                }
            }
        }

        private class Thumb : Editor
        {
            /// <summary>
            /// A string naming a folder gets the folder SVG, a string naming an existing file is
            /// loaded by path, and a string naming neither leaves the skin unchanged. An Image is
            /// shown directly, and any other object, null included, throws.
            /// </summary>
            public Thumb(string id, object obj)
                : base()
            {
                LoadSkin(this, "imagethumb.xml", "thumbwindow");

                if (obj is string)
                {
                    string s = (string) obj;
                    if (Directory.Exists(s))
                    {
                        CanvasNode g = (CanvasNode) Skin.FindChildById("folder");
                        g.ImportSvg(new SvgImport("#folder2.svg"), this, true);
                    }
                    else if (File.Exists(s))
                    {
                        ImageNode image = (ImageNode) Skin.FindChildById("image");
                        image.ImagePath = s;
                        // AutoDispose is set only for an image the node loads itself from a path.
                        image.AutoDispose = true;
                    }
                }
                else if (obj is Image)
                {
                    ImageNode image = (ImageNode) Skin.FindChildById("image");
                    image.Image = (Image) obj;
                    // An Image passed in is left undisposed by the node, so its lifetime stays
                    // with the caller.
                    image.AutoDispose = false;
                }
                else
                {
                    throw new Exception("Unsupported/unimplemented object type " + obj.ToString());
                }

                MouseEnter += new Widget.MouseEnterHandler(Thumb_MouseEnter);
                MouseLeave += new Widget.MouseLeaveHandler(Thumb_MouseLeave);
            }

            /// <summary>
            /// Enter and leave flip the same "hover" activation tag on and off.
            /// </summary>
            private void Thumb_MouseEnter(Common.Node hit)
            {
                ToggleActivationTags("hover", true);
            }

            private void Thumb_MouseLeave()
            {
                ToggleActivationTags("hover", false);
            }
        }
    }
}
