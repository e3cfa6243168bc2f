// Stand-in for Maps.Common.ImageAnalysis: adds the pixels of gray 8- or 16-bit and 8-bit indexed image
// buffers to a histogram; an indexed pixel counts by its palette index.
using System.Windows.Media;
using Maps.Common.Utils;
using Maps.Common.Various;

namespace Maps.Common.ImageAnalysis
{
    public class ImageHistogramCalculator
    {
        private Histogram histogram;

        public void Initialize(Histogram histogram)
        {
            this.histogram = histogram;
        }

        public void AddBitmapBuffer(ImageBuffer buffer)
        {
            bool is16Bit = buffer.Format == PixelFormats.Gray16;
            if (!is16Bit && buffer.Format != PixelFormats.Gray8 && buffer.Format != PixelFormats.Indexed8)
                return;
            for (int y = 0; y < buffer.PixelHeight; y++)
            {
                for (int x = 0; x < buffer.PixelWidth; x++)
                {
                    int offset = y * buffer.Stride + (is16Bit ? 2 * x : x);
                    histogram.Add(is16Bit ? buffer.Pixels[offset] | buffer.Pixels[offset + 1] << 8 : buffer.Pixels[offset]);
                }
            }
        }
    }
}
