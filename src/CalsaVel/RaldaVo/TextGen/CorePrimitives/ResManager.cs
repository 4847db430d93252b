using System;
using CalsaVel.RaldaVo.TextGen.WidgetLibrary.Resources;

namespace CalsaVel.RaldaVo.TextGen.CorePrimitives
{
    public static class ResManager
    {
        /// <summary>
        /// Looks key up in the widget library's DisplayStrings resources, in the culture those
        /// resources are set to. Returns the key itself when it is null, empty or not found.
        /// </summary>
        /// <param name="type">
        /// The type the key belongs to. All keys currently live in one table, so it does not
        /// affect the lookup.
        /// </param>
        public static string GetDisplayString(Type type, string key)
        {
            if (string.IsNullOrEmpty(key))
            {
                return key;
            }
            string text = DisplayStrings.ResourceManager.GetString(key, DisplayStrings.Culture);
            // The strings carry menu mnemonics ("&Red"), which no widget underlines: "&" is
            // dropped and "&&" shown as "&".
            return text == null ? key : text.Replace("&&", "\0").Replace("&", string.Empty).Replace("\0", "&");
        }
    }
}
