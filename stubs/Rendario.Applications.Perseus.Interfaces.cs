// Stand-in for the Perseus application's interfaces (the host): what it asks of the image pyramid
// manager and its helpers, the event data they report with, and what the host hands the manager:
// a project watcher that raises its events when the host tells it to, and the application's info.
using System;
using Maps.Common.Pyramid;
using Maps.Common.Various;
using Rendario.Applications.Perseus.Project;

namespace Rendario.Applications.Perseus.Interfaces
{
    public interface IImagePyramidManager
    {
        event EventHandler ImagePyramidSuccessiveErrors;
        ImagePyramid Get(Guid id);
        string GetPyramidFolderName(int timeFrame, int zPlane, int channel);
    }

    public interface IImagePyramidProvider
    {
        event EventHandler<PyramidChangedEventArgs> ImagePyramidAdded;
        event EventHandler<PyramidChangedEventArgs> ImagePyramidRemoved;
    }

    public interface IImagePyramidCreator : IBackgroundProcess
    {
        string PyramidLocation { get; }
        string FullPyramidLocation { get; }
    }

    public interface IImagePyramidSpaceCalculator : IBackgroundProcess
    {
        long TotalSpace { get; }
        long AcquiredSpace { get; }
        long SpacePerChannel { get; }
    }

    public interface IImagePyramidAttributes : IDisposable
    {
        bool CanChangeMinMax { get; }
        bool CanApplyColorMaps { get; }
        System.Windows.Media.PixelFormat DiskPixelFormat { get; }
        event EventHandler Changed;
    }

    public interface IPyramidFilesCopier : IDisposable
    {
        event EventHandler<PyramidFilesCopyStartedEventArgs> Started;
        event EventHandler<PyramidFilesCopyFinishedEventArgs> Finished;
        event EventHandler<PyramidFilesCopyProgressChangedEventArgs> ProgressChanged;
        string SrcPath { get; }
        ImagePyramidLayer DestLayer { get; }
        void Run();
        void RunInBackground();
    }

    public abstract class PyramidFilesCopyEventArgs : EventArgs
    {
        protected PyramidFilesCopyEventArgs(string srcPath, ImagePyramidLayer destLayer)
        {
            SrcPath = srcPath;
            DestLayer = destLayer;
        }

        public string SrcPath { get; private set; }
        public ImagePyramidLayer DestLayer { get; private set; }
    }

    public class PyramidFilesCopyStartedEventArgs : PyramidFilesCopyEventArgs
    {
        public PyramidFilesCopyStartedEventArgs(string srcPath, ImagePyramidLayer destLayer, Action cancelHandler)
            : base(srcPath, destLayer)
        {
            CancelHandler = cancelHandler;
        }

        public Action CancelHandler { get; private set; }
    }

    public class PyramidFilesCopyFinishedEventArgs : PyramidFilesCopyStartedEventArgs
    {
        public PyramidFilesCopyFinishedEventArgs(string srcPath, ImagePyramidLayer destLayer, Action cancelHandler, Exception exception)
            : base(srcPath, destLayer, cancelHandler)
        {
            Exception = exception;
        }

        public Exception Exception { get; private set; }
    }

    public class PyramidFilesCopyProgressChangedEventArgs : PyramidFilesCopyEventArgs
    {
        public PyramidFilesCopyProgressChangedEventArgs(string srcPath, ImagePyramidLayer destLayer, int progressPercentage)
            : base(srcPath, destLayer)
        {
            ProgressPercentage = progressPercentage;
        }

        public int ProgressPercentage { get; private set; }
    }

    public class ImageChangedEventArgs : EventArgs
    {
        public ImageChangedEventArgs(Guid pyramidId, System.Drawing.Rectangle updateRect)
        {
            PyramidId = pyramidId;
            UpdateRect = updateRect;
        }

        public Guid PyramidId { get; private set; }
        public System.Drawing.Rectangle UpdateRect { get; private set; }
    }

    public class PyramidChangedEventArgs : EventArgs
    {
        public PyramidChangedEventArgs(Guid pyramidId)
        {
            PyramidId = pyramidId;
        }

        public Guid PyramidId { get; private set; }
    }

    public interface IProjectWatcher
    {
        event EventHandler<ProjectChangeEventArgs> ProjectChanged;
        event EventHandler<LayerAddedEventArgs> LayerAdded;
        event EventHandler<LayerRemovedEventArgs> LayerRemoved;
        event EventHandler<TileLayerResizedEventArgs> TileLayerResized;
    }

    public class ProjectWatcher : IProjectWatcher
    {
        public event EventHandler<ProjectChangeEventArgs> ProjectChanged;
        public event EventHandler<LayerAddedEventArgs> LayerAdded;
        public event EventHandler<LayerRemovedEventArgs> LayerRemoved;
        public event EventHandler<TileLayerResizedEventArgs> TileLayerResized;

        public void OnProjectChanged(ProjectChangeEventArgs args)
        {
            if (ProjectChanged != null) ProjectChanged(this, args);
        }

        public void OnLayerAdded(LayerAddedEventArgs args)
        {
            if (LayerAdded != null) LayerAdded(this, args);
        }

        public void OnLayerRemoved(LayerRemovedEventArgs args)
        {
            if (LayerRemoved != null) LayerRemoved(this, args);
        }

        public void OnTileLayerResized(TileLayerResizedEventArgs args)
        {
            if (TileLayerResized != null) TileLayerResized(this, args);
        }
    }

    public interface IPerseusApplicationInfo
    {
        bool IsOfflineViewer { get; }
    }

    public class PerseusApplicationInfo : IPerseusApplicationInfo
    {
        public bool IsOfflineViewer { get; set; }
    }
}
