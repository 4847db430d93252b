/*
 * These tests check single widgets, each placed on its own Drive inside a using block: a section
 * label, a renameable label with buttons, a TextEdit, and a StringEditor bound to an int property.
 * In-place text editing opens an EditForm, which the tests find through Application.OpenForms.
 * Type writes the new text into that form's box, then sends a key whose code decides whether the
 * text commits or is cancelled.
 */
using System.Linq;
using System.Windows.Forms;

using CalsaVel.RaldaVo.TextGen.WidgetLibrary;
using Xunit;

using WidgetLabel = CalsaVel.RaldaVo.TextGen.WidgetLibrary.Label;

namespace CalsaVel.RaldaVo.TextGen.Tests
{
    public class TextEntryTests
    {
        public class Item
        {
            public int Count { get; set; }
        }

        private static EditForm OpenEditForm()
        {
            // Single throws when no EditForm is open or when more than one is, so each step
            // expects exactly one form.
            return Application.OpenForms.OfType<EditForm>().Single();
        }

        private static void Type(string text, Keys key)
        {
            EditForm form = OpenEditForm();
            form.TextBox.Text = text;
            // The text is set directly and OnKeyDown is then called through Drive, so only the key
            // decides the outcome.
            Drive.Call(form.TextBox, "OnKeyDown", new KeyEventArgs(key));
            Application.DoEvents();
        }

        [Fact]
        public void SectionLabelTogglesOnClickEnterAndSpace()
        {
            using (Drive drive = new Drive())
            {
                WidgetLabel label = drive.Add(new WidgetLabel(drive.Host.StyleSheet, null, "Section", true, true), 10, 22);
                int toggles = 0;
                label.ExpandCollapseChanged += delegate { toggles++; };

                // The label starts expanded. The click, Enter and Space each toggle it, which
                // gives the three counted toggles.
                drive.Click(label, 50, 10);
                Assert.False(label.Expanded);
                drive.Key(Keys.Enter);
                Assert.True(label.Expanded);
                drive.Key(Keys.Space);
                Assert.False(label.Expanded);
                Assert.Equal(3, toggles);
            }
        }

        [Fact]
        public void ClickOnFocusedLabelRenamesAndButtonsRaiseEvents()
        {
            using (Drive drive = new Drive())
            {
                WidgetLabel label = drive.Add(new WidgetLabel(drive.Host.StyleSheet, null, "Old", false, false), 10, 22);
                label.Renameable = true;
                label.DragSource = true;
                label.Deleteable = true;
                label.Saveable = true;
                string renamed = null;
                string pressed = string.Empty;
                label.Rename += (l, name) => renamed = name;
                label.Delete += l => pressed += "delete ";
                label.Save += l => pressed += "save ";
                label.Favorites += l => pressed += "favorites";

                // The first click only focuses the label, so no EditForm opens. The pause longer
                // than the double-click time keeps the second click from reading as a
                // double-click, and that click opens the rename.
                drive.Click(label, 30, 10);
                Assert.Empty(Application.OpenForms.OfType<EditForm>());
                System.Threading.Thread.Sleep(SystemInformation.DoubleClickTime + 50);
                drive.Click(label, 30, 10);
                Type("New", Keys.Enter);

                Assert.Equal("New", renamed);
                Assert.Equal("New", label.Text);
                foreach (string id in new[] { "label_delete", "label_save", "label_favorites" })
                {
                    // The buttons are clicked in the order the pressed string must show.
                    drive.Click((Check)label.Skin.FindChildById(id), 5, 5);
                }
                Assert.Equal("delete save favorites", pressed);
            }
        }

        [Fact]
        public void EditFormCommitsOnEnterTabAndFocusLossAndCancelsOnEscape()
        {
            using (Drive drive = new Drive())
            {
                TextEdit edit = drive.Add(new TextEdit(), 10, 22);
                edit.Text = "start";

                drive.Click(edit, 20, 10);
                Type("one", Keys.Enter);
                Assert.Equal("one", edit.Text);

                // Space on the focused TextEdit opens the editor again, and Tab then commits
                // "two". After that, Escape discards "three".
                drive.Key(Keys.Space);
                Type("two", Keys.Tab);
                Assert.Equal("two", edit.Text);

                drive.Click(edit, 20, 10);
                Type("three", Keys.Escape);
                Assert.Equal("two", edit.Text);

                drive.Click(edit, 20, 10);
                EditForm form = OpenEditForm();
                form.TextBox.Text = "four";
                // Losing focus alone commits the typed text, without any key being sent.
                Drive.Call(form.TextBox, "OnLostFocus", System.EventArgs.Empty);
                Application.DoEvents();
                Assert.Equal("four", edit.Text);
            }
        }

        [Fact]
        public void OutsideClickCommitsTheTypedText()
        {
            using (Drive drive = new Drive())
            {
                TextEdit edit = drive.Add(new TextEdit(), 10, 22);
                edit.Text = "start";
                drive.Click(edit, 20, 10);
                OpenEditForm().TextBox.Text = "four";
                // The click falls on the root widget far outside the edit, which closes the form
                // and commits the text.
                drive.Click(drive.Host.RootWidget, 300, 250);
                Assert.Empty(Application.OpenForms.OfType<EditForm>());
                Assert.Equal("four", edit.Text);
            }
        }

        [Fact]
        public void StringEditorWritesConvertedValueAndShowsStoredOne()
        {
            using (Drive drive = new Drive())
            {
                Item item = new Item { Count = 3 };
                int changes = 0;
                // The StringEditor is bound to item.Count as an int, and its change callback
                // counts the calls.
                StringEditor editor = (StringEditor)drive.Host.StyleSheet.CreateWidget(drive.Host.RootWidget, -1, typeof(StringEditor), item, "Count", typeof(int), true, "count", delegate { changes++; });
                TextEdit edit = (TextEdit)editor.Find("stringeditor");
                Assert.Equal("3", edit.Text);

                drive.Click(edit, 20, 10);
                Type("42", Keys.Enter);
                Assert.Equal(42, item.Count);

                drive.Click(edit, 20, 10);
                // "abc" cannot become an int, so Count stays 42 and the edit shows the stored "42"
                // again. The callback has run twice by the end.
                Type("abc", Keys.Enter);
                Assert.Equal(42, item.Count);
                Assert.Equal("42", edit.Text);
                Assert.Equal(2, changes);
            }
        }
    }
}
