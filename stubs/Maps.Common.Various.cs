// Stand-in for Maps.Common.Various, the MAPS common helpers: background processes, the directory
// copier, event data, the busy state, colour maps and intensity histograms.
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;

namespace Maps.Common.Various
{
    public class EventArgs<T> : EventArgs
    {
        public EventArgs(T data)
        {
            Data = data;
        }

        public T Data { get; private set; }
    }

    public interface IBusy
    {
        bool IsBusy { get; }
        event EventHandler<EventArgs<bool>> IsBusyChanged;
    }

    public class ColorMap
    {
        public System.Windows.Media.Color Color { get; set; }
        public bool IsSolid { get; set; }
        public ushort UserMinPixelIntensity { get; set; }
        public ushort UserMaxPixelIntensity { get; set; }
    }

    public class FinishedEventArgs : EventArgs
    {
        public FinishedEventArgs(Exception exception)
        {
            Exception = exception;
        }

        public Exception Exception { get; private set; }
    }

    public interface IBackgroundProcess : IDisposable
    {
        event EventHandler<FinishedEventArgs> Finished;
        event EventHandler<EventArgs<float>> ProgressChanged;
        bool Cancelled { get; }
        Exception Exception { get; }
        void Run();
        void RunInBackground();
        void Cancel();
    }

    /// <summary>
    /// A job that runs on the caller's thread or on a thread of its own, reports its progress in
    /// percent, can be cancelled, and tells when it has finished and with which exception.
    /// </summary>
    public abstract class BackgroundProcess : IBackgroundProcess
    {
        private volatile bool cancelled;
        private bool disposed;

        public event EventHandler<FinishedEventArgs> Finished;
        public event EventHandler<EventArgs<float>> ProgressChanged;

        public bool Cancelled
        {
            get { return cancelled; }
        }

        public Exception Exception { get; protected set; }

        public void Run()
        {
            RunInternal();
            if (Finished != null) Finished(this, new FinishedEventArgs(Exception));
        }

        public void RunInBackground()
        {
            new Thread(Run) { IsBackground = true }.Start();
        }

        public void Cancel()
        {
            cancelled = true;
        }

        protected abstract void RunInternal();

        protected void OnProgressChanged(float progress)
        {
            if (ProgressChanged != null) ProgressChanged(this, new EventArgs<float>(progress));
        }

        protected virtual void OnDisposeManaged()
        {
        }

        public void Dispose()
        {
            if (!disposed)
            {
                disposed = true;
                OnDisposeManaged();
            }
        }
    }

    public class DirectoryCopyStartedEventArgs : EventArgs
    {
        public DirectoryCopyStartedEventArgs(Action cancelHandler)
        {
            CancelHandler = cancelHandler;
        }

        public Action CancelHandler { get; private set; }
    }

    public class DirectoryCopyFinishedEventArgs : DirectoryCopyStartedEventArgs
    {
        public DirectoryCopyFinishedEventArgs(Action cancelHandler, Exception exception)
            : base(cancelHandler)
        {
            Exception = exception;
        }

        public Exception Exception { get; private set; }
    }

    public class DirectoryCopyProgressChangedEventArgs : EventArgs
    {
        public DirectoryCopyProgressChangedEventArgs(int progressPercentage)
        {
            ProgressPercentage = progressPercentage;
        }

        public int ProgressPercentage { get; private set; }
    }

    /// <summary>
    /// Copies every folder and file under SrcPath to the same relative place under DestPath.
    /// </summary>
    public class DirectoryCopier : IDisposable
    {
        private volatile bool cancelled;

        public string SrcPath { get; set; }
        public string DestPath { get; set; }

        public event EventHandler<DirectoryCopyStartedEventArgs> Started;
        public event EventHandler<DirectoryCopyProgressChangedEventArgs> ProgressChanged;
        public event EventHandler<DirectoryCopyFinishedEventArgs> Finished;

        public void Run()
        {
            Action cancelHandler = () => cancelled = true;
            Exception exception = null;
            if (Started != null) Started(this, new DirectoryCopyStartedEventArgs(cancelHandler));
            try
            {
                string srcRoot = SrcPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                string[] folders = Directory.GetDirectories(srcRoot, "*", SearchOption.AllDirectories);
                string[] files = Directory.GetFiles(srcRoot, "*", SearchOption.AllDirectories);
                Directory.CreateDirectory(DestPath);
                foreach (string folder in folders)
                {
                    Directory.CreateDirectory(Path.Combine(DestPath, folder.Substring(srcRoot.Length + 1)));
                }
                for (int i = 0; i < files.Length && !cancelled; i++)
                {
                    File.Copy(files[i], Path.Combine(DestPath, files[i].Substring(srcRoot.Length + 1)), true);
                    if (ProgressChanged != null) ProgressChanged(this, new DirectoryCopyProgressChangedEventArgs(100 * (i + 1) / files.Length));
                }
            }
            catch (Exception ex)
            {
                exception = ex;
            }
            if (Finished != null) Finished(this, new DirectoryCopyFinishedEventArgs(cancelHandler, exception));
        }

        public void RunInBackground()
        {
            new Thread(Run) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            cancelled = true;
        }
    }

    public interface IHistogram
    {
        ushort MinPixelIntensity { get; set; }
        ushort MaxPixelIntensity { get; set; }
        ushort PixelMin { get; }
        ushort PixelMax { get; }
    }

    /// <summary>
    /// Counts pixels by intensity, from 0 to the largest intensity of 8 or 16 bits.
    /// </summary>
    public class Histogram : IHistogram
    {
        private readonly long[] counts;

        private Histogram(int size)
        {
            counts = new long[size];
        }

        public static Histogram Create8Bit(byte maxPixelIntensity)
        {
            return new Histogram(byte.MaxValue + 1) { MaxPixelIntensity = maxPixelIntensity };
        }

        public static Histogram Create16Bit(ushort maxPixelIntensity)
        {
            return new Histogram(ushort.MaxValue + 1) { MaxPixelIntensity = maxPixelIntensity };
        }

        public ushort MinPixelIntensity { get; set; }
        public ushort MaxPixelIntensity { get; set; }

        public ushort PixelMin
        {
            get { return GetPixelMin(0); }
        }

        public ushort PixelMax
        {
            get { return GetPixelMax(0, 0); }
        }

        internal void Add(int intensity)
        {
            counts[intensity]++;
        }

        /// <summary>The lowest intensity left once blackTailPercent of the pixels are cut off at the dark end.</summary>
        public ushort GetPixelMin(double blackTailPercent)
        {
            double cut = counts.Sum() * blackTailPercent / 100;
            long counted = 0;
            for (int i = 0; i < counts.Length; i++)
            {
                counted += counts[i];
                if (counts[i] > 0 && counted > cut)
                    return (ushort)i;
            }
            return 0;
        }

        /// <summary>The highest intensity left once whiteTailPercent of the pixels are cut off at the bright end, never below GetPixelMin(blackTailPercent).</summary>
        public ushort GetPixelMax(double whiteTailPercent, double blackTailPercent)
        {
            double cut = counts.Sum() * whiteTailPercent / 100;
            long counted = 0;
            for (int i = counts.Length - 1; i >= 0; i--)
            {
                counted += counts[i];
                if (counts[i] > 0 && counted > cut)
                    return Math.Max((ushort)i, GetPixelMin(blackTailPercent));
            }
            return 0;
        }

        public Histogram Clone()
        {
            var clone = new Histogram(counts.Length) { MinPixelIntensity = MinPixelIntensity, MaxPixelIntensity = MaxPixelIntensity };
            counts.CopyTo(clone.counts, 0);
            return clone;
        }

        /// <summary>
        /// Reads a histogram written as
        /// &lt;Histogram Bits="8|16" MinPixelIntensity=".." MaxPixelIntensity=".."&gt;&lt;Bin Intensity=".." Count=".."/&gt;...&lt;/Histogram&gt;
        /// </summary>
        public static Histogram ReadFromFile(string path)
        {
            XElement root = XElement.Load(path);
            var histogram = new Histogram((int)root.Attribute("Bits") == 16 ? ushort.MaxValue + 1 : byte.MaxValue + 1)
            {
                MinPixelIntensity = (ushort)(int)root.Attribute("MinPixelIntensity"),
                MaxPixelIntensity = (ushort)(int)root.Attribute("MaxPixelIntensity")
            };
            foreach (XElement bin in root.Elements("Bin"))
            {
                histogram.counts[(int)bin.Attribute("Intensity")] = (long)bin.Attribute("Count");
            }
            return histogram;
        }
    }
}
