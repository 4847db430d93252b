/*
 * Shows a row of Check widgets as tabs, one per added object, and keeps one selected object. Each
 * tab's id is "check_" plus its list position. The Selected setter uses these ids to find the old
 * and new tabs and switch their Enabled state, which serves as the pressed state. Clicking a tab
 * raises check_Changed, which maps the tab's text back to an object and sets Selected.
 */
using System;
using System.Collections;
using System.Globalization;
using Sony.RaldaVo.TextGen.CoreUI;
using Sony.RaldaVo.TextGen.CoreGraphics;
using Sony.RaldaVo.TextGen.CoreGraphics.Layout;

namespace Sony.RaldaVo.TextGen.WidgetLibrary {
	public class Tabs : Editor {

		public Tabs(StyleSheet stylesheet, string skin) : base(stylesheet, skin != null && skin != string.Empty ? skin : "#tabcontainer.xml") {
			this.Subhittest += new Widget.SubHittestHandler(Tabs_Subhittest);
		}

		public object Selected {
			get { return this.selected; }
			set {
				// The old index is taken before selected changes; with no previous selection it is
				// -1, an id suffix Add never assigns.
				int index = (this.selected == null) ? -1 : this.list.IndexOf(this.selected);
				{
					this.selected = value;
					CanvasNode group = (CanvasNode)base.Skin.FindChildById("client");
					if (group != null) {
						int newindex = this.list.IndexOf(this.selected);
						if (null != (Check)group.FindChildById("check_" + index.ToString(CultureInfo.InvariantCulture)))
							((Check)group.FindChildById("check_" + index.ToString(CultureInfo.InvariantCulture))).Enabled = false;
						if (null != (Check)group.FindChildById("check_" + newindex.ToString(CultureInfo.InvariantCulture)))
							((Check)group.FindChildById("check_" + newindex.ToString(CultureInfo.InvariantCulture))).Enabled = true;
					}
				}
			}
		}

		public bool AllowNullSelection {
			get { return allowNullSelection; }
			set { this.allowNullSelection = value; }
		}

		public void Add(object obj) {
			CanvasNode client = (CanvasNode)base.Skin.FindChildById("client");
			if (client != null) {
				// Uses the count before the object is appended, so the id matches the object's
				// index in list.
				string newid = "check_" + this.list.Count.ToString();
				string tabskin = base.StyleSheet.GetSkin(this, typeof(Check), newid);

				Check tab = new Check(base.StyleSheet, tabskin != string.Empty ? tabskin : "#tab.xml");
				tab.Text = obj.ToString();
				tab.Id = newid;
				tab.Visible = true;
				// Tabs start unpressed; the Selected setter enables the chosen one.
				tab.Enabled = false;

				// margins don't work for unknown reason, so just make plain padding instead
				double spacingleft = 0.0;
				LayoutFrame margins = new LayoutFrame(0.0, spacingleft, 0.0, 0.0, LayoutValue.UnitType.Pixel);
				LayoutRectangle padding = new LayoutRectangle();
				padding.Width = new LayoutValue(8, LayoutValue.UnitType.Pixel, -spacingleft, LayoutValue.UnitType.Pixel);
				padding.Height = new LayoutValue(1.0, LayoutValue.UnitType.Inch);
				tab.Box.Min = new LayoutSize(4, 1, LayoutValue.UnitType.Pixel);
				tab.Box.Inlined = true;
				tab.Box.ContentRectangle = padding;
				tab.Box.Margin = margins;
				tab.ChangeOnMouseDown = true;
				tab.Changed += new Editor.ChangeHandler(check_Changed);
				client.Add(tab);
			}
			// The object is listed even when no client group exists, in which case it gets no tab.
			this.list.Add(obj);
		}

		// ------- Events -------

		Node Tabs_Subhittest(Node subnode, bool dragDropTest) {
			// Returning null while read-protected stops the tabs from receiving hits.
			return (base.ReadProtect) ? null : subnode;
		}

		object FindMatch(string text) {
			foreach (Object item in this.list) {
				// Matches by ToString, so when several items have the same text the first one
				// wins.
				if (item.ToString() == text)
					return item;
			}
			return null;
		}

		void check_Changed(Node editor, Editor.ChangeDetails change) {
			Check check = (Check)editor;
			object newselection = FindMatch(check.Text);
			// Enabled here is the state the check has just changed to.
			if (this.allowNullSelection && !check.Enabled) {
				// tab is being deselected, and null selection is allowed
				newselection = null;
			}
			else if (newselection != null && this.selected == newselection) {
				// the radio button is leaving behind a new pressed version in it's wake;
				// if we are attemping to reselect the currently selected tab, then simply
				// reenable the tab -- otherwise we'll end up in a feedback loop with Selected
				check.Enabled = true;
				return;
			}
			// The setter disables the previously selected tab and enables the new one before
			// listeners are notified.
			this.Selected = newselection;
			base.NotifyChange(Editor.ChangeDetails.Undefined);
		}

		// ------- Instance variables -------

		bool allowNullSelection = false;
		ArrayList list = new ArrayList();
		object selected = null;
	};
}
