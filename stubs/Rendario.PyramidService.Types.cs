// Stand-in for the pyramid service's data contracts and its service contract (what the client sends
// to the separate pyramid server process and what it answers).
using System;
using System.Drawing;
using System.Windows.Media;
using Rendario.Types;

namespace Rendario.PyramidService.Types
{
    public interface IImagePyramidService
    {
        void Quit();
        bool Ping();
        void SetLogLocation(string folder);
        void ResizeImagePyramid(ImagePyramidResizeOptions options);
        void ImagePyramidUpdated(Guid guid);
        void DrawImageToImagePyramid(ImagePyramidDrawImageOptions options);
    }

    public class ImagePyramidParameters
    {
        public Guid Guid { get; set; }
        public System.Drawing.Size ScanResolution { get; set; }
        public Length TileHfw { get; set; }
        public Length TileVfw { get; set; }
        public Length TotalHfw { get; set; }
        public Length TotalVfw { get; set; }
        public Rectangle TileLayerViewRect { get; set; }
        public string ProjectLocation { get; set; }
        public string PyramidRelativeLocation { get; set; }
        public PixelFormat PixelFormat { get; set; }
        public bool ChangeZeroColor { get; set; }
    }

    public class ImagePyramidResizeOptions
    {
        public ImagePyramidParameters ImagePyramidParameters { get; set; }
        public int LeftExtent { get; set; }
        public int RightExtent { get; set; }
        public int TopExtent { get; set; }
        public int BottomExtent { get; set; }
        public SizeLength PhysicalSize { get; set; }
        public SizeLength PixelSize { get; set; }
    }

    public class ImagePyramidDrawImageOptions
    {
        public ImagePyramidParameters ImagePyramidParameters { get; set; }
        public string OriginalFilename { get; set; }
        public string FullImagePath { get; set; }
        public Rectangle DestRect { get; set; }
        public bool DeleteImageAfter { get; set; }
        public Rectangle SubRect { get; set; }
    }

    public class ImagePyramidResults
    {
        public ImagePyramidResults(string exceptionMessage)
        {
            ExceptionMessage = exceptionMessage;
        }

        public string ExceptionMessage { get; private set; }
    }

    public struct ImageArea
    {
        public int x;
        public int y;
        public int width;
        public int height;

        public ImageArea(Rectangle rect)
        {
            x = rect.X;
            y = rect.Y;
            width = rect.Width;
            height = rect.Height;
        }
    }
}
