/*
 * Edits a bound property as text through a single child TextEdit, which is found again by its id.
 * When the data context changes, the property's current value is shown as a string. The editor is
 * read-protected if the property type's converter cannot convert from string. Each text change
 * writes back through DataBinding and raises a configuration change.
 */
using System;
using Sony.RaldaVo.TextGen.CoreUI;
using Sony.RaldaVo.TextGen.CoreGraphics;
using Sony.RaldaVo.TextGen.CoreGraphics.Layout;
using Sony.RaldaVo.TextGen.CorePrimitives;

namespace Sony.RaldaVo.TextGen.WidgetLibrary {

	public class StringEditor : Editor {

		public StringEditor(StyleSheet stylesheet, string skin, Type type) : base(stylesheet, skin) {
			this.datatype = type;

			TextEdit tedit = new TextEdit();
			tedit.Id = "stringeditor";
			tedit.TextChanged += new TextEdit.ChangeHandler(tedit_TextChanged);
			base.Add(tedit);
		}

		public override bool IsSupportedType(Type type) {
			// Accepts the configured type and any type assignable to it.
			return this.datatype.IsAssignableFrom(type);
		}

		public override void OnDataContextChange(bool typechange) {
			object datacontext = base.ActiveDataContext;
			if (datacontext != null && string.Empty != base.Binding) {
				string value = string.Empty;
				DataBinding.PropertyChain set = new DataBinding.PropertyChain(datacontext, base.Binding);

				Type proptype = set.LastPropertyType;
				if (proptype != null) {
					// A null value is shown as an empty string.
					object valueobj = set.LastItem.GetProperty(null);
					if (valueobj != null)
						value = valueobj.ToString();
					TextEdit tedit = (TextEdit)base.Find("stringeditor");
					tedit.Visible = true;
					tedit.Text = value;
					tedit.Box.ContentRectangle = new LayoutRectangle(LayoutRectangle.Preset.Normal);
					System.ComponentModel.TypeConverter tc = System.ComponentModel.TypeDescriptor.GetConverter(proptype);
					base.ReadProtect = !tc.CanConvertFrom(typeof(string));
				}
			}
		}

		// ------- Events -------
	 
		void tedit_TextChanged(TextEdit tedit) {
			object datacontext = base.ActiveDataContext;

			bool fail = false;
			if (datacontext != null && string.Empty != base.Binding) {
				// If the stored value's text differs from what was typed, for instance after
				// clamping, the edit is overwritten with it and redrawn.
				string clampvalue = DataBinding.SetProperty(datacontext, base.Binding, tedit.Text, out fail).ToString();
				if (String.Compare(clampvalue, tedit.Text, false) != 0) {
					tedit.Text = clampvalue;
					tedit.Invalidate();
				}
				base.NotifyChange(new Editor.ChangeDetails(Editor.ChangeDetails.CategoryEnum.Configuration));
			}
		}

		// ------- Instance variables -------

		Type datatype = null;
	};
}
