/*
 * Drives a Check and a BooleanEditor through the Drive helper with clicks and keys. The tests
 * check toggling, change events and the read-protected state. They also cover the editor's two-way
 * binding to a plain object's bool property.
 */
using System.Windows.Forms;

using CalsaVel.RaldaVo.TextGen.CoreUI;
using CalsaVel.RaldaVo.TextGen.WidgetLibrary;
using Xunit;

namespace CalsaVel.RaldaVo.TextGen.Tests
{
    public class CheckTests
    {
        /// <summary>
        /// Bound object for the BooleanEditor test; Visible starts false.
        /// </summary>
        public class Settings
        {
            public bool Visible { get; set; }
        }

        [Fact]
        public void ClickSpaceAndEnterToggleAndRaiseChanged()
        {
            using (Drive drive = new Drive())
            {
                Check check = drive.Add(new Check(drive.Host.StyleSheet, null), 10, 20);
                int changes = 0;
                check.Changed += delegate { changes++; };

                drive.Click(check, 5, 5);
                Assert.True(check.Enabled);
                // Space and Enter both toggle the focused check, just as a click does.
                drive.Key(Keys.Space);
                Assert.False(check.Enabled);
                drive.Key(Keys.Enter);
                Assert.True(check.Enabled);
                // One Changed event is raised per toggle: click, Space and Enter give three.
                Assert.Equal(3, changes);
            }
        }

        [Fact]
        public void ReadProtectedCheckDoesNotToggleAndIsDimmed()
        {
            using (Drive drive = new Drive())
            {
                Check check = drive.Add(new Check(drive.Host.StyleSheet, null), 10, 20);
                check.ReadProtect = true;

                drive.Click(check, 5, 5);
                drive.Key(Keys.Space);

                // Neither the click nor Space toggled it, so it is still unchecked.
                Assert.False(check.Enabled);
                Assert.Equal(0.4, check.Opacity);
            }
        }

        [Fact]
        public void BooleanEditorWritesAndShowsItsProperty()
        {
            using (Drive drive = new Drive())
            {
                Settings settings = new Settings();
                // The editor is made through the stylesheet, bound to "Visible", and not placed
                // with drive.Add. The host is laid out on the next line so the click can reach it.
                BooleanEditor editor = (BooleanEditor)drive.Host.StyleSheet.CreateWidget(drive.Host.RootWidget, -1, typeof(BooleanEditor), settings, "Visible", typeof(bool), true, "visible", null);
                drive.Host.LayoutWidgets();

                drive.Click(editor, 5, 5);
                Assert.True(settings.Visible);

                // Writing the property directly bypasses the editor. Only ExternalUpdate brings
                // the check back in line.
                settings.Visible = false;
                // True because the shown value changed from checked to unchecked.
                Assert.True(editor.ExternalUpdate("Visible"));
                Assert.False(editor.Enabled);
            }
        }
    }
}
