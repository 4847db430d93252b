using System;
using System.ComponentModel;
using System.Globalization;

using CalsaVel.RaldaVo.TextGen.CoreGraphics.NodeLibrary;

namespace CalsaVel.RaldaVo.TextGen.CoreGraphics.Layout
{
    /// <summary>
    /// Reads a layout value written as in a skin ("12", "1.6em", "1r", "1r-0.4em"), so that a
    /// stylesheet rule can set one, as in Box.ContentRectangle.Height="1.6em".
    /// </summary>
    public class LayoutValueConverter : TypeConverter
    {
        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
        {
            return sourceType == typeof(string) || base.CanConvertFrom(context, sourceType);
        }

        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            string text = value as string;
            return text != null ? Skin.ParseValue(text) : base.ConvertFrom(context, culture, value);
        }
    }
}
