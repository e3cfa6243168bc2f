// Stand-in for the Perseus base types: the pyramid update jobs that the manager queues and the
// project keeps, and the data of the tile layer a pyramid is made from.
using System;
using System.Drawing;
using System.IO;
using System.Threading;
using Rendario.Types;

namespace Rendario.Applications.Perseus.Base.Types
{
    public abstract class PyramidUpdateJob
    {
        protected PyramidUpdateJob()
        {
            Finished = new ManualResetEvent(false);
        }

        public Guid Guid { get; set; }
        public bool Running { get; set; }
        public ManualResetEvent Finished { get; private set; }
        public PyramidSourceData SourceData { get; set; }
    }

    public class PyramidUpdatedJob : PyramidUpdateJob
    {
    }

    public class PyramidDrawImageJob : PyramidUpdateJob
    {
        public string ImageFile { get; set; }
        public string BaseImagePath { get; set; }
        public int Channel { get; set; }
        public int Channels { get; set; }
        public Rectangle DestRect { get; set; }
        public bool DeleteImageAfter { get; set; }
        public int Row { get; set; }
        public int Column { get; set; }
        public int Plane { get; set; }
        public Rectangle SubRect { get; set; }
        public bool? ChangeZeroColor { get; set; }
    }

    public class PyramidResizeJob : PyramidUpdateJob
    {
        public int Channel { get; set; }
        public int Channels { get; set; }
        public int LeftExtent { get; set; }
        public int RightExtent { get; set; }
        public int TopExtent { get; set; }
        public int BottomExtent { get; set; }
        public SizeLength PhysicalSize { get; set; }
        public SizeLength PixelSize { get; set; }
        public string ProjectLocation { get; set; }
        public string PyramidRelativeLocation { get; set; }
        public bool? ChangeZeroColor { get; set; }
    }

    public class PyramidSourceData
    {
        public PyramidSourceData(Guid guid)
        {
            Guid = guid;
        }

        public Guid Guid { get; private set; }
        public Guid MultiChannelGuid { get; set; }
        public Size ScanResolution { get; set; }
        public Length TileHfw { get; set; }
        public Length TileVfw { get; set; }
        public Length TotalHfw { get; set; }
        public Length TotalVfw { get; set; }
        public string ProjectLocation { get; set; }
        public string PyramidRelativeLocation { get; set; }
        public Rectangle TileLayerViewRect { get; set; }
        public System.Windows.Media.Matrix Scaling { get; set; }
        public System.Windows.Media.PixelFormat PixelFormat { get; set; }

        public string PyramidLocation
        {
            get { return Path.Combine(ProjectLocation, PyramidRelativeLocation); }
        }
    }
}
