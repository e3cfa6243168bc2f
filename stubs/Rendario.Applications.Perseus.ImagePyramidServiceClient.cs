// Stand-in for the Perseus client of the pyramid service: the proxy through which the manager talks
// to the service that the services manager started (see Rendario.PyramidService.ServiceClient).
using System;
using Rendario.PyramidService.ServiceClient;
using Rendario.PyramidService.Types;

namespace Rendario.Applications.Perseus.ImagePyramidServiceClient
{
    public interface IImagePyramidServiceProxy
    {
        ServiceChannel Channel { get; }
        IImagePyramidService Outbound { get; }

        event EventHandler<ImagePyramidServiceProxy.ImagePyramidChangedEventArgs> ImagePyramidChanged;
        event EventHandler<ImagePyramidServiceProxy.ImagePyramidUpdateCompletedEventArgs> ImagePyramidUpdateCompleted;
    }

    public class ImagePyramidServiceProxy : IImagePyramidServiceProxy
    {
        private readonly LocalImagePyramidService service;

        public ImagePyramidServiceProxy(LocalImagePyramidService service)
        {
            this.service = service;
        }

        public ServiceChannel Channel
        {
            get { return service.Channel; }
        }

        public IImagePyramidService Outbound
        {
            get { return service; }
        }

        public event EventHandler<ImagePyramidChangedEventArgs> ImagePyramidChanged
        {
            add { service.ImagePyramidChanged += value; }
            remove { service.ImagePyramidChanged -= value; }
        }

        public event EventHandler<ImagePyramidUpdateCompletedEventArgs> ImagePyramidUpdateCompleted
        {
            add { service.ImagePyramidUpdateCompleted += value; }
            remove { service.ImagePyramidUpdateCompleted -= value; }
        }

        public class ImagePyramidChangedEventArgs : EventArgs
        {
            public ImagePyramidChangedEventArgs(Guid pyramidId, ImageArea changedArea)
            {
                PyramidId = pyramidId;
                ChangedArea = changedArea;
            }

            public Guid PyramidId { get; private set; }
            public ImageArea ChangedArea { get; private set; }
        }

        public class ImagePyramidUpdateCompletedEventArgs : EventArgs
        {
            public ImagePyramidUpdateCompletedEventArgs(ImagePyramidResults results)
            {
                Results = results;
            }

            public ImagePyramidResults Results { get; private set; }
        }
    }
}
