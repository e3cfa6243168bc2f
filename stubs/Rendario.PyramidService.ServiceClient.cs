// Stand-in for the pyramid service and the channel to it. The real service is a separate server
// process that renders tiles into pyramids on disk; it is not rebuilt. This one runs in the same
// process and draws no pixels: it checks the image to draw, reports the area it was asked to draw
// as changed, grows the image size in a resized pyramid's definition file and records its new
// physical and pixel sizes (moving no tiles), and reports each request as completed.
using System;
using System.IO;
using System.ServiceModel;
using System.Xml.Linq;
using Maps.Common.Pyramid;
using Rendario.Applications.Perseus.ImagePyramidServiceClient;
using Rendario.PyramidService.Types;

namespace Rendario.PyramidService.ServiceClient
{
    public class ServiceChannel
    {
        public ServiceChannel()
        {
            State = CommunicationState.Opened;
        }

        public CommunicationState State { get; private set; }

        public event EventHandler Closing;
        public event EventHandler Faulted;

        public void Abort()
        {
            if (State == CommunicationState.Opened)
            {
                State = CommunicationState.Closing;
                if (Closing != null) Closing(this, EventArgs.Empty);
            }
            State = CommunicationState.Closed;
        }
    }

    public class LocalImagePyramidService : IImagePyramidService
    {
        public LocalImagePyramidService()
        {
            Channel = new ServiceChannel();
        }

        public ServiceChannel Channel { get; private set; }
        public string LogLocation { get; private set; }

        public event EventHandler<ImagePyramidServiceProxy.ImagePyramidChangedEventArgs> ImagePyramidChanged;
        public event EventHandler<ImagePyramidServiceProxy.ImagePyramidUpdateCompletedEventArgs> ImagePyramidUpdateCompleted;

        public void Quit()
        {
            Channel.Abort();
        }

        public bool Ping()
        {
            return Channel.State == CommunicationState.Opened;
        }

        public void SetLogLocation(string folder)
        {
            LogLocation = folder;
        }

        public void ResizeImagePyramid(ImagePyramidResizeOptions options)
        {
            ImagePyramidParameters parameters = options.ImagePyramidParameters;
            string path = Path.Combine(parameters.ProjectLocation, parameters.PyramidRelativeLocation, "data", ImagePyramid.DefinitionFileName);
            if (!File.Exists(path))
            {
                Complete("Image pyramid definition file not found: " + path);
                return;
            }
            XElement root = XElement.Load(path);
            root.SetAttributeValue("ImageWidth", (int)root.Attribute("ImageWidth") + options.LeftExtent + options.RightExtent);
            root.SetAttributeValue("ImageHeight", (int)root.Attribute("ImageHeight") + options.TopExtent + options.BottomExtent);
            root.Elements("PixelSize").Remove();
            root.Elements("PhysicalSize").Remove();
            root.Add(ImagePyramid.WriteSize("PixelSize", options.PixelSize), ImagePyramid.WriteSize("PhysicalSize", options.PhysicalSize));
            root.Save(path);
            Complete(null);
        }

        public void ImagePyramidUpdated(Guid guid)
        {
            Complete(null);
        }

        public void DrawImageToImagePyramid(ImagePyramidDrawImageOptions options)
        {
            if (!File.Exists(options.FullImagePath))
            {
                Complete("Image to draw not found: " + options.FullImagePath);
                return;
            }
            if (ImagePyramidChanged != null) ImagePyramidChanged(this, new ImagePyramidServiceProxy.ImagePyramidChangedEventArgs(options.ImagePyramidParameters.Guid, new ImageArea(options.DestRect)));
            Complete(null);
        }

        private void Complete(string exceptionMessage)
        {
            if (ImagePyramidUpdateCompleted != null) ImagePyramidUpdateCompleted(this, new ImagePyramidServiceProxy.ImagePyramidUpdateCompletedEventArgs(new ImagePyramidResults(exceptionMessage)));
        }
    }
}
