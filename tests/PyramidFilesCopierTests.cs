/*
 * Tests PyramidFilesCopier on a real folder tree under a fresh temp folder. Each test builds a
 * copier from source to dest for one ImagePyramidLayer, records the Started, ProgressChanged and
 * Finished events in order, and runs it either synchronously or in the background. It then checks
 * the event sequence and the files on disk. Record subscribes before Run, so its handlers run
 * ahead of any that a test adds later. Every event is checked to carry the copier as sender, the
 * source path and the same layer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Rendario.Applications.Perseus.ImagePyramidManager;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Project;
using Xunit;

namespace ImagePyramidManager.Tests
{
    public class PyramidFilesCopierTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own uniquely named
        /// root, and Dispose removes it with everything under it.
        /// </summary>
        private readonly string root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        private readonly ImagePyramidLayer layer = new ImagePyramidLayer();
        private readonly string source;
        private readonly string dest;

        /// <summary>
        /// Builds only the source tree: one XML file at the top and one four-byte tile two folders
        /// down, so there are two files to copy. The dest folder is left for the copier to create.
        /// </summary>
        public PyramidFilesCopierTests()
        {
            source = Path.Combine(root, "source");
            dest = Path.Combine(root, "project", "pyramid");
            Directory.CreateDirectory(Path.Combine(source, "T000-Z000-CH0", "data"));
            File.WriteAllText(Path.Combine(source, "PreprocessParameters.xml"), "<MultiChannelPreprocessParameters />");
            File.WriteAllBytes(Path.Combine(source, "T000-Z000-CH0", "data", "tile_0.tif"), new byte[] { 1, 2, 3, 255 });
        }

        public void Dispose()
        {
            Directory.Delete(root, true);
        }

        /// <summary>
        /// Subscribes to all three events and returns the list they append to, with entries such as
        /// "Progress 50" or "Finished DirectoryNotFoundException". The lock keeps appends whole
        /// when events arrive from the background thread.
        /// </summary>
        private List<string> Record(PyramidFilesCopier copier, string srcPath)
        {
            var events = new List<string>();
            Action<object, PyramidFilesCopyEventArgs, string> add = (sender, e, name) =>
            {
                Assert.Same(copier, sender);
                Assert.Equal(srcPath, e.SrcPath);
                Assert.Same(layer, e.DestLayer);
                lock (events)
                    events.Add(name);
            };
            copier.Started += (sender, e) => add(sender, e, "Started");
            copier.ProgressChanged += (sender, e) => add(sender, e, "Progress " + e.ProgressPercentage);
            copier.Finished += (sender, e) => add(sender, e, "Finished " + (e.Exception == null ? "ok" : e.Exception.GetType().Name));
            return events;
        }

        /// <summary>
        /// Compares both files' contents at the same relative paths under dest, so a copy that is
        /// flattened, partial or altered fails.
        /// </summary>
        private void AssertCopied()
        {
            Assert.Equal(File.ReadAllText(Path.Combine(source, "PreprocessParameters.xml")), File.ReadAllText(Path.Combine(dest, "PreprocessParameters.xml")));
            Assert.Equal(File.ReadAllBytes(Path.Combine(source, "T000-Z000-CH0", "data", "tile_0.tif")), File.ReadAllBytes(Path.Combine(dest, "T000-Z000-CH0", "data", "tile_0.tif")));
        }

        [Fact]
        public void Run_CopiesTheTreeAndReportsStartedProgressFinished()
        {
            using (var copier = new PyramidFilesCopier(source, dest, layer))
            {
                List<string> events = Record(copier, source);
                copier.Run();

                // With two source files, this sequence expects progress reports at 50 and 100 and
                // an ok Finished.
                Assert.Equal(new[] { "Started", "Progress 50", "Progress 100", "Finished ok" }, events);
            }
            AssertCopied();
        }

        [Fact]
        public void Run_MissingSourceFinishesWithTheException()
        {
            string missing = Path.Combine(root, "missing");
            using (var copier = new PyramidFilesCopier(missing, dest, layer))
            {
                List<string> events = Record(copier, missing);
                copier.Run();

                // A missing source must not make Run throw. Finished carries the
                // DirectoryNotFoundException, no progress is reported, and dest must not be
                // created.
                Assert.Equal(new[] { "Started", "Finished DirectoryNotFoundException" }, events);
            }
            Assert.False(Directory.Exists(dest));
        }

        [Fact]
        public void Run_CancelledThroughTheStartedEventCopiesNothing()
        {
            using (var copier = new PyramidFilesCopier(source, dest, layer))
            {
                List<string> events = Record(copier, source);
                // This handler is added after Record's, so Started is recorded before the cancel
                // is requested. The run must still end with a Finished event that has no
                // exception.
                copier.Started += (sender, e) => e.CancelHandler();
                copier.Run();

                Assert.Equal(new[] { "Started", "Finished ok" }, events);
            }
            // GetFiles throws if dest does not exist, so this also requires the cancelled run to
            // leave an existing dest folder with no files in it.
            Assert.Empty(Directory.GetFiles(dest, "*", SearchOption.AllDirectories));
        }

        [Fact]
        public void RunInBackground_ReturnsAtOnceAndFinishesOnAnotherThread()
        {
            using (var copier = new PyramidFilesCopier(source, dest, layer))
            using (var finished = new ManualResetEvent(false))
            {
                List<string> events = Record(copier, source);
                int finishedThread = 0;
                // This handler is added after Record's, so by the time it signals, Record's
                // Finished entry is already in the list.
                copier.Finished += (sender, e) =>
                {
                    finishedThread = Thread.CurrentThread.ManagedThreadId;
                    finished.Set();
                };
                copier.RunInBackground();

                // Waits at most 30 seconds. finishedThread stays 0 until the Finished handler
                // runs.
                Assert.True(finished.WaitOne(TimeSpan.FromSeconds(30)));
                // Finished must be raised on a thread other than the test's own.
                Assert.NotEqual(Thread.CurrentThread.ManagedThreadId, finishedThread);
                Assert.Equal(new[] { "Started", "Progress 50", "Progress 100", "Finished ok" }, events);
            }
            AssertCopied();
        }
    }
}
