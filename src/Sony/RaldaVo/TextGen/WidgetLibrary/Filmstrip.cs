/*
 * Shows the items of a bound ArrayList as a row of thumbnails. On every data context change,
 * OnDataContextChange removes the client's existing "image_" children and adds one inlined Thumb
 * per item, each with a fixed width of 10 pixels. Each Thumb loads its own skin and fills it
 * according to the item. A directory path shows a folder icon, an existing file path loads that
 * file as an image, and an Image object is shown directly. Hovering toggles the "hover" activation
 * tag.
 */
using System;
using System.Collections;
using System.Drawing;
using Sony.RaldaVo.TextGen.CoreUI;
using Sony.RaldaVo.TextGen.CoreGraphics.NodeLibrary;
using Sony.RaldaVo.TextGen.CoreGraphics;
using System.Windows.Forms;
using Sony.RaldaVo.TextGen.CoreGraphics.Layout;
using System.Resources;
using Sony.RaldaVo.TextGen.CorePrimitives;
using System.Reflection;
using System.IO;

namespace Sony.RaldaVo.TextGen.WidgetLibrary
{
    public class Filmstrip : Editor
    {
        public Filmstrip()
        {
            LoadSkin(this, "filmstrip.xml", "filmstrip");
        }
        public override void OnDataContextChange(bool typechange)
        {
            object dataContext = ActiveDataContext;

            // Nothing is rebuilt without a context or a binding. The binding must resolve to an
            // ArrayList, or the cast throws.
            if (dataContext != null && String.Empty != Binding)
            {
                CanvasNode client = (CanvasNode)Skin.FindChildById("client");
                // Earlier thumbnails are cleared by id prefix so that a rebuild does not stack new
                // thumbs beside the old ones.
                client.RemoveChildSequence("image_");
                ArrayList files = (ArrayList)DataBinding.GetProperty(dataContext, Binding);

                int i = 0;
                foreach (object file in files)
                {
                    Thumb thumb = new Thumb("image_"+i.ToString(System.Globalization.CultureInfo.InvariantCulture), file);
                    LayoutRectangle ltb = new LayoutRectangle();
                    ltb.Height = new LayoutValue(1.0, LayoutValue.UnitType.FractionWidth); // height as a proportion of the available width
                    ltb.Width = new LayoutValue(10, LayoutValue.UnitType.Pixels);
                    
                    thumb.Visible = true;
                    thumb.Box.Inlined = true;
                    thumb.Box.ContentRectangle = ltb;
                    client.Add(thumb);
                }
            }
        }

        class Thumb : Editor
        {
            public Thumb(string id, object obj)
            {
                LoadSkin(this, "imagethumb.xml", "thumbwindow");

                // A string that is neither an existing directory nor an existing file leaves the
                // skin empty. Any item that is neither a string nor an Image throws.
                if (obj is string)
                {
                    string filepath = (string)obj;

                    if (Directory.Exists(filepath))
                    {
                        CanvasNode node = (CanvasNode)Skin.FindChildById("folder");
                        node.ImportSvg(new SvgImport("#folder2.svg"), this, true);
                    }
                    else if (File.Exists(filepath))
                    {
                        ImageNode node = (ImageNode)Skin.FindChildById("image");
                        node.ImagePath = filepath;
                        // The node loaded this image from the path itself, so it disposes it. A
                        // passed-in Image is left for its owner to dispose.
                        node.AutoDispose = true;
                    }
                }
                else if (obj is Image)
                {
                    ImageNode node = (ImageNode)Skin.FindChildById("image");
                    node.Image = (Image)obj;
                    node.AutoDispose = false;   // we don't own the image
                }
                else
                {
                    throw new System.Exception("Unsupported/unimplemented object type " + obj.ToString());
                }

                // The hover tag is switched on entry and off on leave, so the skin can restyle the
                // thumb under the mouse.
                MouseEnter += new MouseEnterHandler(Thumb_MouseEnter);
                MouseLeave += new MouseLeaveHandler(Thumb_MouseLeave);
            }

            void Thumb_MouseEnter(Node hit)
            {
                ToggleActivationTags("hover", true);
            }

            void Thumb_MouseLeave()
            {
                ToggleActivationTags("hover", false);
            }
        }
    }
}
