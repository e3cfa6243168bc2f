// Stand-in for Maps.Common.LargeImage, the MAPS large-image types: the host's large image, which
// here holds its pixels in memory, and a large image written into a new image pyramid. The pyramid
// engine renders no tiles (see Maps.Common.Pyramid): writing into it keeps the pixels in memory
// and marks the written area changed.
using System;
using System.Drawing;
using Maps.Common.Pyramid;
using Rendario.Imaging.RawImage;

namespace Maps.Common.LargeImage
{
    public interface ILargeImage
    {
        long Width { get; }
        long Height { get; }
        ImageEncoding Encoding { get; }
        int BitDepth { get; }
        RawImageData GetImageData(Rectangle rect);
        void SetImageData(int x, int y, RawImageData rawImage);
    }

    public class MemoryLargeImage : ILargeImage
    {
        private readonly RawImageData image;

        public MemoryLargeImage(RawImageData image)
        {
            this.image = image;
        }

        public long Width
        {
            get { return image.Descriptor.Width; }
        }

        public long Height
        {
            get { return image.Descriptor.Height; }
        }

        public ImageEncoding Encoding
        {
            get { return image.Descriptor.Encoding; }
        }

        public int BitDepth
        {
            get { return image.Descriptor.Bits; }
        }

        public RawImageData GetImageData(Rectangle rect)
        {
            RawImageDescriptor descriptor = image.Descriptor;
            int bytesPerPixel = descriptor.BytesPerPixel;
            byte[] pixels = new byte[rect.Width * rect.Height * bytesPerPixel];
            for (int row = 0; row < rect.Height; row++)
            {
                Buffer.BlockCopy(image.Pixels, ((rect.Y + row) * descriptor.Width + rect.X) * bytesPerPixel, pixels, row * rect.Width * bytesPerPixel, rect.Width * bytesPerPixel);
            }
            return new RawImageData(new RawImageDescriptor(rect.Width, rect.Height, descriptor.Encoding, descriptor.Bits), pixels);
        }

        public virtual void SetImageData(int x, int y, RawImageData rawImage)
        {
            RawImageDescriptor descriptor = rawImage.Descriptor;
            int bytesPerPixel = descriptor.BytesPerPixel;
            for (int row = 0; row < descriptor.Height; row++)
            {
                Buffer.BlockCopy(rawImage.Pixels, row * descriptor.Width * bytesPerPixel, image.Pixels, ((y + row) * image.Descriptor.Width + x) * bytesPerPixel, descriptor.Width * bytesPerPixel);
            }
        }
    }

    public class LargePyramidImage : MemoryLargeImage, IDisposable
    {
        private static readonly Size TileSize = new Size(1024, 1024);

        private readonly ImagePyramid pyramid;

        private LargePyramidImage(RawImageData image, ImagePyramid pyramid)
            : base(image)
        {
            this.pyramid = pyramid;
        }

        /// <summary>
        /// Makes a pyramid at location/data for an image of the given size and format (8-bit indexed,
        /// 16-bit gray, else 32-bit ARGB).
        /// </summary>
        public static LargePyramidImage Create(Size size, string location, System.Drawing.Imaging.PixelFormat pixelFormat, long cacheBytes)
        {
            string dataPath = System.IO.Path.Combine(location, "data");
            var cache = new TileBitmapCache(TileSize.Width, TileSize.Height, pixelFormat, cacheBytes);
            ITileImageProvider provider;
            RawImageDescriptor descriptor;
            if (pixelFormat == System.Drawing.Imaging.PixelFormat.Format8bppIndexed)
            {
                provider = new GrayscaleTileImageProvider(dataPath, TileSize, ImagePyramid.DefaultTilePathTemplate, cache, false);
                descriptor = new RawImageDescriptor(size.Width, size.Height, ImageEncoding.Grayscale, 8);
            }
            else if (pixelFormat == System.Drawing.Imaging.PixelFormat.Format16bppGrayScale)
            {
                provider = new Gray16TileImageProvider(dataPath, TileSize, ImagePyramid.DefaultTilePathTemplate, cache, false);
                descriptor = new RawImageDescriptor(size.Width, size.Height, ImageEncoding.Grayscale, 16);
            }
            else
            {
                provider = new PerseusTileImageProvider(dataPath, TileSize, ImagePyramid.DefaultTilePathTemplate, cache, false);
                descriptor = new RawImageDescriptor(size.Width, size.Height, ImageEncoding.Bgra, 32);
            }
            var pyramid = new ImagePyramid(TileSize, Point.Empty, size, provider);
            return new LargePyramidImage(new RawImageData(descriptor, new byte[size.Width * size.Height * descriptor.BytesPerPixel]), pyramid);
        }

        public override void SetImageData(int x, int y, RawImageData rawImage)
        {
            base.SetImageData(x, y, rawImage);
            pyramid.ImageChanged(new Rectangle(x, y, rawImage.Descriptor.Width, rawImage.Descriptor.Height));
        }

        public object GetUnderlyingObject()
        {
            return pyramid;
        }

        public void Dispose()
        {
            pyramid.Dispose();
        }
    }
}
