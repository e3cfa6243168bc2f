// Stand-in for Rendario.Imaging.RawImage: an uncompressed block of pixels with its descriptor, as the
// large-image types hand it over. Pixels are stored row after row, little-endian for 16 bits.
using System;

namespace Rendario.Imaging.RawImage
{
    public enum ImageEncoding
    {
        Grayscale,
        Bgra
    }

    public class RawImageDescriptor
    {
        public RawImageDescriptor(int width, int height, ImageEncoding encoding, int bits)
        {
            Width = width;
            Height = height;
            Encoding = encoding;
            Bits = bits;
        }

        public int Width { get; private set; }
        public int Height { get; private set; }
        public ImageEncoding Encoding { get; private set; }
        public int Bits { get; private set; }

        public int BytesPerPixel
        {
            get { return Bits / 8; }
        }
    }

    public class RawImageData : IDisposable
    {
        public RawImageData(RawImageDescriptor descriptor, byte[] pixels)
        {
            Descriptor = descriptor;
            Pixels = pixels;
        }

        public RawImageDescriptor Descriptor { get; private set; }
        public byte[] Pixels { get; private set; }

        public void Dispose()
        {
            Pixels = null;
        }
    }
}
