/*
 * Declares the timeline editor's shared types: a holder that pairs a collection with an editor,
 * callback signatures, transport commands, a row label that rebuilds its control widgets whenever
 * its bound row changes, and a time ruler. The ruler is drawn by RulerFormat.Draw, which first
 * asks GetMajorAndMinorTicks for a tick spacing and then draws major lines, minor lines and labels
 * across the visible span. Tick spacing and label text both come from a pluggable
 * TimecodeFormatter. Without a formatter the ruler falls back to one major unit with ten
 * subdivisions and draws no labels.
 */
#region Using directives

using System;
using System.ComponentModel;
using System.Windows.Forms;
using System.Drawing;
using Sony.RaldaVo.TextGen.CoreGraphics;
using Sony.RaldaVo.TextGen.CoreGraphics.FilterLibrary;
using Sony.RaldaVo.TextGen.CoreGraphics.NodeLibrary;
using Sony.RaldaVo.TextGen.CoreGraphics.Timeline;
using Sony.RaldaVo.TextGen.CoreUI;

#endregion

namespace Sony.RaldaVo.TextGen.WidgetLibrary
{
    // This stuff gets dropped onto collections to create new ones
    internal class CollectionPalette
    {
        /// <summary>
        /// Fixed at construction; the Editor field below is left null until something assigns it.
        /// </summary>
        public readonly ICollection Collection;
        public CollectionPalette(ICollection collection) { Collection = collection; }
        public CollectionEditor Editor;
    }

    public partial class TimelineEditor : Editor, ITemporalEditor
    {
        public delegate void ViewChangeHandler();
        public delegate void RowChangeHandler(Row row);
        public delegate void MetaTextEffectDropHandler(MetaTextEffect effect, int ixPos);
        /// <summary>
        /// Enumeration of timeline transport commands.
        /// </summary>
        public enum TransportCommand
        {
            /// <summary>
            /// Start playback.
            /// </summary>
            Play,
            /// <summary>
            /// Start playback from the beginning of the timeline.
            /// </summary>
            PlayFromStart,
            /// <summary>
            /// Pause playback.
            /// </summary>
            Pause,
            /// <summary>
            /// Stop playback.
            /// </summary>
            Stop,
            /// <summary>
            /// Move to start of timeline.
            /// </summary>
            Home,
            /// <summary>
            /// Move to end of timeline.
            /// </summary>
            End
        }

        public partial class RowLabel : Editor
        {
            public delegate void RowChangeHandler(Row row);
            
            // The editor passed to the row change callback is the relevant property editor the user interacted with.
            public delegate void RowChangeHandlerEx(Row row, Editor editor);

            /// <summary>
            /// Switches the "odd" and "even" activation tags in opposite directions, so exactly one
            /// of the two is active after any set.
            /// </summary>
            public bool OddShading
            {
                get { return oddShading; }
                set
                {
                    ToggleActivationTags("odd", value);
                    ToggleActivationTags("even", !value);
                    oddShading = value;
                }
            }
            /// <summary>
            /// Hands the wheel event to the nearest TimelineEditor ancestor, passing an empty point
            /// in place of the hit position.
            /// </summary>
            public override bool OnMouseWheel(CanvasNode hit, int delta, PointF ptf)
            {
                TimelineEditor tle = (TimelineEditor)hit.GetParentOfType(typeof(TimelineEditor));
                return tle.OnMouseWheel(this, delta, new PointF());
            }

            /// <summary>
            /// Returns true for every sub-node, so drags that start on any child are handled by the
            /// label itself.
            /// </summary>
            public override bool PromoteDrag(Node subhit)
            {
                return true;
            }

            public override void OnDataContextChange(bool typechange)
            {
                // we really have to ensure we remove ALL old widgets in existence before re-adding the new ones
                CanvasNode cascadePanel = (CanvasNode)Skin.FindChildById("cascade");
                // Each panel is optional in the skin; a panel that is not found is skipped, and
                // its widgets are not built.
                CanvasNode expandPanel = (CanvasNode)Skin.FindChildById("toggle");
                CanvasNode buttonsPanel = (CanvasNode)Skin.FindChildById("buttons");
                CanvasNode minmaxPanel = (CanvasNode)Skin.FindChildById("minmax");
                if (cascadePanel != null)
                {
                    // Clearing first stops widgets bound to the previous row from piling up next
                    // to the new ones on each context change.
                    cascadePanel.RemoveAll();
                    if (row.IsCascadeable)
                    {
                        BooleanEditor cascadeMaster = (BooleanEditor)StyleSheet.CreateWidget(cascadePanel, 0,
                            typeof(BooleanEditor), this.row, "Cascade.Enabled", typeof(bool), true, "cascade", RowLabel_Changed);
                        Check cascadePopupCheck = (Check)StyleSheet.CreateWidget(cascadePanel, -1, typeof(Check), null, string.Empty, null,
                            true, "cascadepopup", RowLabel_Changed);
                        cascadeMaster.TooltipText = Resources.Tooltips.CascadeToggle;
                        cascadePopupCheck.TooltipText = Resources.Tooltips.CascadeProperties;
                    }
                }
                if (expandPanel != null)
                {
                    expandPanel.RemoveAll();
                    BooleanEditor rollup = (BooleanEditor)StyleSheet.CreateWidget(expandPanel, -1, typeof(BooleanEditor),
                        row, "Expanded", typeof(bool), true, "expand", RowLabel_Changed);
                    rollup.TooltipText = Resources.Tooltips.ExpandCollapse;
                    // if a subrow is expanded, make sure the parent is too
                    RowLabel_Changed(rollup, ChangeDetails.Undefined);
                }
                if (minmaxPanel != null)
                {
                    minmaxPanel.RemoveAll();
                    BooleanEditor maximize = (BooleanEditor)StyleSheet.CreateWidget(minmaxPanel, -1, typeof(BooleanEditor),
                        row, "Maximized", typeof(bool), true, "maximize", RowLabel_Changed);
                    maximize.TooltipText = Resources.Tooltips.Maximize;
                }
                if (buttonsPanel != null)
                {
                    buttonsPanel.RemoveAll();
                    // The save-to-collection button is only offered on rows at level 1; delete and
                    // mute are added for every row.
                    if (row != null && row.Level == 1)
                    {
                        Check save = (Check)StyleSheet.CreateWidget(buttonsPanel, -1, typeof(Check), null, string.Empty, null,
                            true, "save", RowLabel_Changed);
                        save.TooltipText = Resources.Tooltips.SaveToCollection;
                    }
                    Check delete = (Check)StyleSheet.CreateWidget(buttonsPanel, -1, typeof(Check), null, string.Empty, null,
                        true, "delete", RowLabel_Changed);
                    delete.TooltipText = Resources.Tooltips.DeleteRow;
                    BooleanEditor mute = (BooleanEditor)StyleSheet.CreateWidget(buttonsPanel, -1, typeof(BooleanEditor),
                        row, "Muted", typeof(bool), true, "mute", RowLabel_Changed);
                    mute.TooltipText = Resources.Tooltips.MuteRow;
                }
            }
        }

        public class RulerFormat
        {
            public enum Format
            {
                SFPOSFMT_SAMPLES,
                SFPOSFMT_TIME,
                SFPOSFMT_TIME_METRIC,
                SFPOSFMT_FRAMES,
                SFPOSFMT_FRAMES_METRIC,
                SFPOSFMT_MUSIC_TIME,
                /// <summary>
                /// Aliasing to MUSIC_TIME means the next member, SMPTE_NONDROP, takes MUSIC_TIME +
                /// 1, so every later value is positional; the int-to-Format cast in the constructor
                /// depends on this order.
                /// </summary>
                SFPOSFMT_BEATS = SFPOSFMT_MUSIC_TIME,
                SFPOSFMT_SMPTE_NONDROP,
                SFPOSFMT_SMPTE_NONDROP_30,
                SFPOSFMT_SMPTE_DROP,
                SFPOSFMT_SMPTE_EBU,
                SFPOSFMT_SMPTE_FILMSYNC,
                SFPOSFMT_NANOTIME,
                SFPOSFMT_MICROSEC,
                SFPOSFMT_MUSIC_TIME_LENGTH,
                SFPOSFMT_MUSIC_TIME_METRIC,
                SFPOSFMT_FEETANDFRAMES_16MM,
                SFPOSFMT_FEETANDFRAMES_35MM,
                SFPOSFMT_CDTIME,
                SFPOSFMT_SMPTE_FILMSYNC_IVTC,
                SFPOSFMT_TIME_COMPACT_TO_MINUTES,
                UNDEFINED_FORMAT = 1000
            }

            /// <summary>
            /// Stays UNDEFINED_FORMAT, with all rates and counts zero, when the parameterless
            /// constructor is used.
            /// </summary>
            Format eFormat = Format.UNDEFINED_FORMAT;
            double dSampleRate;
            double dFrameRate;
            double dTempo;
            int beatValue;
            int beatsPerMeasure;
            int ticksPerBeat;
            private TimecodeFormatter formatter;
            public TimecodeFormatter Formatter { get { return formatter; } set { formatter = value; } }

            public RulerFormat() { }
            /// <summary>
            /// This is so we can swipe the parameters from a Sony bulk req
            /// without having to delve too deeply into Sony libraries.
            /// </summary>
            public RulerFormat(int eFormat, uint dwSampleRate, double dFrameRate, double dTempo, short wBeatValue, short wBeatsPerMeasure, int cTicksPerBeat)
            {
                // The int is cast without range checking, so a value with no named member is
                // stored as is.
                this.eFormat = (Format)eFormat;
                this.dSampleRate = dwSampleRate;
                this.dFrameRate = dFrameRate;
                this.dTempo = dTempo;
                this.beatValue = wBeatValue;
                this.beatsPerMeasure = wBeatsPerMeasure;
                this.ticksPerBeat = cTicksPerBeat;
            }

            /// <summary>
            /// Sizes the major tick interval so that one label fits between ticks. screenRange is
            /// the width in pixels, visibleRange is the visible length as a fraction of the
            /// timeline, and timeRange is the total time.
            /// </summary>
            private void GetMajorAndMinorTicks(GraphicsState gs, TextNode textStyle, double screenRange, double visibleRange, double timeRange,
                out double major, out double fpsQuantize, out uint minorTicks, out bool truncate)
            {
                if (formatter != null)
                {
                    // A label for the full time range, formatted without truncation and padded
                    // with "()", serves as the widest text a tick is likely to carry.
                    string recommendedFormat = formatter.Convert(timeRange, this, false) + "()";
                    SizeF size = gs.Graphics.MeasureString(recommendedFormat, textStyle.Font);
                    // Despite its name, this is time per pixel. For example, a visible fraction of
                    // 0.5 of a 60-unit range over 300 pixels gives 0.1 units per pixel.
                    double singleSampleToPixels = visibleRange * timeRange / screenRange;
                    // The label's pixel width is converted to the stretch of time it covers; a
                    // 50-pixel label at 0.1 units per pixel covers 5 units.
                    double recommendedString = size.Width * singleSampleToPixels;
                    recommendedString *= 1.8; // give us some breathing room between intervals
                    // Passes the minimum label interval in time units and its reciprocal, pixels
                    // per time unit, and lets the formatter choose the spacing.
                    formatter.GetRecommendedRulerSpacing(this, recommendedString, 1 / singleSampleToPixels, out major, out minorTicks, out fpsQuantize, out truncate);
                }
                else
                {
                    major = 1;
                    minorTicks = 10;
                    fpsQuantize = 0;
                    truncate = false;
                }
            }
            /// <summary>
            /// Snaps a time to the nearest whole frame. For example, 1.02 at 30 fps is 30.6, which
            /// rounds to 31 frames and returns about 1.0333. An fps at or below the tiny threshold,
            /// including zero, leaves the time unchanged.
            /// </summary>
            private double QuantizeTime(double time, double fps)
            {
                if (fps > 0.0000001)
                {
                    double frames = Math.Round(time * fps);
                    time = frames / fps;
                }
                return time;
            }

            /// <summary>
            /// start and length are fractions of the timeline, not absolute times; timeRange
            /// converts between the two.
            /// </summary>
            public void Draw(GraphicsState gs, SizeF dimensions, double start, double length, double timeRange, TextNode textStyle)
            {
                double major;
                double fps;

                uint minorTicks;
                bool truncate;
                GetMajorAndMinorTicks(gs, textStyle, dimensions.Width, length, timeRange, out major, out fps, out minorTicks, out truncate);
                // Converts the formatter's interval, given in time units, to the same fractional
                // scale as start and length.
                double majorTime = major / timeRange;
                // Rounds down to a multiple of the interval, so the first tick can sit left of the
                // visible edge. For example, start 0.12 with an interval of 0.05 gives 0.10.
                double startTime = Math.Floor(start / majorTime) * majorTime;
                // Counts intervals from zero to the right edge, not from startTime. With start
                // 0.12, length 0.2 and an interval of 0.05, 0.32 / 0.05 = 6.4 rounds up to 7.
                int count = (int)Math.Ceiling((start + length) / majorTime);

                using (Pen penMajor = new Pen(Color.FromArgb(180, 0, 0, 0), 1.5f))
                using (Pen penMinor = new Pen(Color.FromArgb(100, 0, 0, 0)))
                using (Brush brush = textStyle.Style.CreateFillBrush(textStyle))
                {
                    StringFormat format = textStyle.GetFormat();

                    // Pixels per fractional unit, which maps (time - start) to an x position.
                    double scaler = dimensions.Width / length;
                    // The pixel gap between minor ticks, or zero when the formatter asks for no
                    // subdivisions.
                    double minorSpace = (minorTicks > 0 ? majorTime / minorTicks * scaler : 0);
                    // Major lines run over the lower half of the strip. Minor lines start at
                    // majorTop and cover only the lower quarter, so they are the shorter marks.
                    float minorTop = dimensions.Height - dimensions.Height / 2;
                    float majorTop = dimensions.Height - dimensions.Height / 4;
                    double time = startTime;
                    for (int i = 0; i < count; i++)
                    {
                        float x = (float)((time - start) * scaler);
                        gs.Graphics.DrawLine(penMajor, x, minorTop, x, dimensions.Height);

                        // Starts at 1 and stops before minorTicks because the major line already
                        // marks both ends; ten subdivisions draw nine minor lines.
                        for (int j = 1; j < minorTicks; j++)
                        {
                            float minorX = (float)(x + j * minorSpace);
                            gs.Graphics.DrawLine(penMinor, minorX, majorTop, minorX, dimensions.Height);
                        }
                        if (formatter != null)
                        {
                            // The fractional time is converted back to absolute time and
                            // frame-snapped before formatting. The label box is one major interval
                            // wide, starting at the tick.
                            string text = formatter.Convert(QuantizeTime(time * timeRange, fps), this, truncate);
                            gs.Graphics.DrawString(text, textStyle.Font, brush,
                                new RectangleF(x, 0, (float)(majorTime * scaler), dimensions.Height),
                                format);
                        }
                        time += majorTime;
                    }
                }
            }
        }

        /// <summary>
        /// Converts between times and timecode strings for a given RulerFormat and picks ruler
        /// spacing. As Draw uses it, major is returned in absolute time units and minorTicks is the
        /// number of subdivisions per major interval. fpsQuantize is the frame rate labels are
        /// rounded to, where zero disables rounding, and truncateDecimal is passed back to Convert
        /// when labels are drawn.
        /// </summary>
        public interface TimecodeFormatter
        {
            string Convert(double time, RulerFormat format, bool truncateDecimal);
            double Convert(string timecode, RulerFormat format);
            void GetRecommendedRulerSpacing(RulerFormat format, double minimumTime, double timeToPixelScaler,
                out double major, out uint minorTicks, out double fpsQuantize, out bool truncateDecimal);
        }

        private enum DragItem
        {
            None,
            Cursor,
            RowSplitter,
            RulerDrag
        }
    }
}
