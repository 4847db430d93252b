/*
 * These tests open a TitlerEditor on a Drive host through Program.OpenTitler, then act on its
 * preview with double-clicks, typed characters, key presses and context menu choices. After each
 * action they check the Titler document: its MetaTextNodes, their text and opacity, and the rows
 * of its animation timeline. The helpers read private editor state by reflection: the "edit" field
 * tells whether an edit session is open, and GetCursorPosition locates characters. Because xUnit
 * builds a new instance for each test, every test starts from an empty Titler, and Dispose
 * releases the held modifiers before the drive.
 */
using System;
using System.Drawing;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

using CalsaVel.RaldaVo.TextGen.CoreGraphics;
using CalsaVel.RaldaVo.TextGen.CoreGraphics.FilterLibrary;
using CalsaVel.RaldaVo.TextGen.CoreGraphics.Layout;
using CalsaVel.RaldaVo.TextGen.CoreGraphics.NodeLibrary;
using CalsaVel.RaldaVo.TextGen.CoreGraphics.NodeLibrary.MetaText;
using CalsaVel.RaldaVo.TextGen.CoreGraphics.ParamLibrary;
using CalsaVel.RaldaVo.TextGen.CorePrimitives;
using CalsaVel.RaldaVo.TextGen.CoreUI;
using CalsaVel.RaldaVo.TextGen.WidgetLibrary;
using Xunit;

namespace CalsaVel.RaldaVo.TextGen.Tests
{
    /// <summary>
    /// Text blocks added, typed and edited in the preview of a TitlerEditor opened the way Program
    /// opens it.
    /// </summary>
    public sealed class TextBlockTests : IDisposable
    {
        private readonly Drive drive = new Drive();
        private readonly Titler titler = new Titler();
        private readonly MetaTextDirectEditor preview;

        public TextBlockTests()
        {
            // The size is set before the editor opens and is laid out, so the fixed preview points
            // the tests click, such as (100, 100) and (100, 250), fall inside the preview.
            drive.Form.ClientSize = new Size(1024, 700);
            TitlerEditor editor = Program.OpenTitler(drive.Host, titler);
            // Layout runs and pending messages are handled before the preview is looked up and
            // clicked.
            drive.Host.LayoutWidgets();
            Application.DoEvents();
            preview = (MetaTextDirectEditor)editor.Skin.FindChildById("preview", true);
        }

        public void Dispose()
        {
            // A test that throws inside Key never reaches its own reset, so modifiers are cleared
            // here to keep Control or Shift from leaking into the next test.
            Drive.Modifiers(Keys.None);
            drive.Dispose();
        }

        private string Text(int block)
        {
            // The whole text of the block is read, from 0 to TextLength; an index past
            // MetaTextNodes.Count throws.
            MetaTextSource source = titler.MetaTextNodes[block].TextSource;
            return source.SubString(0, source.TextLength);
        }

        private bool Editing
        {
            // A non-null private "edit" field in the preview is taken to mean that an edit session
            // is open.
            get { return typeof(MetaTextDirectEditor).GetField("edit", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(preview) != null; }
        }

        private void DoubleClick(float x, float y)
        {
            // Two clicks at the same point with no pause between them form the double-click the
            // preview reacts to.
            drive.Click(preview, x, y);
            drive.Click(preview, x, y);
        }

        /// <summary>
        /// The middle of a character of a block, in the preview's space, from the caret positions
        /// before and after it.
        /// </summary>
        private PointF Character(int block, int index)
        {
            MethodInfo method = typeof(MetaTextDirectEditor).GetMethod("GetCursorPosition", BindingFlags.Instance | BindingFlags.NonPublic);
            PointF[] before = (PointF[])method.Invoke(preview, new object[] { titler.MetaTextNodes[block], index });
            PointF[] after = (PointF[])method.Invoke(preview, new object[] { titler.MetaTextNodes[block], index + 1 });
            // The first two points of each caret result are averaged. If both carets before the
            // character sit at X 10 and both carets after it at X 20, the middle is X 15.
            return new PointF((before[0].X + before[1].X + after[0].X + after[1].X) / 4, (before[0].Y + before[1].Y + after[0].Y + after[1].Y) / 4);
        }

        private void Type(string text)
        {
            foreach (char c in text)
            {
                // Each character goes straight to the host's OnKeyPress, so '\r' and '\t' arrive
                // as typed characters without a KeyDown. Messages are pumped once, after the whole
                // string.
                Drive.Call(drive.Host, "OnKeyPress", new KeyPressEventArgs(c));
            }
            Application.DoEvents();
        }

        /// <summary>
        /// Presses a key while the given modifiers are held, as Mono's X11 keyboard state reports
        /// them to Control.ModifierKeys.
        /// </summary>
        private void Key(Keys key, Keys modifiers = Keys.None)
        {
            Drive.Modifiers(modifiers);
            // The modifiers are held in the keyboard state and also combined into the key code,
            // then released once the key is sent.
            drive.Key(key | modifiers);
            Drive.Modifiers(Keys.None);
        }

        private void Pump(double seconds)
        {
            // Pump runs the message loop against wall-clock time, so timer-driven fades and the
            // caret blink advance while the test waits.
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (DateTime.Now < end)
            {
                Application.DoEvents();
                Thread.Sleep(15);
            }
        }

        private void Menu(string text)
        {
            // A new context menu is built on each call. The handler is invoked directly for the
            // item whose text matches exactly, so a missing item fails the test through the
            // exception below.
            ContextMenu menu = preview.CreateContextMenu(null);
            foreach (MenuItem item in menu.MenuItems)
            {
                if (item.Text == text)
                {
                    preview.OnContextMenuSelect(item, null);
                    Application.DoEvents();
                    return;
                }
            }
            throw new InvalidOperationException("no menu item " + text);
        }

        [Fact]
        public void DoubleClickOnEmptyCanvasAndTheAddButtonAddBlocksWithTheSampleSelected()
        {
            // A double-click on empty canvas creates a block, and "Hi" then replaces the sample
            // text instead of adding to it, which shows the sample was selected.
            DoubleClick(150, 100);
            Assert.Single(titler.MetaTextNodes);
            Assert.Equal(ResManager.GetDisplayString(typeof(MetaTextDirectEditor), "_Sample_Text"), Text(0));
            Assert.NotNull(titler.AnimationTimeline.FindRow(titler, "MetaTextNodes.[0]", true));
            Type("Hi");
            Assert.Equal("Hi", Text(0));

            Key(Keys.Escape);
            // Escape first closes the edit on block 0, so the add button starts a second block
            // whose typing goes to index 1.
            drive.Click((CanvasNode)preview.Skin.FindChildById("addtext", true), 5, 5);
            Assert.Equal(2, titler.MetaTextNodes.Count);
            Assert.NotNull(titler.AnimationTimeline.FindRow(titler, "MetaTextNodes.[1]", true));
            Type("Yo");
            Assert.Equal("Yo", Text(1));
        }

        [Fact]
        public void DoubleClickOnTextOrTheEditButtonEditsThereDimsTheOthersAndBlinksTheCaret()
        {
            DoubleClick(100, 100);
            Type("abcdef");
            Key(Keys.Escape);
            DoubleClick(100, 250);
            Type("second");
            Key(Keys.Escape);

            // Character 3 of "abcdef" is 'd', and the double-click there leaves the caret before
            // it, so "X" gives "abcXdef".
            PointF c = Character(0, 3);
            DoubleClick(c.X, c.Y);
            Assert.True(Editing);
            Type("X");
            Assert.Equal("abcXdef", Text(0));
            // The 0.4 s pump lets the fade finish: the block not being edited drops to 0.25
            // opacity, while the edited one stays at 1.0.
            Pump(0.4);
            Assert.Equal(0.25, titler.MetaTextNodes[1].OpacityAux, 2);
            Assert.Equal(1.0, titler.MetaTextNodes[0].OpacityAux, 2);
            AssertCaretBlinks();

            Key(Keys.Escape);
            Pump(0.3);
            Assert.False(Editing);
            Assert.Equal(1.0, titler.MetaTextNodes[1].OpacityAux, 2);
            drive.Click((CanvasNode)preview.Skin.FindChildById("edit", true), 5, 5);
            Assert.True(Editing);
        }

        private void AssertCaretBlinks()
        {
            // Twelve samples taken 0.1 s apart span about 1.2 s. A caret stuck fully shown or
            // fully hidden cannot give both a sample above 0.8 and one below 0.2.
            double[] caret = new double[12];
            for (int i = 0; i < caret.Length; i++)
            {
                Pump(0.1);
                caret[i] = preview.CursorOpacity;
            }
            Assert.Contains(caret, o => o > 0.8);
            Assert.Contains(caret, o => o < 0.2);
        }

        [Fact]
        public void TheCaretBlinksWhenEditingBeginsOnTheEmptyPreview()
        {
            DoubleClick(250, 120);
            Pump(0.4);
            AssertCaretBlinks();
        }

        [Fact]
        public void TabTypesItsSpacesThoughTheKeyboardGivesItNoCharacter()
        {
            DoubleClick(100, 100);
            Type("a");
            // Tab is sent as a key, not a character, and still inserts five spaces between "a" and
            // "b".
            Key(Keys.Tab);
            Type("b");
            Assert.Equal("a     b", Text(0));
        }

        [Fact]
        public void KeysTypeDeleteMoveSelectAndTheMouseMovesAndSelects()
        {
            DoubleClick(100, 100);
            // The typed '\r' is stored as '\n', and a typed '\t' also becomes five spaces.
            Type("one two\rthree");
            Type("\t!");
            Assert.Equal("one two\nthree     !", Text(0));
            // Back removes '!', Home moves to the start of "three", and Delete removes its 't'.
            Key(Keys.Back);
            Key(Keys.Home);
            Key(Keys.Delete);
            Assert.Equal("one two\nhree     ", Text(0));
            // Up from column 0 of the second line reaches column 0 of the first.
            Key(Keys.Up);
            Type("^");
            Assert.Equal("^one two\nhree     ", Text(0));
            // End goes to the end of "one two", then Ctrl+Left goes back to the start of "two".
            Key(Keys.End);
            Key(Keys.Left, Keys.Control);
            Type("_");
            Assert.Equal("^one _two\nhree     ", Text(0));
            // Right steps past 't', Shift+Right selects 'w', and "W" replaces the selection.
            Key(Keys.Right);
            Key(Keys.Right, Keys.Shift);
            Type("W");
            Assert.Equal("^one _tWo\nhree     ", Text(0));
            // Shift+Down from the start of the first line selects the whole line and its newline,
            // so "=" replaces all of it.
            Key(Keys.Home);
            Key(Keys.Down, Keys.Shift);
            Type("=");
            Assert.Equal("=hree     ", Text(0));
            // Ctrl+Home followed by Ctrl+Shift+End selects everything, as Ctrl+A does after it.
            // Only the final "abcdefgh" is checked.
            Key(Keys.Home, Keys.Control);
            Key(Keys.End, Keys.Control | Keys.Shift);
            Type("a");
            Key(Keys.A, Keys.Control);
            Type("abcdefgh");
            Assert.Equal("abcdefgh", Text(0));

            PointF c = Character(0, 2);
            // Clicking 2 px left of the middle of 'c' puts the caret just before it.
            drive.Click(preview, c.X - 2, c.Y);
            Type("|");
            Assert.Equal("ab|cdefgh", Text(0));
            PointF from = Character(0, 4);
            PointF to = Character(0, 6);
            // In "ab|cdefgh", index 4 is 'd' and index 6 is 'f'. Dragging from 'd' to 'f' selects
            // "de", so "-" leaves "ab|c-fgh".
            drive.Drag(preview, from.X - 2, from.Y, (int)(to.X - from.X), 0);
            Type("-");
            Assert.Equal("ab|c-fgh", Text(0));
        }

        [Fact]
        public void ClipboardKeysAndTheMenuCutCopyPasteVerticalAndSymbols()
        {
            DoubleClick(100, 100);
            Type("first");
            Key(Keys.Escape);
            DoubleClick(100, 250);
            Type("second");
            // Ctrl+Shift+Left selects the word "second" back from the caret, and Ctrl+C puts it on
            // the system clipboard.
            Key(Keys.Left, Keys.Control | Keys.Shift);
            Key(Keys.C, Keys.Control);
            Assert.Equal("second", Clipboard.GetText());
            Key(Keys.Escape);

            PointF c = Character(0, 2);
            // The double-click on index 2 of "first" puts the caret before 'r', so the paste gives
            // "fi" + "second" + "rst".
            DoubleClick(c.X, c.Y);
            Key(Keys.V, Keys.Control);
            Assert.Equal("fisecondrst", Text(0));
            // Two Shift+Left presses select the "nd" just pasted, and Ctrl+X cuts it.
            Key(Keys.Left, Keys.Shift);
            Key(Keys.Left, Keys.Shift);
            Key(Keys.X, Keys.Control);
            Assert.Equal("fisecorst", Text(0));
            Assert.Equal("nd", Clipboard.GetText());

            // The menu's Cut removes the selected 'f'. The clipboard still holds "f" after the
            // following Copy, and it is pasted at the end.
            Key(Keys.Home);
            Key(Keys.Right, Keys.Shift);
            Menu("Cut");
            Menu("Copy");
            Assert.Equal("f", Clipboard.GetText());
            Key(Keys.End);
            Menu("Paste");
            Assert.Equal("isecorstf", Text(0));

            Menu("Vertical");
            Assert.True(titler.MetaTextNodes[0].VerticalOrientation);
            // Vertical orientation also turns the block's transform a quarter turn, π/2 radians,
            // checked to six decimals.
            Assert.Equal(Math.PI / 2, titler.MetaTextNodes[0].EdTransform.Rotation, 6);

            Menu("Symbols");
            // Symbols opens a modal CharacterPalette, which is searched through the host's modal
            // widget.
            CharacterPalette palette = Find<CharacterPalette>(drive.Host.ModalWidget);
            CanvasNode cell = (CanvasNode)palette.Skin.FindChildById("char_3", true);
            drive.Click(cell, 4, 4);
            Assert.Equal("isecorstf$", Text(0));
        }

        [Fact]
        public void EscapeOrTheBorderEndsEditingAndAnEmptyBlockGoesWithItsRows()
        {
            DoubleClick(100, 100);
            Type("keep");
            // Clicking the "editmode" border ends editing in the same way Escape does.
            drive.Click((CanvasNode)preview.Skin.FindChildById("editmode", true), 2, 2);
            Assert.False(Editing);

            DoubleClick(100, 250);
            // Back deletes the selected sample text. The empty block stays until Escape ends the
            // edit, then goes together with its timeline row.
            Key(Keys.Back);
            Assert.Equal(2, titler.MetaTextNodes.Count);
            Key(Keys.Escape);
            Assert.False(Editing);
            Assert.Single(titler.MetaTextNodes);
            Assert.Equal("keep", Text(0));
            Assert.Null(titler.AnimationTimeline.FindRow(titler, "MetaTextNodes.[1]", true));
        }

        [Fact]
        public void AfterAnEmptiedNewBlockGoesTheEditButtonIsOffAndEscapeIsSafe()
        {
            DoubleClick(250, 120);
            Key(Keys.Back);
            Key(Keys.Escape);
            Assert.Empty(titler.MetaTextNodes);
            Check edit = (Check)preview.Skin.FindChildById("edit", true);
            // With no block left, the edit check is read-protected, so clicking it opens no edit
            // and a second Escape must not throw.
            Assert.True(edit.ReadProtect);
            drive.Click(edit, 5, 5);
            Assert.False(Editing);
            Key(Keys.Escape);
        }

        [Fact]
        public void EditsMoveTheRowsOfCharactersAndDropTheRowsOfDeletedOnes()
        {
            DoubleClick(100, 100);
            Type("abc");
            Key(Keys.Escape);
            // Rows are added for the rotation of characters 1 ('b') and 2 ('c') of "abc".
            Timeline.Row b = Animate("MetaTextNodes.[0].Lines.[0].Words.[0].Characters.[1].EdTransform.Rotation");
            Timeline.Row c = Animate("MetaTextNodes.[0].Lines.[0].Words.[0].Characters.[2].EdTransform.Rotation");

            PointF first = Character(0, 0);
            DoubleClick(first.X, first.Y);
            Key(Keys.Home);
            // Typing "zz" at the start shifts 'b' and 'c' to indices 3 and 4, and the same row
            // objects follow them to the new paths.
            Type("zz");
            Assert.Same(b, titler.AnimationTimeline.FindRow(titler, "MetaTextNodes.[0].Lines.[0].Words.[0].Characters.[3].EdTransform.Rotation", true));
            Assert.Same(c, titler.AnimationTimeline.FindRow(titler, "MetaTextNodes.[0].Lines.[0].Words.[0].Characters.[4].EdTransform.Rotation", true));
            Key(Keys.End);
            // Back at the end deletes 'c', so its row at index 4 is dropped while the row for 'b'
            // stays at index 3.
            Key(Keys.Back);
            Key(Keys.Escape);
            Assert.Equal("zzab", Text(0));
            Assert.Same(b, titler.AnimationTimeline.FindRow(titler, "MetaTextNodes.[0].Lines.[0].Words.[0].Characters.[3].EdTransform.Rotation", true));
            Assert.Null(titler.AnimationTimeline.FindRow(titler, "MetaTextNodes.[0].Lines.[0].Words.[0].Characters.[4].EdTransform.Rotation", true));
        }

        /// <summary>
        /// This is a depth-first search that tries a widget's skin before its children and returns
        /// null when no node matches. A match found in the skin is searched for a second time to be
        /// returned.
        /// </summary>
        private static T Find<T>(Node node) where T : Node
        {
            if (node is T)
            {
                return (T)node;
            }
            Widget widget = node as Widget;
            if (widget != null && widget.Skin != null && Find<T>(widget.Skin) != null)
            {
                return Find<T>(widget.Skin);
            }
            foreach (Node child in node.Children)
            {
                T found = Find<T>(child);
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }

        private Timeline.Row Animate(string path)
        {
            Timeline.ValueRow row = (Timeline.ValueRow)titler.AnimationTimeline.AddRow(titler, path, false, true);
            // The new value row is given a CompositeCurve to animate, as in the timeline tests'
            // Animate.
            row.Initialize(null, new CompositeCurve(new ControlValue(), true), null, true, false, null);
            return row;
        }

        [Fact]
        public void TheCaretPublishesItsSpanAndEachSpanDrawsInItsFont()
        {
            string published = null;
            // Only the latest binding published by SelectionChanged is kept.
            preview.SelectionChanged += delegate (string binding, bool span) { published = binding; };
            DoubleClick(100, 100);
            Type("Wide Wide");
            // In "Wide Wide", characters 5 and 8 are the 'W' and 'e' of the second word, so the
            // distance between their middles measures that word in the default font.
            float sans = Character(0, 8).X - Character(0, 5).X;
            // Selecting the second word publishes the active span's binding. Setting FontFamily
            // through it splits the text into two spans, and the distance changes.
            Key(Keys.Left, Keys.Control | Keys.Shift);
            Assert.Equal("MetaTextNodes.[0].TextSource.ActiveSpanProperties", published);
            DataBinding.SetProperty(titler, published + ".FontFamily", "DejaVu Serif");
            preview.ExternalUpdate(published + ".FontFamily");
            Assert.Equal(2, titler.MetaTextNodes[0].TextSource.Spans.Count);
            Assert.NotEqual(sans, Character(0, 8).X - Character(0, 5).X);

            // At Home the caret sits in the first span, so the published span is not serif. After
            // End then Left it sits inside the serif span.
            Key(Keys.Home);
            Assert.NotEqual("DejaVu Serif", ((MetaTextSpanProperties)DataBinding.GetProperty(titler, published)).FontFamily);
            Key(Keys.End);
            Key(Keys.Left);
            Assert.Equal("DejaVu Serif", ((MetaTextSpanProperties)DataBinding.GetProperty(titler, published)).FontFamily);
        }
    }
}
