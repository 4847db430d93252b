/*
 * Label is a skinnable text widget that starts on a lightweight skin and switches to the full
 * label.xml skin the first time a feature that needs its extra nodes is turned on, keeping its
 * text and colour across the switch. Most state changes show up by toggling activation tags on the
 * skin, and text, colour and background are read and written directly on nodes found by id. As a
 * section label it expands and collapses on left click, Return or Space; otherwise a click on a
 * label that already has focus starts an inline rename. Optional delete, save, favourites and
 * bound checkbox buttons are created on demand and report back through the class's events.
 */
using System;
using System.Drawing;
using System.Drawing.Text;
using System.Windows.Forms;

using CalsaVel.RaldaVo.TextGen.CoreGraphics;
using CalsaVel.RaldaVo.TextGen.CoreGraphics.Layout;
using CalsaVel.RaldaVo.TextGen.CoreGraphics.NodeLibrary;
using CalsaVel.RaldaVo.TextGen.CorePrimitives;
using CalsaVel.RaldaVo.TextGen.CoreUI;

namespace CalsaVel.RaldaVo.TextGen.WidgetLibrary
{
	public class Label : Widget
	{
		public Label(StyleSheet stylesheet, string skin)
			: this(stylesheet, skin, string.Empty, false, true)
		{
		}

		/// <summary>
		/// With an empty skin the lite skin label.lite.xml is used. Otherwise a leading '#' is
		/// stripped from the name, and when it was there the label itself is passed to LoadSkin
		/// instead of null. Handlers are wired before the properties are set, and SectionLabel is
		/// set before Expanded. With the defaults (false, true) neither setter sees a change, so
		/// the skin stays lite.
		/// </summary>
		public Label(StyleSheet stylesheet, string skin, string label, bool sectionLabel, bool expanded)
		{
			if (string.IsNullOrEmpty(skin))
			{
				LoadSkin(this, "label.lite.xml", "skin");
				liteSkin = true;
			}
			else
			{
				LoadSkin(skin.StartsWith("#") ? this : null, skin.TrimStart('#'), "skin");
				liteSkin = false;
			}

			this.Subhittest += new Widget.SubHittestHandler(Label_Subhittest);
			this.MouseEnter += new Widget.MouseEnterHandler(Label_MouseEnter);
			this.MouseLeave += new Widget.MouseLeaveHandler(Label_MouseLeave);
			this.FocusChanged += new Widget.FocusHandler(Label_FocusChanged);
			this.MouseDownEx += new Widget.MouseDownExHandler(Label_MouseDownEx);
			this.Click += new Widget.ClickHandler(Label_Click);
			this.KeyDown += new Widget.KeyHandler(Label_KeyDown);
			this.DoubleClick += new Widget.DoubleClickHandler(Label_DoubleClick);

			this.SectionLabel = sectionLabel;
			this.Expanded = expanded;
			this.Text = label;
		}

		public string Text
		{
			get
			{
				// The 'text' node is looked up on every access rather than cached, so the node
				// reached always belongs to the current skin, which LoadFullSkin can replace.
				TextNode text = (TextNode)Skin.FindChildById("text");
				return text.Text;
			}
			set
			{
				TextNode text = (TextNode)Skin.FindChildById("text");
				text.Text = value;
			}
		}

		public XmlColor Color
		{
			get
			{
				TextNode text = (TextNode)Skin.FindChildById("text");
				return XmlColor.FromColor(text.Style.Fill.Color);
			}
			set
			{
				TextNode text = (TextNode)Skin.FindChildById("text");
				text.Style.Fill = value;
			}
		}

		public XmlColor BackgroundColor
		{
			get
			{
				// While the lite skin is loaded the background node is not read, and a fully
				// transparent colour with alpha 0 is reported.
				if (liteSkin)
					return XmlColor.FromArgb(0, 0, 0, 0);

				RectangleNode background = (RectangleNode)Skin.FindChildById("background");
				return XmlColor.FromColor(background.Style.Fill.Color);
			}
			set
			{
				// Setting a background forces the full skin before the 'background' node is looked
				// up.
				LoadFullSkin();
				RectangleNode background = (RectangleNode)Skin.FindChildById("background");
				background.Style.Fill = value;
			}
		}


		public TextNode TextNode { get { return (TextNode)Skin.FindChildById("text"); } }

		public bool SectionLabel
		{
			get
			{
				return sectionLabel;
			}
			set
			{
				// After the 'sectionlabel' and 'toggle' tags are switched, the stored expanded
				// flag is applied again so the expanded and collapsed tags fit the new mode.
				// Turning the flag on also raises ExpandCollapseChanged with that state.
				if (sectionLabel != value)
				{
					LoadFullSkin();
					TabStop = value;
					sectionLabel = value;
					ToggleActivationTags("sectionlabel", value);
					ToggleActivationTags("toggle", value);
					SetExpandedState(expanded);
				}
			}
		}


		public override bool DragSource
		{
			get
			{
				return base.DragSource;
			}
			set
			{
				// Only enabling forces the full skin; disabling just clears the 'dragsource' tag.
				if (value)
					LoadFullSkin();
				base.DragSource = value;
				ToggleActivationTags("dragsource", value);
			}
		}

		public bool Deleteable
		{
			get
			{
				return deleteable;
			}
			set
			{
				// Turning the flag off clears the 'delete' tag but leaves any button already
				// created. ShowDeleteButton adds the button only once, and only if the skin has a
				// 'deletecontainer'.
				if (value)
					LoadFullSkin();
				deleteable = value;
				ToggleActivationTags("delete", value);
				ShowDeleteButton();
			}
		}

		public bool Saveable
		{
			get
			{
				return saveable;
			}
			set
			{
				if (value)
					LoadFullSkin();
				saveable = value;
				ToggleActivationTags("save", value);
				ShowSaveButton();
			}
		}

		public bool Renameable
		{
			get
			{
				return renameable;
			}
			set
			{
				renameable = value;
			}
		}

		public bool Expanded
		{
			get
			{
				// A label that is not a section label always reports expanded, whatever the stored
				// flag holds.
				return !sectionLabel || expanded;
			}
			set
			{
				// The comparison uses the raw field, not the getter, so on a plain label setting
				// false still counts as a change and loads the full skin.
				if (expanded != value)
				{
					LoadFullSkin();
					SetExpandedState(value);
				}
			}
		}

		public bool ShowCheckMark
		{
			get
			{
				return showCheckMark;
			}
			set
			{
				// The checkbox is only built here when a data context was already bound through
				// SetCheckDataBinding; otherwise it appears when that method is called.
				if (value)
					LoadFullSkin();
				showCheckMark = value;
				ToggleActivationTags("checkmark", value);
				if (value)
					SetCheckState();
			}
		}

		/// <summary>
		/// Stores the object and property path the checkbox mirrors, then builds or refreshes the
		/// checkbox from the property's current value.
		/// </summary>
		public void SetCheckDataBinding(object datacontext, string binding)
		{
			this.checkDataContext = datacontext;
			this.checkDataBinding = binding;
			SetCheckState();
		}

		public void BeginRename()
		{
			// Does nothing unless Renameable is set. The editor is placed over the text node's
			// rectangle with its font and alignment, and Label_Renamed receives the result.
			if (renameable)
			{
				TextNode text = (TextNode)Skin.FindChildById("text");
				TextEdit.EditText(WidgetHost, this, text, text.RectangleF, text.Text, text.Font, text.HorizontalAlignment, new TextEdit.EditTextResult(Label_Renamed));
			}
		}

		public void LoadFullSkin()
		{
			// Color and Text are read before the skin is replaced and written back afterwards,
			// because the new skin brings its own text node. liteSkin is cleared last, so later
			// calls return at once.
			if (liteSkin)
			{
				XmlColor c = Color;
				string t = Text;
				LoadSkin(this, "label.xml", "skin");
				Color = c;
				Text = t;
				liteSkin = false;
			}
		}

		private void check_Changed(Editor editor, Editor.ChangeDetails change)
		{
			Check check = (Check)editor;
			// Without a bound context the toggle is ignored: nothing is written and no event is
			// raised.
			if (checkDataContext != null)
			{
				DataBinding.SetProperty(checkDataContext, this.checkDataBinding, check.Enabled);
				if (CheckChanged != null)
					CheckChanged(this, check.Enabled);
			}
		}

		private void ShowDeleteButton()
		{
			CanvasNode deletecontainer = (CanvasNode)Skin.FindChildById("deletecontainer");
			if (deletecontainer != null)
			{
				Check check = (Check)deletecontainer.FindChildById("label_delete");
				// Looking the button up by id first keeps repeated calls from adding a second one.
				if (check == null)
				{
					check = (Check)StyleSheet.CreateWidget(deletecontainer, -1, typeof(Check), null, string.Empty, typeof(bool), true, "label_delete", new Editor.ChangeHandler(delete_Pressed));
					check.TooltipText = Resources.Tooltips.DeleteItem;
				}
			}
		}

		private void ShowSaveButton()
		{
			CanvasNode savecontainer = (CanvasNode)Skin.FindChildById("savecontainer");
			if (savecontainer != null)
			{
				Check check = (Check)savecontainer.FindChildById("label_save");
				if (check == null)
				{
					check = (Check)StyleSheet.CreateWidget(savecontainer, -1, typeof(Check), null, string.Empty, typeof(bool), true, "label_save", new Editor.ChangeHandler(save_Pressed));
					check.TooltipText = Resources.Tooltips.SaveToCollection;
				}
			}

			// The favourites button is created along with save, in its own container, whenever the
			// skin has one.
			CanvasNode favoritescontainer = (CanvasNode)Skin.FindChildById("favoritescontainer");
			if (favoritescontainer != null)
			{
				Check check = (Check)favoritescontainer.FindChildById("label_favorites");
				if (check == null)
				{
					check = (Check)StyleSheet.CreateWidget(favoritescontainer, -1, typeof(Check), null, string.Empty, typeof(bool), true, "label_favorites", new Editor.ChangeHandler(favorites_Pressed));
					check.TooltipText = Resources.Tooltips.Collections;
				}
			}
		}

		private void delete_Pressed(Editor editor, Editor.ChangeDetails change)
		{
			if (this.Delete != null)
				this.Delete(this);
		}

		private void save_Pressed(Editor editor, Editor.ChangeDetails change)
		{
			if (this.Save != null)
				this.Save(this);
		}

		private void favorites_Pressed(Editor editor, Editor.ChangeDetails change)
		{
			if (this.Favorites != null)
				this.Favorites(this);
		}

		private void SetCheckState()
		{
			// Nothing happens until a data context is bound. The checkbox is created once, sized
			// to fill 'checkcontainer', and its state is then reloaded from the bound property
			// each time. That property must yield a bool for the unboxing cast.
			if (checkDataContext != null)
			{
				CanvasNode checkcontainer = (CanvasNode)Skin.FindChildById("checkcontainer");
				if (checkcontainer != null)
				{
					Check check = (Check)checkcontainer.FindChildById("label_check");
					if (check == null)
					{
						check = new Check(StyleSheet, null);
						check.Id = "label_check";
						check.Box.ContentRectangle = new LayoutRectangle(LayoutRectangle.Preset.FillParent);
						check.Visible = true;
						checkcontainer.Add(check);
						check.Changed += new Editor.ChangeHandler(check_Changed);
						check.TooltipText = Resources.Tooltips.Enable;
					}
					check.Enabled = (bool)DataBinding.GetProperty(checkDataContext, checkDataBinding);
				}
			}
		}

		private void SetExpandedState(bool state)
		{
			// The event fires before the field is updated, so a handler reading Expanded still
			// sees the previous state; plain labels never raise it.
			ToggleActivationTags("expanded", state);
			ToggleActivationTags("collapsed", !state);
			if (ExpandCollapseChanged != null && sectionLabel)
				ExpandCollapseChanged(this, state);
			expanded = state;
		}

		protected override void DrawFocus(GraphicsState gs)
		{
			// The default focus drawing is used only when the skin has no tag matching 'focus';
			// otherwise the 'focus' tag set in Label_FocusChanged shows focus.
			if (CountTagMatches("focus") == 0)
				base.DrawFocus(gs);
		}

		public delegate void ExpandCollapseHandler(Label label, bool expand);
		public delegate void CheckChangeHandler(Label label, bool check);
		public delegate void DeleteHandler(Label label);
		public delegate void RenameHandler(Label label, string name);
		public delegate void SaveHandler(Label label);
		public delegate void FavoritesHandler(Label label);
		public delegate void SelectHandler(Label label);

		public event ExpandCollapseHandler ExpandCollapseChanged;
		public event CheckChangeHandler CheckChanged;
		public event DeleteHandler Delete;
		public event RenameHandler Rename;
		public event SaveHandler Save;
		public event FavoritesHandler Favorites;
		public event SelectHandler Select;

		private void Label_FocusChanged(Node node, bool gained)
		{
			ToggleActivationTags("focus", gained);
		}

		private void Label_MouseDownEx(Node hit, Widget previousFocus, MouseState ms)
		{
			// Records whether the label or one of its descendants already held focus before this
			// press, so Label_Click can tell a focusing click from a second click.
			if (previousFocus != null && (ReferenceEquals(previousFocus, this) || previousFocus.IsDescendantOf(this)))
				this.hadFocusOnMouseDown = true;
			else
				this.hadFocusOnMouseDown = false;
		}

		private void Label_Click(Node hit, bool right)
		{
			// Right clicks are ignored. On a renameable label the first click only focuses it, and
			// a later click starts the rename.
			if (!right)
			{
				if (sectionLabel)
					Expanded = !Expanded;
				else if (renameable)
				{
					if (hadFocusOnMouseDown)
						BeginRename();
				}
			}
		}

		private void Label_DoubleClick(Node hit, MouseState ms)
		{
			if (this.Select != null)
				this.Select(this);
		}

		private void Label_Renamed(string text, bool cancelled)
		{
			// Cancelled, empty or unchanged edits are dropped; otherwise the text is applied
			// before Rename fires.
			if (!cancelled && !string.IsNullOrEmpty(text) && text != Text)
			{
				Text = text;
				if (this.Rename != null)
					this.Rename(this, text);
			}
		}

		private void Label_MouseLeave()
		{
			ToggleActivationTags("hover", false);
		}

		private void Label_MouseEnter(Node hit)
		{
			ToggleActivationTags("hover", true);
		}

		private Node Label_Subhittest(Node subnode, bool dragDropTest)
		{
			// A plain label that is not a drag source returns null for every subnode; section
			// labels and drag sources pass the hit subnode through.
			if (!sectionLabel && !DragSource)
				return null;
			return subnode;
		}

		private void Label_KeyDown(KeyEventArgs e)
		{
			switch (e.KeyCode)
			{
				case Keys.Return:
				case Keys.Space:
					// This runs for any label. On a plain one Expanded reads true, so this stores
					// false, loads the full skin and sets the collapsed tags without raising an
					// event.
					Expanded = !Expanded;
					e.Handled = true;
					break;
				case Keys.Delete:
					// Delete is only handled when Deleteable is set; otherwise the key is left
					// unhandled.
					if (deleteable)
					{
						if (this.Delete != null)
							this.Delete(this);
						e.Handled = true;
					}
					break;
			}
		}

		/// <summary>
		/// True while the lite skin is loaded; LoadFullSkin clears it.
		/// </summary>
		bool liteSkin;
		bool sectionLabel;
		/// <summary>
		/// Starts true, so a new label counts as expanded.
		/// </summary>
		bool expanded = true;
		bool showCheckMark;
		object checkDataContext;
		string checkDataBinding = string.Empty;
		bool deleteable;
		bool renameable;
		bool saveable;
		bool hadFocusOnMouseDown;
	}
}
