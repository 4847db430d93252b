/*
 * Turns times into "S:FF" or "M:SS:FF" text and parses such text back at one fixed frame rate, and
 * chooses ruler spacings for it. Formatting splits frames with the rate rounded to a whole number.
 * Parsing divides by the exact rate. Spacing tries frame steps first, then second steps.
 */
using System;
using System.Globalization;

namespace CalsaVel.RaldaVo.TextGen.WidgetLibrary
{
    /// <summary>
    /// Writes times as seconds and frames, "S:FF" (or "M:SS:FF" from a minute on), at a fixed frame
    /// rate, and picks ruler spacings of whole frames or whole seconds.
    /// </summary>
    public class FrameTimecodeFormatter : TimelineEditor.TimecodeFormatter
    {
        // Major spacings the ruler may use, in frames below a second and in seconds above.
        private static readonly int[] frameSteps = { 1, 2, 5, 10 };
        private static readonly int[] secondSteps = { 1, 2, 5, 10, 15, 30, 60, 120, 300, 600, 1800, 3600 };

        private readonly double framesPerSecond;

        public FrameTimecodeFormatter(double framesPerSecond)
        {
            this.framesPerSecond = framesPerSecond;
        }

        public string Convert(double time, TimelineEditor.RulerFormat format, bool truncateDecimal)
        {
            int fps = (int)Math.Round(framesPerSecond);
            // The 0.0001 tolerance keeps a time that is exactly on a frame but computes just under
            // it from landing on the frame before. For example, 2.5 s at 30 fps gives 75 frames,
            // which is "2:15".
            long frames = (long)(truncateDecimal ? Math.Floor(time * framesPerSecond + 0.0001) : Math.Round(time * framesPerSecond));
            string sign = frames < 0 ? "-" : "";
            frames = Math.Abs(frames);
            // 1950 frames at 30 fps gives 65 seconds and frame 0, which becomes "1:05:00" through
            // the minute branch.
            long seconds = frames / fps;
            long frame = frames % fps;
            if (seconds >= 60)
            {
                return string.Format(CultureInfo.InvariantCulture, "{0}{1}:{2:00}:{3:00}", sign, seconds / 60, seconds % 60, frame);
            }
            return string.Format(CultureInfo.InvariantCulture, "{0}{1}:{2:00}", sign, seconds, frame);
        }

        public double Convert(string timecode, TimelineEditor.RulerFormat format)
        {
            string text = timecode.Trim();
            bool negative = text.StartsWith("-", StringComparison.Ordinal);
            string[] parts = text.TrimStart('-').Split(':');
            double seconds = 0;
            // Every part but the last is folded in base 60 as seconds. The last part counts frames
            // only when a colon is present, otherwise it is plain seconds. For example, "1:05:15"
            // at 30 fps gives 65 + 15/30 = 65.5.
            for (int i = 0; i < parts.Length - 1; i++)
            {
                seconds = seconds * 60 + double.Parse(parts[i], CultureInfo.InvariantCulture);
            }
            double last = double.Parse(parts[parts.Length - 1], CultureInfo.InvariantCulture);
            double time = parts.Length > 1 ? seconds + last / framesPerSecond : last;
            return negative ? -time : time;
        }

        public void GetRecommendedRulerSpacing(TimelineEditor.RulerFormat format, double minimumTime, double timeToPixelScaler, out double major, out uint minorTicks, out double fpsQuantize, out bool truncateDecimal)
        {
            fpsQuantize = framesPerSecond;
            truncateDecimal = true;
            foreach (int step in frameSteps)
            {
                // The first step that reaches minimumTime wins. At 30 fps, 10 frames is about
                // 0.333 s, so a minimumTime of 0.5 falls through to the one-second step.
                if (step / framesPerSecond >= minimumTime)
                {
                    major = step / framesPerSecond;
                    minorTicks = (uint)step;
                    return;
                }
            }
            foreach (int step in secondSteps)
            {
                if (step >= minimumTime)
                {
                    major = step;
                    // Minor ticks at whole frames while they stay at least 4 pixels apart, else at
                    // tenths of the step.
                    minorTicks = step * framesPerSecond * 4 <= step * timeToPixelScaler ? (uint)Math.Round(step * framesPerSecond) : 10u;
                    return;
                }
            }
            // This is reached only when even 3600 s is below minimumTime.
            major = secondSteps[secondSteps.Length - 1];
            minorTicks = 10;
        }
    }
}
