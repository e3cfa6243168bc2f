// Stand-in for Maps.Common.Utils, the MAPS imaging utilities: pixel recoding, temporary file names,
// and the host's reader of one image file (ImageFileHelper), which reads the file with WPF's
// BitmapDecoder: a frame per z plane, one channel, one time frame, one series, and no stage size or origin.
// The frames are loaded and frozen when the file is opened, so that a creator may read them on its own thread.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Rendario.Common.Quantities;
using Rendario.Imaging.RawImage;

namespace Maps.Common.Utils
{
    public static class ImageUtilities
    {
        public static readonly PixelFormat UndefinedPixelFormat = PixelFormats.Default;

        /// <summary>
        /// Converts gray 8-bit, gray 16-bit or 32-bit BGRA pixels into another of these; colour turns to
        /// the mean of its components.
        /// </summary>
        public static RawImageData Recode(RawImageData rawImage, ImageEncoding encoding, int bitDepth)
        {
            RawImageDescriptor source = rawImage.Descriptor;
            var target = new RawImageDescriptor(source.Width, source.Height, encoding, bitDepth);
            int numPixels = source.Width * source.Height;
            byte[] pixels = new byte[numPixels * target.BytesPerPixel];
            for (int i = 0; i < numPixels; i++)
            {
                WriteIntensity(pixels, i, target, ReadIntensity(rawImage.Pixels, i, source));
            }
            return new RawImageData(target, pixels);
        }

        private static int ReadIntensity(byte[] pixels, int index, RawImageDescriptor descriptor)
        {
            if (descriptor.Encoding == ImageEncoding.Bgra)
                return (pixels[4 * index] + pixels[4 * index + 1] + pixels[4 * index + 2]) * 257 / 3;
            if (descriptor.Bits == 16)
                return pixels[2 * index] | pixels[2 * index + 1] << 8;
            return pixels[index] * 257;
        }

        private static void WriteIntensity(byte[] pixels, int index, RawImageDescriptor descriptor, int intensity)
        {
            if (descriptor.Encoding == ImageEncoding.Bgra)
            {
                pixels[4 * index] = pixels[4 * index + 1] = pixels[4 * index + 2] = (byte)(intensity >> 8);
                pixels[4 * index + 3] = byte.MaxValue;
            }
            else if (descriptor.Bits == 16)
            {
                pixels[2 * index] = (byte)intensity;
                pixels[2 * index + 1] = (byte)(intensity >> 8);
            }
            else
            {
                pixels[index] = (byte)(intensity >> 8);
            }
        }
    }

    public static class PathHelper
    {
        public static string GetTempFileName(string extension)
        {
            return Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + extension);
        }
    }

    /// <summary>
    /// Pixels of an image part, row after row.
    /// </summary>
    public class ImageBuffer
    {
        public ImageBuffer(BitmapSource frame)
        {
            PixelWidth = frame.PixelWidth;
            PixelHeight = frame.PixelHeight;
            Format = frame.Format;
            Palette = frame.Palette;
            Stride = (PixelWidth * Format.BitsPerPixel + 7) / 8;
            Pixels = new byte[Stride * PixelHeight];
            frame.CopyPixels(Pixels, Stride, 0);
        }

        public int PixelWidth { get; private set; }
        public int PixelHeight { get; private set; }
        public PixelFormat Format { get; private set; }
        public BitmapPalette Palette { get; private set; }
        public int Stride { get; private set; }
        public byte[] Pixels { get; private set; }

        public BitmapSource ToBitmapSource()
        {
            return BitmapSource.Create(PixelWidth, PixelHeight, 96, 96, Format, Palette, Pixels, Stride);
        }
    }

    public class ImageFileHelper : IDisposable
    {
        private Stream stream;
        private List<BitmapFrame> frames;

        public ImageFileHelper(string path)
        {
            stream = File.OpenRead(path);
            BitmapDecoder decoder = BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
            frames = decoder.Frames.ToList();
            frames.ForEach(frame => frame.Freeze());
        }

        public event EventHandler ProgressChanged;

        public int CurrentSeries { get; set; }
        public int CurrentChannel { get; set; }
        public int CurrentZPlane { get; set; }
        public int CurrentTimeFrame { get; set; }

        /// <summary>Share of the current plane's parts read so far, from 0 to 1.</summary>
        public double Progress { get; private set; }

        public int NumChannels
        {
            get { return 1; }
        }

        public int NumTimeFrames
        {
            get { return 1; }
        }

        public int NumZPlanes
        {
            get { return frames.Count; }
        }

        public PixelFormat PixelFormat
        {
            get { return frames[0].Format; }
        }

        public int? CameraRangeBits
        {
            get { return null; }
        }

        public int PixelWidth
        {
            get { return frames[0].PixelWidth; }
        }

        public int PixelHeight
        {
            get { return frames[0].PixelHeight; }
        }

        public Distance? Width
        {
            get { return null; }
        }

        public Distance? Height
        {
            get { return null; }
        }

        public DistancePoint? Origin
        {
            get { return null; }
        }

        public string[] ChannelNames
        {
            get { return null; }
        }

        public Color[] ChannelColors
        {
            get { return new[] { Colors.White }; }
        }

        public IEnumerable<ImagePart> GetImageParts()
        {
            SetProgress(0);
            BitmapFrame frame = frames[CurrentZPlane];
            var part = new ImagePart(new ImageBuffer(frame), new System.Drawing.Rectangle(0, 0, frame.PixelWidth, frame.PixelHeight));
            SetProgress(1);
            yield return part;
        }

        private void SetProgress(double progress)
        {
            Progress = progress;
            if (ProgressChanged != null) ProgressChanged(this, EventArgs.Empty);
        }

        public void Dispose()
        {
            if (stream != null)
            {
                stream.Dispose();
                stream = null;
                frames = null;
            }
        }

        public class ImagePart
        {
            public ImagePart(ImageBuffer imageBuffer, System.Drawing.Rectangle rect)
            {
                ImageBuffer = imageBuffer;
                Rect = rect;
            }

            public ImageBuffer ImageBuffer { get; private set; }
            public System.Drawing.Rectangle Rect { get; private set; }
        }
    }
}
