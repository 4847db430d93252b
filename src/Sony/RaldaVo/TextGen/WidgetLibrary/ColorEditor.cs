/*
 * Holds a color being edited as an RGB or HSV triplet plus a separate alpha, and provides an
 * editor widget for XmlColor or XmlColorFloat properties. ColorEditState converts between its
 * current color space and XmlColorFloat, always going through RGB. ColorEditor shows a text field
 * bound to its own _color property and a color swatch. Clicking the swatch opens a modal popup
 * over its ColorEditState. Each change, whether typed, picked or external, is written to the bound
 * property. SynchronizeDisplay then refreshes the text and swatch, and the ColorEditState is
 * reloaded so the popup starts from the current value.
 */
using System;
using System.Text;
using System.Drawing;
using Sony.RaldaVo.TextGen.CorePrimitives;
using Sony.RaldaVo.TextGen.CoreUI;
using Sony.RaldaVo.TextGen.CoreGraphics;
using Sony.RaldaVo.TextGen.CoreGraphics.NodeLibrary;

namespace Sony.RaldaVo.TextGen.WidgetLibrary
{
    /// <summary>
    /// Model edited by the popup. Its color space can be switched without changing the color, and
    /// its value is read and written as XmlColorFloat.
    /// </summary>
    public class ColorEditState
    {
        public enum ColorSpace
        {
            [DisplayAttribute( "_RGB", 0x00000000 )]
            RGB,
            [DisplayAttribute( "_HSV", 0x00000001 )]
            HSV
        }

        /// <summary>
        /// The triplet's meaning depends on ColorSpace. The converter reads and writes triplets in
        /// the order H,S,V or R,G,B.
        /// </summary>
        public interface IColorValue
        {
            ColorSpaceConverter.ColorSpace ColorSpace
            {
                get;
            }
            void GenerateGradient( string component, Color[] gradient );
            void GetTriplet( out float c0, out float c1, out float c2 );
            void SetTriplet( float c0, float c1, float c2 );
        }

        /// <summary>
        /// Hue is stored in degrees and saturation and value as 0 to 1 fractions, the ranges
        /// GenerateGradient sweeps over.
        /// </summary>
        public class HSV : IColorValue
        {
            double h;
            double s;
            double v;

            [NumberAttribute( 0.0, 360.0, 0.0, 0.0, 1.0, NumberAttribute.NumericCategory.FullRange )]
            [PeerModifierAttribute( InvalidateOnly=true )]
            [DisplayAttribute( "_Hue", 0x00000000 )]
            public double Hue
            {
                get
                {
                    return h;
                }
                set
                {
                    h = value;
                }
            }

            [NumberAttribute( 0.0, 1.0, 0.0, 0.0, 100.0, NumberAttribute.NumericCategory.FullRange )]
            [PeerModifierAttribute( InvalidateOnly=true )]
            [DisplayAttribute( "_Saturation", 0x00000001 )]
            public double Saturation
            {
                get
                {
                    return s;
                }
                set
                {
                    s = value;
                }
            }

            [PeerModifierAttribute( InvalidateOnly=true )]
            [NumberAttribute( 0.0, 1.0, 0.0, 0.0, 100.0, NumberAttribute.NumericCategory.FullRange )]
            [DisplayAttribute( "_Value", 0x00000002 )]
            public double Value
            {
                get
                {
                    return v;
                }
                set
                {
                    v = value;
                }
            }

            public HSV( double h, double s, double v )
            {
                this.h = h;
                this.s = s;
                this.v = v;
            }

            public HSV()
            {
                // Default object
            }

            public ColorSpaceConverter.ColorSpace ColorSpace
            {
                get
                {
                    return ColorSpaceConverter.ColorSpace.HSV;
                }
            }

            public void GetTriplet( out float c0, out float c1, out float c2 )
            {
                c0 = (float)h;
                c1 = (float)s;
                c2 = (float)v;
            }

            public void SetTriplet( float c0, float c1, float c2 )
            {
                h = c0;
                s = c1;
                v = c2;
            }

            /// <summary>
            /// Fills the array with opaque colors that vary only the named component and keep the
            /// other two at their current values. For example, with 5 slots and "Hue", the ratios
            /// 0, 0.25, 0.5, 0.75 and 1 give hues 0, 90, 180, 270 and 360. Any other component name
            /// fills every slot with the current color.
            /// </summary>
            public void GenerateGradient( string component, Color[] gradient )
            {
                int count = gradient.Length;
                bool hue = component == "Hue";
                bool saturation = component == "Saturation";
                bool value = component == "Value";

                ColorSpaceConverter converter = new ColorSpaceConverter( ColorSpaceConverter.ColorSpace.HSV, ColorSpaceConverter.ColorSpace.RGB );

                for (int n=0; n < count; ++n)
                {
                    float ratio = (float)n / (float)(count - 1);

                    float h1 = hue ? (ratio * 360.0f) : (float)h;
                    float s1 = saturation ? ratio : (float)s;
                    float v1 = value ? ratio : (float)v;
                    float rf, gf, bf;

                    // The swept HSV triplet is converted to RGB because XmlColorFloat.FromArgb
                    // takes RGB channels.
                    converter.Convert( h1, s1, v1, out rf, out gf, out bf );
                    gradient[n] = XmlColorFloat.FromArgb( 1.0f, rf, gf, bf ).Color;
                }
            }
        }
        /// <summary>
        /// RGB color space object
        /// </summary>
        public class RGB : IColorValue
        {
            double r;
            double g;
            double b;

            [DisplayAttribute( "_Red", 0x00000000 )]
            [PeerModifierAttribute( InvalidateOnly=true )]
            [NumberAttribute( 0.0, 1.0, 0.0, 0.0, 255.0, NumberAttribute.NumericCategory.FullRange )]
            public double Red
            {
                get
                {
                    return r;
                }
                set
                {
                    r = value;
                }
            }

            [NumberAttribute( 0.0, 1.0, 0.0, 0.0, 255.0, NumberAttribute.NumericCategory.FullRange )]
            [PeerModifierAttribute( InvalidateOnly=true )]
            [DisplayAttribute( "_Green", 0x00000001 )]
            public double Green
            {
                get
                {
                    return g;
                }
                set
                {
                    g = value;
                }
            }

            [PeerModifierAttribute( InvalidateOnly=true )]
            [NumberAttribute( 0.0, 1.0, 0.0, 0.0, 255.0, NumberAttribute.NumericCategory.FullRange )]
            [DisplayAttribute( "_Blue", 0x00000002 )]
            public double Blue
            {
                get
                {
                    return b;
                }
                set
                {
                    b = value;
                }
            }

            public RGB( double r, double g, double b )
            {
                this.r = r;
                this.g = g;
                this.b = b;
            }

            public RGB()
            {
                //Default object
            }
            
            public ColorSpaceConverter.ColorSpace ColorSpace
            {
                get
                {
                    return ColorSpaceConverter.ColorSpace.RGB;
                }
            }

            public void GetTriplet( out float c0, out float c1, out float c2 )
            {
                c0 = (float)r;
                c1 = (float)g;
                c2 = (float)b;
            }

            public void SetTriplet( float c0, float c1, float c2 )
            {
                r = c0;
                g = c1;
                b = c2;
            }

            /// <summary>
            /// Same sweep as the HSV version, but the channels are already RGB in the 0 to 1 range,
            /// so the ratio goes straight into FromArgb.
            /// </summary>
            public void GenerateGradient( string component, Color[] gradient )
            {
                int count = gradient.Length;
                bool red = component == "Red";
                bool green = component == "Green";
                bool blue = component == "Blue";

                for( int n=0; n < count; ++n )
                {
                    float ratio = (float)n / (float)(count - 1);
                    float r1 = red ? ratio : (float)r;
                    float g1 = green ? ratio : (float)g;
                    float b1 = blue ? ratio : (float)b;

                    gradient[n] = XmlColorFloat.FromArgb( 1.0f, r1, g1, b1 ).Color;
                }
            }
        }

        /// <summary>
        /// Field initializers run before this body, so the color is first an RGB object. The
        /// XmlColorFloat setter then overwrites its channels and alpha with the given color.
        /// </summary>
        public ColorEditState( XmlColorFloat color )
        {
            XmlColorFloat = color;
        }

        ColorSpace colorspace;
        IColorValue color = new RGB(0.5, 0.5, 0.25);
        double alpha = 1.0;

        /// <summary>
        /// Reads the source triplet, converts it from the source's space to the target's, and
        /// writes the result into the target object in place.
        /// </summary>
        void Convert( IColorValue colorFrom, IColorValue colorTo )
        {
            ColorSpaceConverter converter = new ColorSpaceConverter( colorFrom.ColorSpace, colorTo.ColorSpace );
            float c0,c1,c2;
            colorFrom.GetTriplet( out c0, out c1, out c2 );

            float c0b,c1b,c2b;
            converter.Convert( c0, c1, c2, out c0b, out c1b, out c2b );
            colorTo.SetTriplet( c0b, c1b, c2b );
        }

        [DisplayAttribute( "_Color_space", 0 )]
        [PeerModifierAttribute]
        public ColorSpace EditColorSpace
        {
            get
            {
                return colorspace;
            }
            // Setting the current space does nothing. Otherwise a new object of the target space
            // receives the converted values and replaces Color. A reference taken earlier from
            // Color keeps the old space and is no longer updated.
            set
            {
                if (value != colorspace)
                {
                    colorspace = value;
                    IColorValue newColorFormat;
                    switch( value )
                    {
                        case ColorSpace.HSV:
                            newColorFormat = new HSV();
                            break;
                        case ColorSpace.RGB:
                            newColorFormat = new RGB();
                            break;
                        default:
                            throw new NotImplementedException("Colorspace mapping");
                    }

                    Convert( color, newColorFormat );
                    color = newColorFormat;
                }
            }
        }

        [NumberAttribute( 0.0, 1.0, 1.0, DisplayScaler=100.0 )]
        [DisplayAttribute( "_Alpha", 0x00000002 )]
        public double Alpha
        {
            get
            {
                return alpha;
            }
            set
            {
                alpha = value;
            }
        }

        [DisplayAttribute( "", 0x00000001 )]
        public IColorValue Color
        {
            get
            {
                return color;
            }
            set
            {
                color = value;
            }
        }

        /// <summary>
        /// The getter converts into a fresh RGB object on each read, so callers never get the
        /// stored triplet itself. The setter converts the incoming RGB into the existing color
        /// object, keeping the current edit space. Alpha bypasses conversion.
        /// </summary>
        public XmlColorFloat XmlColorFloat
        {
            get 
            {
                RGB rgb = new RGB();
                Convert( this.color, rgb );
                return XmlColorFloat.FromArgb(
                    (float)alpha,
                    (float)rgb.Red,
                    (float)rgb.Green,
                    (float)rgb.Blue );
            }
            set
            {
                RGB rgb = new RGB( value.Red, value.Green, value.Blue );
                Convert( rgb, color );
                alpha = value.Alpha;
            }
        }
    }

    /// <summary>
    /// Edits XmlColor or XmlColorFloat values through text entry and a popup picker built on
    /// colorEdit.
    /// </summary>
    public class ColorEditor : Editor
    {
        public ColorEditor( StyleSheet stylesheet, string skin )
            : base( stylesheet, string.IsNullOrEmpty(skin) ? "#color.xml" : skin )
        {
            Click += new ClickHandler( ColorEditor_Click );
            HostChanged += new HostChangedHandler( ColorEditor_HostChanged );
        }

        void ColorEditor_HostChanged()
        {
            // When the editor loses its host, any popup it opened is dismissed.
            if (Host == null)
            {
                Factory.DismissPopupEditor( this );
            }
        }

        public override bool IsSupportedType( Type type )
        {
            return type == typeof(XmlColorFloat) || type == typeof(XmlColor);
        }   

        /// <summary>
        /// _Color
        /// </summary>
        public string _color
        {
            get
            {
                if (ActiveDataContext != null)
                {
                    return AttachedColor.XmlColor.DisplayString;
                }
                return string.Empty;
            }
            set
            {
                if (ActiveDataContext != null)
                {
                    XmlColor dest = new XmlColor();
                    dest.DisplayString = value;
                    if (AttachedProperty is XmlColor)
                    {
                        DataBinding.SetProperty( ActiveDataContext, Binding, dest );
                    }
                    else
                    {
                        DataBinding.SetProperty( ActiveDataContext, Binding, dest.XmlColorFloat );
                    }
                }
            }
        }

        /// <summary>
        /// Normalizes the bound value to XmlColorFloat. An XmlColor is converted, and any other
        /// value is cast directly.
        /// </summary>
        XmlColorFloat AttachedColor
        {
            get
            {
                object value = AttachedProperty;
                if (value is XmlColor)
                {
                    return ((XmlColor)value).XmlColorFloat;
                }
                return (XmlColorFloat)value;
            }
        }

        public override bool ExternalUpdate( string binding )
        {
            // An empty binding or one that begins with this editor's binding counts as a match;
            // for example, "Fill.Alpha" matches "Fill". The display and popup state are then
            // refreshed, and true reports that the update was handled.
            if (string.IsNullOrEmpty(binding) || binding.StartsWith(Binding))
            {
                SynchronizeDisplay( null, AttachedColor );
                colorEdit.XmlColorFloat = AttachedColor;
                return true;
            }
            return false;
        }

        public override void OnDataContextChange( bool typechange )
        {
            // An open popup is editing colorEdit for the previous context, so it is closed before
            // colorEdit is reloaded below.
            Factory.DismissPopupEditor( this );
            CanvasNode numericPanel = (CanvasNode)Skin.FindChildById( "numericPanel" );
            CanvasNode colorPanel = (CanvasNode)Skin.FindChildById( "colorPanel" );

            // The child widgets are rebuilt only when the data type changes; a change of value
            // alone just refreshes them.
            if (typechange)
            {
                if (null != numericPanel)
                {
                    numericPanel.RemoveAll();
                    string stringEditorSkin = "string_editor";
                    // The string editor binds to this editor's own _color property, so its edits
                    // pass through the _color setter. Its id "string_editor" is what
                    // SynchronizeDisplay and the trigger check look for.
                    StyleSheet.CreateWidget(
                        numericPanel, 
                        -1,
                        typeof(StringEditor), 
                        this, 
                        "_color", 
                        typeof(XmlColorFloat), 
                        true, 
                        stringEditorSkin, 
                        new ChangeHandler( StringChanged ) 
                        );
                }
                if (null != colorPanel)
                {
                    PathNode checkerBoard = (PathNode)colorPanel.FindChildById( "checker" );
                    if (null != checkerBoard)
                    {
                        // The checker pattern is drawn behind the swatch so that alpha in the fill
                        // shows through.
                        checkerBoard.Path = PathNode.CreateCheckerPattern( checkerBoard.RectangleF, 8, 4 );
                    }
                }
            }

            if (ActiveDataContext != null)
            {
                XmlColorFloat color = AttachedColor;
                SynchronizeDisplay( null, color );
                colorEdit.XmlColorFloat = color;
            }
        }

        /// <summary>
        /// Refreshes only the parts the trigger did not produce. A null trigger refreshes both.
        /// This editor as trigger reloads the text field. The string editor as trigger repaints
        /// only the swatch, since the text already shows its own value.
        /// </summary>
        void SynchronizeDisplay( Editor trigger, XmlColorFloat color )
        {
            if ((trigger == null) || (trigger == this))
            {
                CanvasNode cont = (CanvasNode)Skin.FindChildById( "numericPanel" );
                if (cont != null)
                {
                    StringEditor editor = (StringEditor)cont.FindChildById( "string_editor" );
                    if (editor != null)
                    {
                        editor.OnDataContextChange( false );
                    }
                }
            }
            if ((trigger == null) || (trigger.Id == "string_editor"))
            {
                CanvasNode cont = (CanvasNode)Skin.FindChildById( "colorPanel" );
                if (cont != null)
                {
                    CanvasNode shape = (CanvasNode)cont.FindChildById( "color" );
                    if (shape != null)
                    {
                        // The swatch fill is read back from the bound property, not taken from the
                        // color argument.
                        XmlColorFloat c = AttachedColor;
                        ((ShapeNode)shape).Style.Fill = c.XmlColor;
                        shape.Invalidate();
                    }
                }
            }
        }

        /// <summary>
        /// By now the string editor has written the property through _color. The swatch and
        /// colorEdit are brought in line before the change is passed on.
        /// </summary>
        void StringChanged( Editor editor, ChangeDetails change )
        {
            SynchronizeDisplay( editor, AttachedColor );
            colorEdit.XmlColorFloat = AttachedColor;
            NotifyChange( change );
        }
        void ColorEditor_Click( Node hit, bool right )
        {
            // Only a left click on the color panel opens the picker. The popup is anchored at the
            // panel's center; for example, a box with left 10 and width 40 gives x = 30.
            if (!right && (hit.Id == "colorPanel"))
            {
                RectangleF ba = hit.BoundingBox;

                Factory.PopupModalEditor( 
                    ResManager.GetDisplayString(typeof(ColorEditor), "_Color"), colorEdit, string.Empty, this, hit,
                    new PointF( ba.Left + ba.Width / 2.0f, ba.Top + ba.Height / 2.0f ), 
                    true, new ChangeHandler( ColorPicker_Changed ), null );
            }
        }

        /// <summary>
        /// Writes the picked color back as the same type the bound property holds. Both the text
        /// and the swatch are then refreshed, before listeners are notified.
        /// </summary>
        void ColorPicker_Changed( Editor editor, ChangeDetails change )
        {
            XmlColorFloat color = colorEdit.XmlColorFloat;

            if (AttachedProperty is XmlColor)
            {
                DataBinding.SetProperty( ActiveDataContext, Binding, color.XmlColor );
            }
            else
            {
                DataBinding.SetProperty( ActiveDataContext, Binding, color );
            }
            SynchronizeDisplay( null, color );
            NotifyChange( change );
        }

        /// <summary>
        /// Starts as opaque black and is overwritten with the attached color on each data context
        /// change, external update or typed change.
        /// </summary>
        ColorEditState colorEdit = new ColorEditState( XmlColorFloat.FromArgb(1.0f,0.0f,0.0f,0.0f) );
    }
}
