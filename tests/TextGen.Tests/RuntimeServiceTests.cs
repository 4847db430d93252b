/*
 * Exercises the runtime services on their own, without the editor. It covers SerialWorkQueue
 * ordering, keyed replacement and shutdown, PlayState transport and threading, SerializerCache
 * round trips, Composite and ImageManager buffer operations, and AsyncCall.AutoInvoke. Worker and
 * timer threads report back through locked lists, reset events and a CountdownEvent. Every wait is
 * capped by Patience, so a hang fails the test instead of stalling the run. Tests that need the UI
 * thread create a Control and pump Application.DoEvents while waiting, because calls marshalled to
 * that control run only when its messages are processed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;

using CalsaVel.RaldaVo.TextGen.CoreGraphics;
using CalsaVel.RaldaVo.TextGen.CorePrimitives;
using CalsaVel.RaldaVo.TextGen.CoreUI;
using Xunit;

namespace CalsaVel.RaldaVo.TextGen.Tests
{
    public class RuntimeServiceTests
    {
        private static readonly TimeSpan Patience = TimeSpan.FromSeconds(10);

        /// <summary>
        /// Public, with plain settable properties, a list and a nested object; it is the object
        /// graph the serializer test writes and reads back.
        /// </summary>
        public class Document
        {
            public string Name { get; set; }
            public List<double> Values { get; set; }
            public Document Child { get; set; }
        }

        /// <summary>
        /// QueueWorkItem receives one of these together with its argument, and the same string goes
        /// both to the work delegate and to the cancel delegate.
        /// </summary>
        private delegate void Job(string name);

        [Fact]
        public void WorkQueueRunsItemsOneAtATimeInOrderOnItsOwnThread()
        {
            SerialWorkQueue queue = new SerialWorkQueue();
            List<string> ran = new List<string>();
            HashSet<int> threads = new HashSet<int>();
            CountdownEvent done = new CountdownEvent(5);
            // Both collections are written under one lock on the queue's thread and read by the
            // test thread afterwards; the CountdownEvent reaches zero after the fifth item.
            Job work = delegate(string name)
            {
                lock (ran)
                {
                    ran.Add(name);
                    threads.Add(Thread.CurrentThread.ManagedThreadId);
                }
                done.Signal();
            };

            for (int i = 0; i < 5; i++)
            {
                // All five share a key but pass false as the flag, so nothing is replaced: they
                // run in queue order on a single thread that is not the test's.
                queue.QueueWorkItem("render", false, work, null, "item" + i);
            }

            Assert.True(done.Wait(Patience));
            queue.ShutDown();
            Assert.Equal(new[] { "item0", "item1", "item2", "item3", "item4" }, ran);
            Assert.Single(threads);
            Assert.DoesNotContain(Thread.CurrentThread.ManagedThreadId, threads);
        }

        [Fact]
        public void WorkQueueReplacesAWaitingItemWithTheSameKeyAndCancelsIt()
        {
            SerialWorkQueue queue = new SerialWorkQueue();
            ManualResetEventSlim release = new ManualResetEventSlim(false);
            ManualResetEventSlim blocking = new ManualResetEventSlim(false);
            ManualResetEventSlim finished = new ManualResetEventSlim(false);
            List<string> ran = new List<string>();
            List<string> cancelled = new List<string>();
            // Signals that the queue's thread is busy, then holds it until release is set, so the
            // items queued next wait instead of running.
            Job block = delegate(string name)
            {
                blocking.Set();
                release.Wait(Patience);
                lock (ran)
                {
                    ran.Add(name);
                }
            };
            Job work = delegate(string name)
            {
                lock (ran)
                {
                    ran.Add(name);
                }
                if (name == "last")
                {
                    finished.Set();
                }
            };
            Job cancel = delegate(string name)
            {
                lock (cancelled)
                {
                    cancelled.Add(name);
                }
            };

            queue.QueueWorkItem("render", true, block, cancel, "running");
            Assert.True(blocking.Wait(Patience));
            // Only "a" and "b" share a key with the flag set. "kept" has the flag clear and so
            // leaves "b" waiting, and "last" sets finished once everything before it has run.
            queue.QueueWorkItem("render", true, work, cancel, "a");
            queue.QueueWorkItem("other", true, work, cancel, "c");
            queue.QueueWorkItem("render", true, work, cancel, "b");
            queue.QueueWorkItem("render", false, work, cancel, "kept");
            queue.QueueWorkItem("tail", false, work, cancel, "last");
            release.Set();

            Assert.True(finished.Wait(Patience));
            queue.ShutDown();
            // The running item is not interrupted; "a" gives way to "b", which queues behind "c".
            Assert.Equal(new[] { "running", "c", "b", "kept", "last" }, ran);
            // Only the replaced item reaches the cancel delegate; "running" was never waiting, so
            // it completes.
            Assert.Equal(new[] { "a" }, cancelled);
        }

        [Fact]
        public void WorkQueueShutDownCancelsWaitingItemsAndLaterOnes()
        {
            SerialWorkQueue queue = new SerialWorkQueue();
            ManualResetEventSlim release = new ManualResetEventSlim(false);
            ManualResetEventSlim blocking = new ManualResetEventSlim(false);
            List<string> ran = new List<string>();
            List<string> cancelled = new List<string>();
            // This block records nothing, so ran stays empty unless a waiting item runs after the
            // release.
            Job block = delegate(string name)
            {
                blocking.Set();
                release.Wait(Patience);
            };
            Job work = delegate(string name)
            {
                lock (ran)
                {
                    ran.Add(name);
                }
            };
            Job cancel = delegate(string name)
            {
                lock (cancelled)
                {
                    cancelled.Add(name);
                }
            };

            queue.QueueWorkItem("render", true, block, cancel, "running");
            Assert.True(blocking.Wait(Patience));
            queue.QueueWorkItem("x", false, work, cancel, "waiting1");
            queue.QueueWorkItem("y", false, work, cancel, "waiting2");
            // ShutDown while "running" is busy cancels both waiting items in queue order, and an
            // item queued afterwards is cancelled instead of run. The 200 ms sleep gives the
            // worker time to run anything that got through.
            queue.ShutDown();
            queue.QueueWorkItem("z", false, work, cancel, "late");
            release.Set();
            Thread.Sleep(200);

            Assert.Empty(ran);
            Assert.Equal(new[] { "waiting1", "waiting2", "late" }, cancelled);
        }

        /// <summary>
        /// Counts PlayState's events. One lock on Updates covers all three counters because events
        /// may arrive on timer threads, and Stopped lets a test wait for playback to end.
        /// </summary>
        private sealed class Recorder
        {
            public readonly List<double> Updates = new List<double>();
            public int Starts;
            public int Stops;
            public readonly ManualResetEventSlim Stopped = new ManualResetEventSlim(false);

            public Recorder(PlayState state)
            {
                state.Started += delegate { lock (Updates) { Starts++; } };
                state.Stopped += delegate { lock (Updates) { Stops++; } Stopped.Set(); };
                state.Updated += delegate(double position) { lock (Updates) { Updates.Add(position); } };
            }

            /// <summary>
            /// Copies under the lock, so a tick arriving meanwhile cannot change the list being
            /// read.
            /// </summary>
            public double[] Snapshot()
            {
                lock (Updates)
                {
                    return Updates.ToArray();
                }
            }
        }

        [Fact]
        public void PlayStateTicksOnTheThreadOfItsSynchronizingControl()
        {
            using (Control control = new Control())
            using (System.Timers.Timer timer = new System.Timers.Timer(1.0))
            {
                // Reading Handle makes sure the window handle exists, which marshalling to the
                // control needs; synchObject then routes PlayState's events onto this thread.
                control.CreateControl();
                IntPtr handle = control.Handle;
                PlayState state = new PlayState(timer);
                state.synchObject = control;
                int uiThread = Thread.CurrentThread.ManagedThreadId;
                HashSet<int> threads = new HashSet<int>();
                bool stopped = false;
                state.Updated += delegate { threads.Add(Thread.CurrentThread.ManagedThreadId); };
                state.Stopped += delegate { stopped = true; };

                // Plays 0 to 0.2 without looping. The loop pumps messages so ticks marshalled to
                // the control run, and it ends on Stopped or after Patience. Every Updated must
                // have come from the UI thread, which is also why threads needs no lock.
                state.Play(0, 0.2, false);
                DateTime deadline = DateTime.Now + Patience;
                while (!stopped && DateTime.Now < deadline)
                {
                    Application.DoEvents();
                    Thread.Sleep(5);
                }

                Assert.True(stopped);
                Assert.Equal(new[] { uiThread }, threads);
                Assert.Equal(0.2, state.PlayPosition, 10);
                state.Shutdown();
            }
        }

        [Fact]
        public void PlayStateSeekMovesThePositionAndPlaybackGoesOnFromThere()
        {
            using (System.Timers.Timer timer = new System.Timers.Timer(1.0))
            {
                PlayState state = new PlayState(timer);
                Recorder recorder = new Recorder(state);

                // Stopped: Seek with update reports at once; without, it only moves the position.
                state.Seek(3.0, true);
                Assert.Equal(new[] { 3.0 }, recorder.Snapshot());
                state.Seek(4.0, false);
                Assert.Equal(4.0, state.PlayPosition);
                Assert.Single(recorder.Snapshot());

                // Playing 0..60 s: a seek near the end makes it finish within a moment.
                state.Play(0, 60, false);
                // After the seek, the remaining 0.1 s plays out, and the position ends exactly at
                // 60 rather than past it.
                state.Seek(59.9, false);
                Assert.True(recorder.Stopped.Wait(Patience));
                Assert.Equal(60, state.PlayPosition, 10);
                Assert.False(state.Playing);
                state.Shutdown();
            }
        }

        [Fact]
        public void PlayStateStopRewindsPauseHoldsAndLoopWraps()
        {
            using (System.Timers.Timer timer = new System.Timers.Timer(1.0))
            {
                PlayState state = new PlayState(timer);
                Recorder recorder = new Recorder(state);

                // Stop(true) returns to where play started, 2, and reports it as the last update;
                // Stop(false) keeps the position reached, 7.
                state.Play(2, 10, false);
                state.Seek(5, false);
                state.Stop(true);
                Assert.False(state.Playing);
                Assert.Equal(2, state.PlayPosition);
                Assert.Equal(2, recorder.Snapshot()[recorder.Snapshot().Length - 1]);
                Assert.Equal(1, recorder.Stops);

                state.Play(2, 10, false);
                state.Seek(7, false);
                state.Stop(false);
                Assert.Equal(7, state.PlayPosition);
                Assert.Equal(2, recorder.Stops);
                // Stopping when already stopped raises no second Stopped event.
                state.Stop(true);
                Assert.Equal(2, recorder.Stops);

                int before = recorder.Snapshot().Length;
                // With looping, 0 to 0.1 is still playing after 500 ms. Every update since must
                // lie in [0, 0.0999999], so a wrap never reports the end value 0.1. At least one
                // value above 0 shows that time moved.
                state.Play(0, 0.1, true);
                Thread.Sleep(500);
                Assert.True(state.Playing);
                state.Stop(false);
                double[] looped = new double[recorder.Snapshot().Length - before];
                Array.Copy(recorder.Snapshot(), before, looped, 0, looped.Length);
                Assert.Contains(looped, p => p > 0.0);
                Assert.All(looped, p => Assert.InRange(p, 0.0, 0.0999999));

                // After Shutdown, Play no longer starts playback.
                state.Shutdown();
                state.Play(0, 1, false);
                Assert.False(state.Playing);
            }
        }

        [Fact]
        public void SerializerCacheRoundTripsThroughStreamsAndFiles()
        {
            Document document = new Document
            {
                Name = "Title",
                Values = new List<double> { 1.5, -2, 1e-3 },
                Child = new Document { Name = "Line" }
            };

            MemoryStream first = new MemoryStream();
            // Writing leaves the stream at its end, so it is rewound before each read.
            SerializerCache.Serialize(document, first);
            first.Seek(0, SeekOrigin.Begin);
            MemoryStream copy = new MemoryStream();
            // CopyStream takes the destination first and the source second; equal lengths show the
            // whole stream was copied.
            SerializerCache.CopyStream(copy, first);
            Assert.Equal(first.Length, copy.Length);
            copy.Seek(0, SeekOrigin.Begin);

            // With true, Deserialize closes the stream it read, so CanRead turns false; with false
            // the stream stays open.
            Document back = (Document)SerializerCache.Deserialize(copy, true, typeof(Document));
            Assert.Equal("Title", back.Name);
            Assert.Equal(new[] { 1.5, -2, 1e-3 }, back.Values);
            Assert.Equal("Line", back.Child.Name);
            Assert.False(copy.CanRead);

            first.Seek(0, SeekOrigin.Begin);
            SerializerCache.Deserialize(first, false, typeof(Document));
            Assert.True(first.CanRead);

            // The GUID keeps the file name unique, and finally deletes the file whether or not an
            // assertion failed.
            string file = Path.Combine(Path.GetTempPath(), "rtcheck-" + Guid.NewGuid().ToString("N") + ".xml");
            try
            {
                // Serializing over an existing file with overwrite false throws IOException; true
                // replaces the file, so the name read back is "Changed".
                SerializerCache.Serialize(document, file, false);
                document.Name = "Changed";
                Assert.Throws<IOException>(() => SerializerCache.Serialize(document, file, false));
                SerializerCache.Serialize(document, file, true);
                using (FileStream stream = File.OpenRead(file))
                {
                    Assert.Equal("Changed", ((Document)SerializerCache.Deserialize(stream, false, typeof(Document))).Name);
                }
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void CompositeFillsCopiesAndBlitsImageBuffers()
        {
            Color teal = Color.FromArgb(255, 10, 120, 130);
            using (ImageLock filled = ImageManager.Instance.GetFilledImageLock(5, 4, CorePrimitives.PixelFormat.ARGB32_NonPremultiplied, teal))
            using (ImageLock blank = ImageManager.Instance.GetImageLock(5, 4, CorePrimitives.PixelFormat.ARGB32_NonPremultiplied))
            using (ImageLock small = ImageManager.Instance.GetImageLock(3, 2, CorePrimitives.PixelFormat.ARGB32_NonPremultiplied))
            {
                // The filled buffer has teal even in its last pixel, (4, 3), and a fresh buffer
                // reads as 0, transparent black.
                Assert.Equal(teal.ToArgb(), filled.Bitmap.GetPixel(4, 3).ToArgb());
                Assert.Equal(0, blank.Bitmap.GetPixel(2, 2).ToArgb());

                // A view bitmap draws into the buffer itself.
                using (Bitmap view = ImageManager.Instance.BitmapFromImageLock(blank))
                using (Graphics g = Graphics.FromImage(view))
                using (Brush red = new SolidBrush(Color.Red))
                {
                    g.FillRectangle(red, 0, 0, 2, 2);
                }
                Assert.Equal(Color.Red.ToArgb(), blank.Bitmap.GetPixel(1, 1).ToArgb());

                // Copy takes the destination first. It overwrites blank, red corner included, so
                // both corners read teal.
                Composite.Copy(blank, filled);
                Assert.Equal(teal.ToArgb(), blank.Bitmap.GetPixel(0, 0).ToArgb());
                Assert.Equal(teal.ToArgb(), blank.Bitmap.GetPixel(4, 3).ToArgb());

                // Copying into a smaller 3x2 buffer works as well; its far corner (2, 1) reads
                // teal.
                Composite.Copy(small, filled);
                Assert.Equal(teal.ToArgb(), small.Bitmap.GetPixel(2, 1).ToArgb());

                using (ImageLock opaque = ImageManager.Instance.GetImageLock(5, 4, CorePrimitives.PixelFormat.RGB32))
                {
                    // Teal has alpha 255, so after the copy into the RGB32 buffer it reads back as
                    // the same ARGB.
                    Composite.Copy(opaque, filled);
                    Assert.Equal(teal.ToArgb(), opaque.Bitmap.GetPixel(3, 2).ToArgb());
                }

                // Fill replaces, alpha included.
                Composite.Fill(filled, Color.FromArgb(64, 128, 0, 0));
                Color tint = filled.Bitmap.GetPixel(1, 1);
                Assert.Equal(64, tint.A);
                // Red 128 at alpha 64 may come back slightly off through rounding, hence the range
                // 126 to 130.
                Assert.InRange(tint.R, 126, 130);
                Assert.Equal(0, tint.G);

                using (Bitmap target = new Bitmap(10, 10, System.Drawing.Imaging.PixelFormat.Format32bppArgb))
                {
                    using (Graphics g = Graphics.FromImage(target))
                    {
                        g.Clear(Color.White);
                        // The 3x2 buffer drawn at (4, 5) covers x 4 to 6 and y 5 to 6. Its corners
                        // (4, 5) and (6, 6) read teal, while (3, 5) and (7, 6) lie just outside
                        // and stay white.
                        Composite.Blt(g, small, 4, 5);
                    }
                    Assert.Equal(Color.White.ToArgb(), target.GetPixel(3, 5).ToArgb());
                    Assert.Equal(teal.ToArgb(), target.GetPixel(4, 5).ToArgb());
                    Assert.Equal(teal.ToArgb(), target.GetPixel(6, 6).ToArgb());
                    Assert.Equal(Color.White.ToArgb(), target.GetPixel(7, 6).ToArgb());
                }
            }
        }

        [Fact]
        public void AutoInvokeRunsOnTheControlsThread()
        {
            using (Control control = new Control())
            {
                control.CreateControl();
                IntPtr handle = control.Handle;
                int uiThread = Thread.CurrentThread.ManagedThreadId;
                int ranOn = 0;
                Action record = delegate { ranOn = Thread.CurrentThread.ManagedThreadId; };

                // Synchronous from another thread: done on the UI thread before AutoInvoke returns.
                Thread worker = new Thread(() => AsyncCall.AutoInvoke(control, false, record));
                worker.Start();
                DateTime deadline = DateTime.Now + Patience;
                // The test thread pumps messages while the worker waits, since the worker's
                // synchronous call can run only when the UI thread processes it.
                while (worker.IsAlive && DateTime.Now < deadline)
                {
                    Application.DoEvents();
                    Thread.Sleep(5);
                }
                Assert.False(worker.IsAlive);
                Assert.Equal(uiThread, ranOn);

                // Asynchronous: posted, so it waits for the message loop even on the UI thread.
                ranOn = 0;
                AsyncCall.AutoInvoke(control, true, record);
                Assert.Equal(0, ranOn);
                deadline = DateTime.Now + Patience;
                while (ranOn == 0 && DateTime.Now < deadline)
                {
                    Application.DoEvents();
                    Thread.Sleep(5);
                }
                Assert.Equal(uiThread, ranOn);

                // The action throws InvalidOperationException, and the call with a null control
                // must end in that same exception type.
                Assert.Throws<InvalidOperationException>(() => AsyncCall.AutoInvoke(null, false, new Action(() => { throw new InvalidOperationException(); })));
            }
        }
    }
}
