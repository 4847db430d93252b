/*
 * Edits a bound property as text in a child TextEdit with id "stringeditor". A data context change
 * shows the property's ToString, or an empty string for null. It read-protects the editor when the
 * type's TypeConverter cannot convert from string. Typed text is written back through
 * DataBinding.SetProperty, and the box is rewritten when the stored result reads differently.
 */
using System;
using System.ComponentModel;

using CalsaVel.RaldaVo.TextGen.CoreGraphics;
using CalsaVel.RaldaVo.TextGen.CoreGraphics.NodeLibrary;
using CalsaVel.RaldaVo.TextGen.CoreGraphics.Layout;
using CalsaVel.RaldaVo.TextGen.CorePrimitives;
using CalsaVel.RaldaVo.TextGen.CoreUI;

namespace CalsaVel.RaldaVo.TextGen.WidgetLibrary
{
	public class StringEditor : Editor
	{
		public StringEditor(StyleSheet stylesheet, string skin, System.Type type)
			: base(stylesheet, skin)
		{
			datatype = type;

			TextEdit tedit = new TextEdit();

			tedit.Id = "stringeditor";
			tedit.TextChanged += new TextEdit.ChangeHandler(tedit_TextChanged);
			Add(tedit);
		}

		public override bool IsSupportedType(System.Type type)
		{
			// Accepts the given type and any type assignable to it.
			return datatype.IsAssignableFrom(type);
		}

		public override void OnDataContextChange(bool typechange)
		{
			object obj = ActiveDataContext;
			if (obj != null && String.Empty != Binding)
			{
				string val = String.Empty;

				DataBinding.PropertyChain chain = new DataBinding.PropertyChain(obj, Binding);
				System.Type type = chain.LastPropertyType;

				if (type != null)
				{
					object objval = chain.LastItem.GetProperty(null);

					if (null != objval)
					{
						val = objval.ToString();
					}

					TextEdit tedit = (TextEdit)Find("stringeditor");

					tedit.Visible = true;
					tedit.Text = val;
					tedit.Box.ContentRectangle = new LayoutRectangle(LayoutRectangle.Preset.TOP_LEFT);

					TypeConverter converter = TypeDescriptor.GetConverter(type);
					ReadProtect = (!converter.CanConvertFrom(typeof(string)));
				}

			}
		}

		private void tedit_TextChanged(TextEdit tedit)
		{
			object obj = ActiveDataContext;
			if (null != obj && String.Empty != Binding)
			{
				bool changed = false;
				string result = DataBinding.SetProperty(obj, Binding, tedit.Text, out changed).ToString();

				// The box is rewritten only when the stored value's text differs, so ordinary
				// typing leaves it untouched.
				if (result != tedit.Text)
				{
					tedit.Text = result;
					tedit.Invalidate();
				}
				NotifyChange(new ChangeDetails(ChangeDetails.CategoryEnum.Final));
			}
		}

		private Type datatype;
	}
}
