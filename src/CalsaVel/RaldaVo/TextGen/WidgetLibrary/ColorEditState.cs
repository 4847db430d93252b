/*
 * Holds a color being edited as an RGB or HSV triplet plus a separate alpha, and converts it to
 * and from XmlColorFloat. Changing EditColorSpace replaces the active IColorValue with a new one
 * in the other space and converts the components through ColorSpaceConverter, so the color itself
 * is kept. Reading XmlColorFloat converts the current triplet into a fresh RGB. Writing it
 * converts the incoming RGB into whichever space is active, so the edit space survives the
 * assignment. Each value type can also fill a Color array with a gradient along one named
 * component, holding the other two components fixed.
 */
using System;
using CalsaVel.RaldaVo.TextGen.CoreGraphics;
using CalsaVel.RaldaVo.TextGen.CorePrimitives;
using System.Drawing;
using System.Text;

namespace CalsaVel.RaldaVo.TextGen.WidgetLibrary
{
    #region ColorEditState

    public class ColorEditState
    {

        #region Support

        /// <summary>
        /// This editor-facing enum is distinct from ColorSpaceConverter.ColorSpace; EditColorSpace
        /// maps each of its values to a concrete IColorValue type.
        /// </summary>
        public enum ColorSpace
        {
            [DisplayAttribute("_RGB", 0)]RGB,
            [DisplayAttribute("_HSV", 1)]HSV,
        }

        /// <summary>
        /// The triplet order is the component order of the value's own space, and
        /// ColorSpaceConverter relies on ColorSpace to pick the conversion direction.
        /// </summary>
        public interface IColorValue
        {
            ColorSpaceConverter.ColorSpace ColorSpace
            {
                get;
            }

            void GetTriplet(out float c0, out float c1, out float c2);
            void SetTriplet(float c0, float c1, float c2);
            void GenerateGradient(string component, Color[] gradient);
        }

        #region RGB

        /// <summary>
        /// GenerateGradient and XmlColorFloat.FromArgb treat the components as values from 0 to 1.
        /// </summary>
        public class RGB : IColorValue
        {
            private double r;
            private double g;
            private double b;

            /// <summary>
            /// Gets/Sets red component
            /// </summary>
            [DisplayAttribute("_Red", 0), PeerModifierAttribute(InvalidateOnly = true), NumberAttribute(0, 1, 0, 0, 255)]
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

            /// <summary>
            /// Gets/Sets green component
            /// </summary>
            [DisplayAttribute("_Green", 1), PeerModifierAttribute(InvalidateOnly = true), NumberAttribute(0, 1, 0, 0, 255)]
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

            /// <summary>
            /// Gets/Sets blue component
            /// </summary>
            [DisplayAttribute("_Blue", 2), PeerModifierAttribute(InvalidateOnly = true), NumberAttribute(0, 1, 0, 0, 255)]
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

            /// <summary>
            /// Create an instance of RGB
            /// </summary>
            /// <param name="r">Red component</param>
            /// <param name="g">Green component</param>
            /// <param name="b">Blue component</param>
            public RGB(double r, double g, double b)
            {
                this.r = r;
                this.g = g;
                this.b = b;
            }

            /// <summary>
            /// Create an instance of RGB
            /// </summary>
            public RGB()
            {
            }

            /// <summary>
            /// Gets colorspace
            /// </summary>
            public ColorSpaceConverter.ColorSpace ColorSpace
            {
                get
                {
                    return ColorSpaceConverter.ColorSpace.RGB;
                }
            }

            /// <summary>
            /// The doubles are narrowed to float because the converter works on floats.
            /// </summary>
            public void GetTriplet(out float c0, out float c1, out float c2)
            {
                c0 = (float)r;
                c1 = (float)g;
                c2 = (float)b;
            }

            public void SetTriplet(float c0, float c1, float c2)
            {
                r = c0;
                g = c1;
                b = c2;
            }

            /// <summary>
            /// The component must be exactly "Red", "Green" or "Blue"; any other string fills every
            /// entry with the current color.
            /// </summary>
            public void GenerateGradient(string component, Color[] gradient)
            {
                int items = gradient.Length;

                bool varyR = component == "Red";
                bool varyG = component == "Green";
                bool varyB = component == "Blue";

                for (int i = 0; i < items; i++)
                {
                    // t runs from 0 to 1 across the array; with 5 entries it takes the values 0,
                    // 0.25, 0.5, 0.75 and 1. At least two entries are needed for the two ends to
                    // reach 0 and 1.
                    float t = (float)i / (items - 1);

                    float r2 = varyR ? t : (float)r;
                    float g2 = varyG ? t : (float)g;
                    float b2 = varyB ? t : (float)b;

                    gradient[i] = XmlColorFloat.FromArgb(1.0f, r2, g2, b2).Color;
                }
            }
        }
        #endregion

        #region HSV

        /// <summary>
        /// Hue is in degrees from 0 to 360, while saturation and value run from 0 to 1, as the
        /// scaling in GenerateGradient shows.
        /// </summary>
        public class HSV : IColorValue
        {
            private double h;
            private double s;
            private double v;

            /// <summary>
            /// Gets/Sets hue
            /// </summary>
            [DisplayAttribute("_Hue", 0), PeerModifierAttribute(InvalidateOnly = true), NumberAttribute(0, 360, 0, 0, 1)]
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

            /// <summary>
            /// Gets/Sets saturation
            /// </summary>
            [DisplayAttribute("_Saturation", 1), PeerModifierAttribute(InvalidateOnly = true), NumberAttribute(0, 1, 0, 0, 100)]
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

            /// <summary>
            /// Gets/Sets value
            /// </summary>
            [DisplayAttribute("_Value", 2), PeerModifierAttribute(InvalidateOnly = true), NumberAttribute(0, 1, 0, 0, 100)]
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

            /// <summary>
            /// Create an instance of HSV
            /// </summary>
            /// <param name="h">Hue</param>
            /// <param name="s">Saturation</param>
            /// <param name="v">Value</param>
            public HSV(double h, double s, double v)
            {
                this.h = h;
                this.s = s;
                this.v = v;
            }

            /// <summary>
            /// Create an instance of HSV
            /// </summary>
            public HSV()
            {
            }

            /// <summary>
            /// Gets colorspace
            /// </summary>
            public ColorSpaceConverter.ColorSpace ColorSpace
            {
                get
                {
                    return ColorSpaceConverter.ColorSpace.HSV;
                }
            }

            public void GetTriplet(out float c0, out float c1, out float c2)
            {
                c0 = (float)h;
                c1 = (float)s;
                c2 = (float)v;
            }

            public void SetTriplet(float c0, float c1, float c2)
            {
                h = c0;
                s = c1;
                v = c2;
            }

            public void GenerateGradient(string component, Color[] gradient)
            {
                int items = gradient.Length;

                bool varyH = component == "Hue";
                bool varyS = component == "Saturation";
                bool varyV = component == "Value";

                // One converter is built per call and reused for every entry, because each sample
                // has to be turned into RGB before it becomes a Color.
                ColorSpaceConverter csc = new ColorSpaceConverter(ColorSpaceConverter.ColorSpace.HSV, ColorSpaceConverter.ColorSpace.RGB);

                for (int i = 0; i < items; i++)
                {
                    float t = (float)i / (items - 1);

                    // Only hue is scaled up to degrees; for example, the middle entry of 5 has t =
                    // 0.5, which gives a hue of 180.
                    float h2 = varyH ? t * 360 : (float)h;
                    float s2 = varyS ? t : (float)s;
                    float v2 = varyV ? t : (float)v;

                    float r2, g2, b2;
                    csc.Convert(h2, s2, v2, out r2, out g2, out b2);

                    gradient[i] = XmlColorFloat.FromArgb(1.0f, r2, g2, b2).Color;
                }
            }
        }

        #endregion

        #endregion

        /// <summary>
        /// The default enum value is RGB, which matches the RGB instance that color starts with.
        /// </summary>
        private ColorSpace colorspace;

        /// <summary>
        /// This default color is always overwritten in the constructor, which converts the given
        /// color into this RGB instance.
        /// </summary>
        private IColorValue color = new RGB(0.5, 0.5, 0.25);
        private double alpha = 1.0;

        public ColorEditState(XmlColorFloat color)
        {
            this.XmlColorFloat = color;
        }

        /// <summary>
        /// The target is filled in place, so its own space decides the output; converting RGB into
        /// an RGB target simply copies the triplet through the converter.
        /// </summary>
        private void Convert(IColorValue colorFrom, IColorValue colorTo)
        {
            ColorSpaceConverter csc = new ColorSpaceConverter(colorFrom.ColorSpace, colorTo.ColorSpace);

            float f0, f1, f2;
            colorFrom.GetTriplet(out f0, out f1, out f2);

            float t0, t1, t2;
            csc.Convert(f0, f1, f2, out t0, out t1, out t2);

            colorTo.SetTriplet(t0, t1, t2);
        }

        [DisplayAttribute("_Color_space", 0), PeerModifier]
        public ColorSpace EditColorSpace
        {
            get
            {
                return colorspace;
            }
            set
            {
                // Setting the space that is already active does nothing, which avoids an unneeded
                // conversion round trip.
                if (value != colorspace)
                {
                    colorspace = value;

                    IColorValue newColor;

                    switch (value)
                    {
                        case ColorSpace.RGB:
                            newColor = new RGB();
                            break;
                        case ColorSpace.HSV:
                            newColor = new HSV();
                            break;
                        default:
                            // Enum values other than RGB and HSV, such as an out-of-range cast
                            // integer, throw here after colorspace has already been assigned.
                            throw new NotImplementedException("Colorspace mapping");
                    }
                    // The conversion reads from the old value before it is replaced, so the new
                    // value receives the same color.
                    Convert(color, newColor);

                    color = newColor;
                }
            }
        }

        [DisplayAttribute("", 1)]
        public IColorValue Color
        {
            get
            {
                return color;
            }
            // Assigning a value does not change EditColorSpace; later conversions use the assigned
            // value's own ColorSpace.
            set
            {
                color = value;
            }
        }

        [DisplayAttribute("_Alpha", 2), NumberAttribute(0, 1, 1, DisplayScaler = 100)]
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

        public XmlColorFloat XmlColorFloat
        {
            get
            {
                // Alpha is kept outside the triplet, so only the three color components go through
                // the conversion.
                RGB cFinal = new RGB();
                Convert(color, cFinal);
                return XmlColorFloat.FromArgb((float)alpha, (float)cFinal.Red, (float)cFinal.Green, (float)cFinal.Blue);
            }
            set
            {
                // The incoming color's components are converted into the currently active value in
                // place, so an HSV edit stays in HSV.
                RGB cInitial = new RGB(value.Red, value.Green, value.Blue);
                Convert(cInitial, color);
                alpha = value.Alpha;
            }
        }
    }

    #endregion
}
