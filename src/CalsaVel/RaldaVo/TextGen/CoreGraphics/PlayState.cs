using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Timers;

namespace CalsaVel.RaldaVo.TextGen.CoreGraphics
{
    /// <summary>
    /// The transport clock: plays a stretch of time, in seconds, at real speed. While playing,
    /// each tick of the timer it was given raises Updated with the current position. Positions
    /// follow the wall clock rather than the number of ticks, so a slow tick skips ahead instead
    /// of slowing playback down. The events come on the thread of <see cref="synchObject"/> when
    /// one is set; Play, Stop and Seek raise theirs on the caller's thread.
    /// </summary>
    public class PlayState
    {
        public delegate void StartHandler();
        public delegate void StopHandler();
        public delegate void UpdateHandler(double position);

        /// <summary>Raised when playback starts from stopped.</summary>
        public event StartHandler Started;

        /// <summary>Raised when playback stops: by Stop, or by reaching the end without looping.</summary>
        public event StopHandler Stopped;

        /// <summary>Raised with the position on every tick while playing, and by Seek and Stop(true).</summary>
        public event UpdateHandler Updated;

        /// <summary>
        /// Ticks come no faster than 30 a second, whatever the timer's interval: each one makes
        /// the editors redraw (and the titler re-render), which is wasted above a video frame rate.
        /// </summary>
        private const double MinimumTickMilliseconds = 1000.0 / 30.0;

        private readonly System.Timers.Timer timer;
        private readonly Stopwatch clock = new Stopwatch();
        private readonly object sync = new object();

        private double position;
        private double start;
        private double length;
        private bool loop;
        private bool playing;
        private bool shutDown;

        // Where the clock was last restarted from: the position is anchor + clock time.
        private double anchor;

        /// <summary>
        /// The timer drives the ticks; this object takes it over (one-shot, re-armed after each
        /// tick, so ticks never pile up behind a busy UI thread) until Shutdown.
        /// </summary>
        public PlayState(System.Timers.Timer timer)
        {
            if (timer == null)
            {
                throw new ArgumentNullException("timer");
            }

            this.timer = timer;
            timer.Stop();
            timer.AutoReset = false;
            if (timer.Interval < MinimumTickMilliseconds)
            {
                timer.Interval = MinimumTickMilliseconds;
            }
            timer.Elapsed += timer_Elapsed;
        }

        /// <summary>
        /// The object (a WinForms control) on whose thread the ticks are raised; null raises them
        /// on a pool thread. It is the timer's SynchronizingObject.
        /// </summary>
        public ISynchronizeInvoke synchObject
        {
            get { return timer.SynchronizingObject; }
            set { timer.SynchronizingObject = value; }
        }

        /// <summary>
        /// The current position in seconds: the last one reported by a tick, or set by Play, Seek
        /// or Stop. 0 before anything has played.
        /// </summary>
        public double PlayPosition
        {
            get
            {
                lock (sync)
                {
                    return position;
                }
            }
        }

        /// <summary>
        /// The length given to the last Play: playback runs from its start to start + length.
        /// </summary>
        public double PlayLength
        {
            get
            {
                lock (sync)
                {
                    return length;
                }
            }
        }

        public bool Playing
        {
            get
            {
                lock (sync)
                {
                    return playing;
                }
            }
        }

        /// <summary>
        /// Plays from start for length seconds (a negative length counts as 0). Without loop the
        /// clock stops at start + length, reporting that end position before Stopped; with loop it
        /// wraps back to start and goes on until stopped. Calling Play while playing restarts it
        /// from the new start without raising Stopped or Started.
        /// </summary>
        public void Play(double start, double length, bool loop)
        {
            bool wasPlaying;
            lock (sync)
            {
                if (shutDown)
                {
                    return;
                }

                wasPlaying = playing;
                this.start = start;
                this.length = Math.Max(0, length);
                this.loop = loop;
                position = start;
                anchor = start;
                playing = true;
                clock.Reset();
                clock.Start();
                timer.Start();
            }

            if (!wasPlaying && Started != null)
            {
                Started();
            }
        }

        /// <summary>
        /// Stops playing; does nothing when not playing. With rewind the position goes back to the
        /// start of the last Play and Updated reports it (a stop); without, the position stays
        /// where the last tick or seek put it and no Updated is raised (a pause). Stopped follows.
        /// </summary>
        public void Stop(bool rewind)
        {
            double stoppedAt;
            lock (sync)
            {
                if (!playing || shutDown)
                {
                    return;
                }

                playing = false;
                clock.Stop();
                timer.Stop();
                if (rewind)
                {
                    position = start;
                }
                stoppedAt = position;
            }

            if (rewind && Updated != null)
            {
                Updated(stoppedAt);
            }
            if (Stopped != null)
            {
                Stopped();
            }
        }

        /// <summary>
        /// Moves the position; while playing, playback goes on from there (past the end, the next
        /// tick ends or wraps it). With update, Updated reports the new position at once; without,
        /// the next tick reports it while playing, and nothing does when stopped.
        /// </summary>
        public void Seek(double time, bool update)
        {
            lock (sync)
            {
                if (shutDown)
                {
                    return;
                }

                position = time;
                if (playing)
                {
                    anchor = time;
                    clock.Reset();
                    clock.Start();
                }
            }

            if (update && Updated != null)
            {
                Updated(time);
            }
        }

        /// <summary>
        /// Stops for good, without raising any event, and lets go of the timer (its owner
        /// disposes it). Later calls do nothing.
        /// </summary>
        public void Shutdown()
        {
            lock (sync)
            {
                if (shutDown)
                {
                    return;
                }

                shutDown = true;
                playing = false;
                clock.Stop();
                timer.Stop();
                timer.Elapsed -= timer_Elapsed;
            }
        }

        private void timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            double now;
            bool finished = false;
            lock (sync)
            {
                // A tick queued before a Stop or Shutdown arrives after it and is ignored.
                if (!playing || shutDown)
                {
                    return;
                }

                now = anchor + clock.Elapsed.TotalSeconds;
                double end = start + length;
                if (now >= end)
                {
                    if (loop && length > 0)
                    {
                        now = start + (now - start) % length;
                        anchor = now;
                        clock.Reset();
                        clock.Start();
                    }
                    else
                    {
                        now = end;
                        playing = false;
                        clock.Stop();
                        finished = true;
                    }
                }
                position = now;
            }

            if (Updated != null)
            {
                Updated(now);
            }

            if (finished)
            {
                if (Stopped != null)
                {
                    Stopped();
                }
                return;
            }

            lock (sync)
            {
                // An Updated handler may have stopped playback.
                if (playing && !shutDown)
                {
                    timer.Start();
                }
            }
        }
    }
}
