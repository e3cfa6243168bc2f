/*
 * Derives display capabilities for a pyramid from the disk pixel format of its tile image provider
 * and keeps them current. When the provider is a MultiChannelTileImageProvider, the constructor
 * subscribes to its DiskPixelFormatChanged event, and each notification reruns Update. Update
 * re-reads the format, recomputes the two flags and raises Changed. Dispose removes that handler,
 * so it must be called to stop updates and to drop the provider's delegate reference to this
 * object.
 */
using System;
using System.Windows.Media;
using Maps.Common.Pyramid;
using Rendario.Applications.Perseus.Interfaces;

namespace Rendario.Applications.Perseus.ImagePyramidManager
{
    /// <summary>
    /// Contains information regarding the disk format of the pyramid contents
    /// </summary>
    class ImagePyramidAttributes : IImagePyramidAttributes, IDisposable
    {
        /// <summary>
        /// Kept so that Update and Dispose reach the same provider that was subscribed to. It may
        /// be null, which leaves both flags false.
        /// </summary>
        ITileImageProvider tileImageProvider;

        public ImagePyramidAttributes(ITileImageProvider tileImageProvider)
        {
            this.tileImageProvider = tileImageProvider;
            //if tile image provider is MultiChannelTileImageProvider, then it is computed.  Use the disk pixel format
            //of the computed tile image provider.  yet, if the disk pixel format changes, we need to subscripe to changes
            //so we can respond appropriately
            if (tileImageProvider != null && tileImageProvider is MultiChannelTileImageProvider)
            {
                ((MultiChannelTileImageProvider)tileImageProvider).DiskPixelFormatChanged += tileImageProvider_DiskPixelFormatChanged;
            }
            // Runs once so the properties are set before the constructor returns. Changed cannot
            // have subscribers yet at this point.
            Update();
        }

        void tileImageProvider_DiskPixelFormatChanged(object sender, EventArgs args)
        {
            Update();
        }

        private void Update()
        {
            if (tileImageProvider != null && tileImageProvider is MultiChannelTileImageProvider)
            {
                DiskPixelFormat = ((MultiChannelTileImageProvider)tileImageProvider).DiskPixelFormat;
                // Only the single-channel grey and indexed formats enable min/max and colour map
                // controls. For example, Bgra32 leaves both flags false.
                if (DiskPixelFormat == PixelFormats.Gray16 ||
                    DiskPixelFormat == PixelFormats.Gray8 ||
                    DiskPixelFormat == PixelFormats.Indexed8)
                {
                    CanChangeMinMax = true;
                    CanApplyColorMaps = true;
                }
                else
                {
                    CanChangeMinMax = false;
                    CanApplyColorMaps = false;
                }
            }
            else
            {
                CanChangeMinMax = false;
                CanApplyColorMaps = false;
            }
            // Raised on every Update, even when the format and flags are unchanged.
            OnChanged();
        }

        public bool CanChangeMinMax { get; private set; }
        public bool CanApplyColorMaps { get; private set; }
        public PixelFormat DiskPixelFormat { get; private set; }

        public event EventHandler Changed;

        private void OnChanged()
        {
            if (Changed != null)
            {
                Changed(this, EventArgs.Empty);
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private bool disposed = false;
        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                // Set first, so a second Dispose call, or the finalizer running after Dispose,
                // does nothing.
                disposed = true;
                // The handler is removed only on an explicit Dispose. The finalizer path passes
                // false and does not touch the provider.
                if (disposing)
                {
                    if(tileImageProvider != null && tileImageProvider is MultiChannelTileImageProvider)
                    {
                        ((MultiChannelTileImageProvider)tileImageProvider).DiskPixelFormatChanged -= tileImageProvider_DiskPixelFormatChanged;
                    }
                }
            }
        }

        ~ImagePyramidAttributes()
        {
            Dispose(false);
        }
    }
}
