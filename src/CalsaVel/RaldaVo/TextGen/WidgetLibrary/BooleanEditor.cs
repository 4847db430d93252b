using System;

using CalsaVel.RaldaVo.TextGen.CorePrimitives;
using CalsaVel.RaldaVo.TextGen.CoreUI;

namespace CalsaVel.RaldaVo.TextGen.WidgetLibrary
{
    /// <summary>
    /// A check bound to a bool property: toggling writes the property, and the check shows the
    /// property's value whenever the data context is applied or the value changes outside.
    /// </summary>
    public class BooleanEditor : Check
    {
        public BooleanEditor(StyleSheet stylesheet, string skin)
            : base(stylesheet, skin)
        {
            Changed += new ChangeHandler(BooleanEditor_Changed);
        }

        public override bool IsSupportedType(Type type)
        {
            return type == typeof(bool);
        }

        public override void OnDataContextChange(bool typechange)
        {
            object value = AttachedProperty;
            if (value is bool)
            {
                Enabled = (bool)value;
            }
        }

        public override bool ExternalUpdate(string binding)
        {
            if (string.IsNullOrEmpty(binding) || binding.StartsWith(Binding))
            {
                bool old = Enabled;
                OnDataContextChange(false);
                return old != Enabled;
            }
            return false;
        }

        private void BooleanEditor_Changed(Editor editor, ChangeDetails change)
        {
            object context = ActiveDataContext;
            if (context != null)
            {
                DataBinding.SetProperty(context, Binding, Enabled);
            }
        }
    }
}
