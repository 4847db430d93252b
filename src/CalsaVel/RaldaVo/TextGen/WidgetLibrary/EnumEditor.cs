using CalsaVel.RaldaVo.TextGen.CoreUI;
using CalsaVel.RaldaVo.TextGen.CoreGraphics;
using System;
using CalsaVel.RaldaVo.TextGen.CoreGraphics.Layout;
using System.Reflection;
using CalsaVel.RaldaVo.TextGen.CoreGraphics.NodeLibrary;
using CalsaVel.RaldaVo.TextGen.CorePrimitives;


namespace CalsaVel.RaldaVo.TextGen.WidgetLibrary
{
	/// <summary>
	/// An Editor widget used for editing enum values. The widget places a combo box
	/// in the "client" canvas of its skin, listing the display names of the enum values.
	/// </summary>
	public class EnumEditor : Editor
	{
		/// <param name="stylesheet">The style sheet for the widget.</param>
		/// <param name="skin">
		/// The skin for the widget. A null or empty string selects @"#fullclient.xml"@.
		/// </param>
		public EnumEditor(StyleSheet stylesheet, string skin)
		: base(stylesheet, ((skin==null)||(skin==string.Empty))?"#fullclient.xml":skin)
		{
		}

		/// <remarks>
		/// The type of object that this Editor can work with, in this case we require
		/// an enum type
		/// </remarks>
		public override bool IsSupportedType(Type type)
		{
			return type.IsEnum;
		}


		private string GetFriendlyName(Type type, string enumstring)
		{
			FieldInfo[] fields = type.GetFields();
			foreach (FieldInfo field in fields)
			{
				if (enumstring==field.Name)
				{
					// A DisplayAttribute on the enum field itself takes precedence over anything
					// declared on the bound property.
					DisplayAttribute[] disp = (DisplayAttribute[])field.GetCustomAttributes(typeof(DisplayAttribute),true);

					//if none use name as default
					if ((disp==null)||(disp.Length==0))
					{
						DataBinding.PropertyChain chain = new DataBinding.PropertyChain(ActiveDataContext,Binding);
						if (chain.LastItem.Info!=null)
						{
							//get inherited property attribute
							object[] atts = chain.LastItem.Info.GetCustomAttributes(typeof(DisplayAttribute),true);
							if (atts.Length>0)
							{
								DisplayAttribute attr = (DisplayAttribute)atts[0];
								// Only when the bound property asks for it is the resource looked
								// up, keyed by the property's declaring type and the raw field
								// name rather than the enum type.
								if (attr.LookupEnumDisplayName)
									return ResManager.GetDisplayString(chain.LastItem.Info.DeclaringType,field.Name);
							}
						}
						return field.Name;
					}
					return ResManager.GetDisplayString(type,disp[0].DisplayName);
				}
			}
			// An empty string means the name matched no field of the type.
			return string.Empty;
		}

		private string ConvertToEnumString(Type type, string friendlyName)
		{
			FieldInfo[] fields = type.GetFields();
			foreach (FieldInfo field in fields)
			{
				// Reverse lookup by display name. If two fields share a display name the first one
				// in field order wins, and no match yields an empty string.
				if (GetFriendlyName(type,field.Name)==friendlyName)
					return field.Name;
			}
			return string.Empty;
		}

		/// <remarks>
		/// When the data context changes the combo box is created from the fields of
		/// the bound enum type if needed (and recreated on a type change), and its
		/// selection is set to the current value.
		/// </remarks>
		public override void OnDataContextChange(bool typechange)
		{
			object attvalue = ActiveDataContext;

			if ((attvalue!=null)&&(string.Empty!=Binding))
			{
				object obj = DataBinding.GetProperty(attvalue, Binding);
				Type type = obj.GetType();
				if (type.IsEnum)
				{
					CanvasNode canvas = (CanvasNode)Skin.FindChildById("client");
					// On a type change the old combo is removed so the list is rebuilt from the
					// new enum's fields below.
					if (typechange)
						canvas.RemoveChildById("combo");
					Combo combo = (Combo) canvas.FindChildById("combo");
					if (combo==null)
					{
					    combo = new Combo();

					    combo.Visible=true;

						FieldInfo[] fields = type.GetFields();
						foreach (FieldInfo field in fields)
						{
							// Enum types carry a special-name instance field holding the
							// underlying value; GetFields also returns it, so it is skipped to
							// keep only the named values in the list.
							if (field.IsSpecialName==false)
							{
								combo.Add(GetFriendlyName(type,field.Name));
							}
						}

						combo.Box.ContentRectangle = new LayoutRectangle(LayoutRectangle.Preset.StretchAll);

						combo.Id = "combo";
						combo.Changed+=new ChangeHandler(combo_Changed);
						// Set before adding so the new combo shows the current value from the
						// start. The assignment after the block covers a combo that already
						// existed.
						combo.Selected = GetFriendlyName(type,obj.ToString());
						canvas.Add(combo);
					}
					combo.ReadProtect = ReadProtect;
					combo.Selected = GetFriendlyName(type,obj.ToString());
				}
			}
		}
		/// <remarks>
		/// When an external update occures the current value is set to the combo
		/// box. The condition for this is to see that the parameter name (the
		/// binding path) that had changed was located within the binding path of the
		/// enum value
		/// </remarks>
		public override bool ExternalUpdate(String binding)
		{
			// A null or empty binding is treated as a change to everything. Otherwise any change
			// at or below this editor's binding path counts.
			if ((string.IsNullOrEmpty(binding)||(binding.StartsWith(Binding))))
			{
				object obj = this.AttachedProperty;
				Combo combo = (Combo)Skin.FindChildById("combo");

				string value = GetFriendlyName(obj.GetType(),obj.ToString());
				if ((string)combo.Selected!=value)
				{
					combo.Selected = value;
					// True only when the shown selection actually changed.
					return true;
				}
			}
			return false;
		}

		private void combo_Changed(Node editor, ChangeDetails change)
		{
			object attvalue = ActiveDataContext;
			bool changed = false;

			if ((attvalue!=null)&&(string.Empty!=Binding))
			{
				Combo combo = (Combo)editor;

				object obj = DataBinding.GetProperty(attvalue, Binding);
				DataBinding.SetProperty(attvalue,Binding, ConvertToEnumString(obj.GetType(),combo.Selected.ToString()),out changed);
			}

			// Raised even when nothing was bound, with changed left false.
			NotifyChange(new ChangeDetails(ChangeDetails.CategoryEnum.Direct,changed));
		}
	}
}
