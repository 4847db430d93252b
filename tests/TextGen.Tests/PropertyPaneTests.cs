using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

using CalsaVel.RaldaVo.TextGen.CoreGraphics;
using CalsaVel.RaldaVo.TextGen.CoreGraphics.FilterLibrary;
using CalsaVel.RaldaVo.TextGen.CoreGraphics.Layout;
using CalsaVel.RaldaVo.TextGen.CoreGraphics.NodeLibrary;
using CalsaVel.RaldaVo.TextGen.CoreUI;
using CalsaVel.RaldaVo.TextGen.WidgetLibrary;
using Xunit;

namespace CalsaVel.RaldaVo.TextGen.Tests
{
    /// <summary>
    /// The property pane of a TitlerEditor opened the way Program opens it, and the popup editors
    /// its value editors open.
    /// </summary>
    public sealed class PropertyPaneTests : IDisposable
    {
        private readonly Drive drive = new Drive();
        private readonly TitlerEditor editor;
        private readonly Titler titler = new Titler();

        public PropertyPaneTests()
        {
            drive.Form.ClientSize = new Size(1024, 700);
            editor = new TitlerEditor(drive.Host.StyleSheet, null);
            TimelineEditor.RulerFormat format = new TimelineEditor.RulerFormat();
            format.Formatter = new FrameTimecodeFormatter(30);
            editor.SetRulerFormat(format);
            editor.Box.ContentRectangle = new LayoutRectangle(LayoutRectangle.Preset.FillParent);
            drive.Host.RootWidget.Add(editor);
            editor.DataContext = titler;
            drive.Host.LayoutWidgets();
            Application.DoEvents();
        }

        public void Dispose()
        {
            drive.Dispose();
        }

        private T Part<T>(Node within, string id) where T : Node
        {
            drive.Host.LayoutWidgets();
            Widget widget = within as Widget;
            return (T)(widget != null ? widget.Skin.FindChildById(id, true) : within.FindChildById(id, true));
        }

        private void SelectNewBlock()
        {
            drive.Click(Part<Check>(editor, "addtext"), 5, 5);
            drive.Key(Keys.Escape);
        }

        [Fact]
        public void AutomationCheckAddsAndRemovesThePropertysTimelineRow()
        {
            SelectNewBlock();
            Assert.IsType<MetaTextNode>(editor.ActivePropertyEditor.AttachedProperty);
            Check automation = Part<Check>(editor.ActivePropertyEditor, "automation_Opacity");

            drive.Click(automation, 5, 5);
            Assert.True(automation.Enabled);
            Assert.NotNull(titler.AnimationTimeline.FindRow(titler, "MetaTextNodes.[0].Opacity", true));

            drive.Click(automation, 5, 5);
            Assert.False(automation.Enabled);
            Assert.Null(titler.AnimationTimeline.FindRow(titler, "MetaTextNodes.[0].Opacity", true));
        }

        [Fact]
        public void PreferencesGetNoAutomationChecks()
        {
            Assert.Same(editor, editor.ActivePropertyEditor.DataContext);
            Assert.NotNull(Part<Node>(editor.ActivePropertyEditor, "editor_SafeArea"));
            Assert.Null(Part<Node>(editor.ActivePropertyEditor, "automation_SafeArea"));
        }

        [Fact]
        public void ColourSwatchOpensPopupBesideItWhoseRowsFollowTheColourSpace()
        {
            ColorEditor background = Part<ColorEditor>(editor.ActivePropertyEditor, "editor_BackgroundColor");
            drive.Click(Part<CanvasNode>(background, "colorPanel"), 3, 3);
            MetaObjectEditor popup = Assert.IsType<MetaObjectEditor>(drive.Host.ModalWidget);
            Assert.NotNull(((CanvasNode)popup.Skin.FindChildById("frame")).BubbleTail);
            Assert.NotNull(Part<Node>(popup, "editor_Red"));

            drive.Click(Part<Combo>(popup, "combo"), 5, 5);
            WidgetHost dropdown = Application.OpenForms.OfType<WidgetHostForm>().Last().Host;
            new Drive.Other(dropdown).Click((CanvasNode)dropdown.RootWidget.Skin.FindChildById("item_1"), 5, 5);

            Assert.Null(Part<Node>(popup, "editor_Red"));
            NumericEditor value = Part<NumericEditor>(popup, "editor_Value");
            drive.Drag((CanvasNode)value.FindChildById("trackbar"), 5, 5, 60, 0);
            Color colour = editor.Preferences.BackgroundColor.Color;
            Assert.True(colour.R > 0 && colour.R == colour.B, colour.ToString());

            drive.Click(Part<CanvasNode>(popup, "close"), 5, 5);
            Assert.Null(drive.Host.ModalWidget);
            Assert.Null(popup.Parent);
        }

        [Fact]
        public void DismissPopupEditorClosesOnlyItsOwnPopup()
        {
            bool closed = false;
            ColorEditor background = Part<ColorEditor>(editor.ActivePropertyEditor, "editor_BackgroundColor");
            Factory.PopupModalEditor("t", new ColorEditState(new XmlColorFloat()), string.Empty, background, null, PointF.Empty, true, null, () => closed = true);

            Factory.DismissPopupEditor(editor.ActivePropertyEditor);
            Assert.NotNull(drive.Host.ModalWidget);
            Factory.DismissPopupEditor(background);
            Assert.Null(drive.Host.ModalWidget);
            Assert.True(closed);
        }

        [Fact]
        public void VerticalSplitterDragMovesTheColumnEdgeAndEscapeRestoresIt()
        {
            CanvasNode splitter = Part<CanvasNode>(editor, "vsplitter");
            CanvasNode column = Part<CanvasNode>(editor, "propertycolumn");
            float left = column.Convert(new PointF(0, 0), 1u, null).X;
            float width = column.Dimensions.Width;

            drive.Drag(splitter, 2, 100, -80, 0, true);
            drive.Host.LayoutWidgets();
            Assert.Equal(left, column.Convert(new PointF(0, 0), 1u, null).X);
            Assert.Equal(width, column.Dimensions.Width);

            drive.Drag(splitter, 2, 100, -80, 0);
            drive.Host.LayoutWidgets();
            Assert.Equal(left - 80, column.Convert(new PointF(0, 0), 1u, null).X, 0);
            Assert.Equal(width + 80, column.Dimensions.Width, 0);
        }

        [Fact]
        public void TimelineSplitterEscapeRestoresThePreference()
        {
            CanvasNode splitter = Part<CanvasNode>(editor, "timelinesplitter");
            drive.Drag(splitter, 100, 2, 0, -60);
            Assert.Equal(-60, editor.Preferences.SplitterOffset, 0);

            drive.Drag(splitter, 100, 2, 0, -40, true);
            Assert.Equal(-60, editor.Preferences.SplitterOffset, 0);
        }
    }
}