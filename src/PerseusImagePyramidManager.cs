/*
 * Keeps one image pyramid for each tile layer composite, each tile-layer channel, and each
 * large-image or pyramid layer. It stores them by Guid in a locked dictionary and keeps them in
 * step with project, layer and tile events. Tile image changes, display plane changes, resets and
 * resizes become jobs on an observable queue. One background thread drains that queue, hands
 * drawing, resizing and change notices to a pyramid service over a System.ServiceModel channel,
 * and retries failed jobs. Pyramids on disk are rebuilt from their definition and
 * preprocess-parameter files, and channel display settings are converted to and from normalised
 * preprocess parameters. Four static tile bitmap caches are shared by every tile image provider
 * built here, and a busy count over all records drives IsBusy.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Configuration;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.ServiceModel;
using System.Threading;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.DispatcherInterfaces;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Project;
using Rendario.Applications.Perseus.StitchManager;
using Rendario.Imaging.RawImage;
using Rendario.Types;
using Maps.Common.PerseusBase.Settings;
using Rendario.PyramidService.ServiceClient;
using Rendario.PyramidService.Types;
using Maps.Common.Pyramid;
using Maps.Common.Services;
using Maps.Common.TilingMath;
using Maps.Common.Utils;
using Maps.Common.Various;
using Maps.Plugins.Data;
using Maps.Plugins.DataTypes;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using PixelFormat = System.Windows.Media.PixelFormat;
using Rectangle = System.Drawing.Rectangle;

namespace Rendario.Applications.Perseus.ImagePyramidManager
{
    /// <summary>
    /// Implements the manager, provider and busy interfaces over the same state. Query members such
    /// as Get and GetTileImageProvider only read the record dictionary under its lock. Command
    /// members also change the job queue and the files on disk.
    /// </summary>
    public sealed class PerseusImagePyramidManager : IImagePyramidManager, IImagePyramidProvider, IBusy, IDisposable
    {
        #region Constants

        /// <summary>
        /// Name of the folder that holds a pyramid under a layer's metadata location or image-layer
        /// path. GetPyramidLocationInProject, the GetPyramidLocation overloads and
        /// GetPyramidLocationFromFilePath all build paths from it.
        /// </summary>
        private const string PyramidSubfolder = "image_pyramid";
        /// <summary>
        /// Set by any hooked tile layer's ChannelsChanged event and cleared by RefreshTile after it
        /// rebuilds a composite pyramid. It is one flag for the whole manager, not one per layer,
        /// so a change on one layer makes the next refresh of any tile layer rebuild that layer's
        /// composite.
        /// </summary>
        private bool channelDefChanged = false;
        /// <summary>
        /// Added to the width × height byte count of one default tile to give AverageTileImageSize.
        /// With a 1024 × 1024 tile that is 1048576 + 330102 = 1378678.
        /// </summary>
        private const int OverheadPerTile = 330102;
        /// <summary>
        /// These two multipliers are applied to one fragment's share of the tile area, where a tile
        /// is split into NumFragments × NumFragments fragments. They produce the filled and empty
        /// fragment estimates in the static constructor.
        /// </summary>
        private const double OverheadCoefFilledArea = 1.314;
        private const double OverheadCoefEmptyArea = 0.026;
        /// <summary>
        /// A tile is treated as 10 × 10 fragments, so each fragment estimate starts from the tile
        /// area divided by 10 twice.
        /// </summary>
        private const int NumFragments = 10;
        private const int ImageFormatBpp = 1;
        private const int PyramidOverhead = 19951;

        #endregion

        #region Static Fields

        /// <summary>
        /// Tile size for new pyramids and for all four shared caches. When the
        /// DefaultPyramidTileSize app setting is present, it replaces this with a square of that
        /// value, so 512 gives 512 × 512.
        /// </summary>
        private static readonly Size DefaultPyramidTileSize = new Size(1024, 1024);
        /// <summary>
        /// Step handed to every new ImagePyramid that has no definition file, and to the space
        /// estimator. The DefaultPyramidStep app setting can override it.
        /// </summary>
        private static readonly int DefaultPyramidStep = 2;
        private static readonly int DefaultColorPyramidStep = 2;
        /// <summary>
        /// One shared cache per pixel layout: 8-bit indexed, 16-bit grayscale and 32-bit ARGB for
        /// single-channel providers, plus a second 32-bit cache that multi-channel providers
        /// receive as their compound cache. The caches are static, so every manager instance in the
        /// process shares them, and a project change invalidates all of them.
        /// </summary>
        private static readonly TileBitmapCache SharedTileImageCache8b;
        private static readonly TileBitmapCache SharedTileImageCache16b;
        private static readonly TileBitmapCache SharedTileImageCache32b;
        private static readonly TileBitmapCache SharedCompoundTileImageCache;
        /// <summary>
        /// Defaults to true when the setting is absent. It is copied onto every multi-channel
        /// provider created here.
        /// </summary>
        private static readonly bool PermitShadersOnUIThread;
        /// <summary>
        /// True when the KeepTopmostTile setting is missing or parses as true. It is passed to the
        /// multi-channel providers and to the 32-bit providers built for new pyramids.
        /// </summary>
        private static readonly bool KeepTopmostTile;
        /// <summary>
        /// Size estimates computed once in the static constructor from the tile size and the
        /// overhead constants.
        /// </summary>
        private static readonly long AverageTileImageSize;
        private static readonly long AverageTileFilledFragmentSize;
        private static readonly long AverageTileEmptyFragmentSize;
        /// <summary>
        /// Fully transparent black. A channel whose IntensityColor equals this value is given white
        /// in CreatePreprocessParameters.
        /// </summary>
        private static readonly System.Windows.Media.Color emptyColor = System.Windows.Media.Color.FromArgb(0, 0, 0, 0);

        #endregion

        #region Static Constructors

        /// <summary>
        /// Reads all configuration once per process. A setting that is present but malformed makes
        /// int.Parse or bool.Parse throw. The runtime then reports this as a
        /// TypeInitializationException on first use of the class, and the class stays unusable for
        /// the life of the process.
        /// </summary>
        static PerseusImagePyramidManager()
        {
            // The tile size is settled before any cache is built, because every cache is created
            // with DefaultPyramidTileSize.
            if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["DefaultPyramidTileSize"]))
            {
                int size = int.Parse(ConfigurationManager.AppSettings["DefaultPyramidTileSize"]);
                DefaultPyramidTileSize = new Size(size, size);
            }
            if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["DefaultPyramidStep"]))
            {
                DefaultPyramidStep = int.Parse(ConfigurationManager.AppSettings["DefaultPyramidStep"]);
            }
            if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["DefaultColorPyramidStep"]))
            {
                DefaultColorPyramidStep = int.Parse(ConfigurationManager.AppSettings["DefaultColorPyramidStep"]);
            }

            string pyramidCacheSizeKey8;
            string pyramidCacheSizeKey16;
            string pyramidCacheSizeKey32;
            string pyramidCacheSizeKeyCompound;
            // 64-bit processes read the keys with the _64 suffix and 32-bit processes read the
            // plain keys, so each kind of process has its own configured cache budget.
            if (Is64BitProcess())
            {
                pyramidCacheSizeKey8 = "PyramidCacheSize8_64";
                pyramidCacheSizeKey16 = "PyramidCacheSize16_64";
                pyramidCacheSizeKey32 = "PyramidCacheSize32_64";
                pyramidCacheSizeKeyCompound = "CompoundPyramidCacheSize_64";
            }
            else
            {
                pyramidCacheSizeKey8 = "PyramidCacheSize8";
                pyramidCacheSizeKey16 = "PyramidCacheSize16";
                pyramidCacheSizeKey32 = "PyramidCacheSize32";
                pyramidCacheSizeKeyCompound = "CompoundPyramidCacheSize";
            }

            // Cache sizes are configured in megabytes. The long cast before multiplying keeps
            // large values from overflowing int: 4096 MB becomes 4096 × 1048576 = 4294967296
            // bytes, which is beyond int.MaxValue. Without a setting, the cache constructor
            // without a capacity argument is used.
            if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings[pyramidCacheSizeKey8]))
            {
                int mbSize = int.Parse(ConfigurationManager.AppSettings[pyramidCacheSizeKey8]);
                SharedTileImageCache8b = new TileBitmapCache(DefaultPyramidTileSize.Width,
                                                             DefaultPyramidTileSize.Height,
                                                             System.Drawing.Imaging.PixelFormat.Format8bppIndexed,
                                                             (long)mbSize * 1024 * 1024);
            }
            else
            {
                SharedTileImageCache8b = new TileBitmapCache(DefaultPyramidTileSize.Width,
                                                             DefaultPyramidTileSize.Height,
                                                             System.Drawing.Imaging.PixelFormat.Format8bppIndexed);
            }
            if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings[pyramidCacheSizeKey16]))
            {
                int mbSize = int.Parse(ConfigurationManager.AppSettings[pyramidCacheSizeKey16]);
                SharedTileImageCache16b = new TileBitmapCache(DefaultPyramidTileSize.Width,
                                                              DefaultPyramidTileSize.Height,
                                                              System.Drawing.Imaging.PixelFormat.Format16bppGrayScale,
                                                              (long)mbSize * 1024 * 1024);
            }
            else
            {
                SharedTileImageCache16b = new TileBitmapCache(DefaultPyramidTileSize.Width,
                                                              DefaultPyramidTileSize.Height,
                                                              System.Drawing.Imaging.PixelFormat.Format16bppGrayScale);
            }
            if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings[pyramidCacheSizeKey32]))
            {
                int mbSize = int.Parse(ConfigurationManager.AppSettings[pyramidCacheSizeKey32]);
                SharedTileImageCache32b = new TileBitmapCache(DefaultPyramidTileSize.Width,
                                                              DefaultPyramidTileSize.Height,
                                                              System.Drawing.Imaging.PixelFormat.Format32bppArgb,
                                                              (long)mbSize * 1024 * 1024);
            }
            else
            {
                SharedTileImageCache32b = new TileBitmapCache(DefaultPyramidTileSize.Width,
                                                              DefaultPyramidTileSize.Height,
                                                              System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            }
            if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings[pyramidCacheSizeKeyCompound]))
            {
                int mbSize = int.Parse(ConfigurationManager.AppSettings[pyramidCacheSizeKeyCompound]);
                SharedCompoundTileImageCache = new TileBitmapCache(DefaultPyramidTileSize.Width,
                                                                   DefaultPyramidTileSize.Height,
                                                                   System.Drawing.Imaging.PixelFormat.Format32bppArgb,
                                                                   (long)mbSize * 1024 * 1024);
            }
            else
            {
                SharedCompoundTileImageCache = new TileBitmapCache(DefaultPyramidTileSize.Width,
                                                                   DefaultPyramidTileSize.Height,
                                                                   System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            }

            // PermitShadersOnUIThread is true unless the setting is present and parses as false.
            if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["PermitShadersOnUIThread"]))
            {
                PermitShadersOnUIThread = bool.Parse(ConfigurationManager.AppSettings["PermitShadersOnUIThread"]);
            }
            else
            {
                PermitShadersOnUIThread = true;
            }
            // The OR short-circuits, so a missing setting yields true and bool.Parse is never
            // reached.
            KeepTopmostTile = string.IsNullOrEmpty(ConfigurationManager.AppSettings["KeepTopmostTile"]) ||
                              bool.Parse(ConfigurationManager.AppSettings["KeepTopmostTile"]);

            // avg tile size
            AverageTileImageSize = (DefaultPyramidTileSize.Width * DefaultPyramidTileSize.Height) + OverheadPerTile;
            // The integer division happens before the coefficient is applied. With 1024 × 1024
            // tiles, 1048576 / 10 / 10 = 10485 after truncation, and 10485 × 1.314 = 13777.29,
            // stored as 13777.
            AverageTileFilledFragmentSize = (long)
                (DefaultPyramidTileSize.Width * DefaultPyramidTileSize.Height / NumFragments / NumFragments *
                 OverheadCoefFilledArea);
            // Same fragment area, scaled by the empty-area coefficient: 10485 × 0.026 = 272.61,
            // stored as 272.
            AverageTileEmptyFragmentSize = (long)
                (DefaultPyramidTileSize.Width * DefaultPyramidTileSize.Height / NumFragments / NumFragments *
                 OverheadCoefEmptyArea);

            // Called on all four caches, and only after every size and format has been settled
            // above.
            SharedTileImageCache8b.AllocateFullCapacity();
            SharedTileImageCache16b.AllocateFullCapacity();
            SharedTileImageCache32b.AllocateFullCapacity();
            SharedCompoundTileImageCache.AllocateFullCapacity();
        }

        /// <summary>
        /// Wraps Environment.Is64BitProcess. The result only chooses which set of cache size keys
        /// the static constructor reads.
        /// </summary>
        private static bool Is64BitProcess()
        {
            return Environment.Is64BitProcess;
        }

        #endregion Static Constructors

        #region Fields

        /// <summary>
        /// Every live pyramid record, keyed by the Guid of a tile layer's composite, of one of its
        /// channel definitions, or of a large-image or pyramid layer. Code guards it by locking the
        /// dictionary itself. Where a path holds this lock together with the updateQueue lock (Set
        /// through ClearPyramid, RemoveUnknown, RemoveKnown), it takes this one first.
        /// </summary>
        private readonly Dictionary<Guid, ImagePyramidRecord> pyramids = new Dictionary<Guid, ImagePyramidRecord>();
        private readonly IProjectWatcher projectWatcher;
        private readonly IPerseusApplicationInfo perseusApplicationInfo;
        private IPluginContainer pluginContainer;
        /// <summary>
        /// The single worker that processes updateQueue. It exists only when the constructor is
        /// told to allow updates; otherwise jobs still collect in the queue but nothing ever runs
        /// them.
        /// </summary>
        private readonly Thread updatePyramidThread;
        /// <summary>
        /// Auto-reset signal that wakes the worker. It is set whenever a job is queued or the
        /// manager is stopping, and the worker also wakes by itself every 5 seconds.
        /// </summary>
        private readonly AutoResetEvent updatePyramidThreadRun;
        /// <summary>
        /// The exit flag below is only read and written through IsUpdatePyramidThreadExiting, which
        /// locks on this object.
        /// </summary>
        private readonly object updatePyramidThreadExitLocker = new object();
        private bool updatePyramidThreadExit;
        /// <summary>
        /// Pending jobs, head first. The worker only ever takes the job at index 0, marks it
        /// Running, and leaves it in the queue while it runs, so other threads can still find and
        /// remove a running job. Every change to the collection triggers
        /// updateQueue_CollectionChanged.
        /// </summary>
        private readonly ObservableCollection<PyramidUpdateJob> updateQueue = new ObservableCollection<PyramidUpdateJob>();
        /// <summary>
        /// Folder name for one time frame, Z plane and channel: timeFrame 2, zPlane 5 and channel 3
        /// give T002-Z005-CH3. D3 and D1 only set minimum widths, so channel 12 prints as CH12.
        /// </summary>
        private string pyramidFolderNameFormat = "T{0:D3}-Z{1:D3}-CH{2:D1}";
        /// <summary>
        /// Read-only layer locks held for queued jobs, one per multi-channel Guid. Only
        /// updateQueue_CollectionChanged adds or removes entries, always under a lock on this
        /// dictionary.
        /// </summary>
        private readonly Dictionary<Guid, IDisposable> jobQueueLocks = new Dictionary<Guid, IDisposable>();
        /// <summary>
        /// Connection to the pyramid service. The process methods create it on demand, and after
        /// any failure they abort it and set it to null so the next job builds a new one. Apart
        /// from the worker, only StopPyramidService, ChangeServiceLogLocation and Dispose touch it.
        /// </summary>
        private ImagePyramidServiceClient.IImagePyramidServiceProxy serviceProxy;
        /// <summary>
        /// Number of watched records whose IsBusy is true. It is kept under isBusyLock together
        /// with isBusy and only changes through the watch, unwatch and busy-changed methods.
        /// </summary>
        private int numBusyRecords;
        private bool isBusy;
        private object isBusyLock = new object();

        /// <summary>
        /// Each service accessor looks the service up in the global registry on every access, so a
        /// service replaced later is picked up. All of them need the registry to hold the service
        /// at the time of use.
        /// </summary>
        private IHistogramService histogramService { get { return MapsServices.GetService<IHistogramService>(); } }
        private IProjectService projectService { get { return MapsServices.GetService<IProjectService>(); } }
        private ILayerLockService layerLockService { get { return MapsServices.GetService<ILayerLockService>(); } }
        private ILayerTileLockService layerTileLockService { get { return MapsServices.GetService<ILayerTileLockService>(); } }
        private IConfigurationService configurationService { get { return MapsServices.GetService<IConfigurationService>(); } }
        private IMapsServicesManager mapsServicesManager { get { return MapsServices.GetService<IMapsServicesManager>(); } }
        private ILookupTableService lookUpTableService { get { return MapsServices.GetService<ILookupTableService>(); } }

        #endregion

        #region Constructors

        /// <summary>
        /// CollectionChanged is hooked before the worker starts, so no change to the queue goes
        /// unseen. The project service must already be registered, because its
        /// CurrentProjectChanging event is subscribed here through the registry.
        /// </summary>
        public PerseusImagePyramidManager(IProjectWatcher projectWatcher, IPerseusApplicationInfo perseusApplicationInfo, bool allowPyramidUpdates)
        {
            this.updateQueue.CollectionChanged += new NotifyCollectionChangedEventHandler(updateQueue_CollectionChanged);
            this.updatePyramidThreadRun = new AutoResetEvent(false);
            this.updatePyramidThreadExit = false;
            // Without this flag, updatePyramidThread stays null. Stop and Dispose then only set a
            // flag and a signal that nothing waits on.
            if (allowPyramidUpdates)
            {
                this.updatePyramidThread = new Thread(this.updatePyramidThread_DoWork);
                this.updatePyramidThread.Start();
            }

            projectService.CurrentProjectChanging += new EventHandler<CurrentProjectChangedEventArgs>(projectService_CurrentProjectChanging);

            this.projectWatcher = projectWatcher;
            this.perseusApplicationInfo = perseusApplicationInfo;
            this.projectWatcher.ProjectChanged += new EventHandler<ProjectChangeEventArgs>(projectWatcher_ProjectChanged);
            this.projectWatcher.LayerAdded += new EventHandler<LayerAddedEventArgs>(projectWatcher_LayerAdded);
            this.projectWatcher.LayerRemoved += new EventHandler<LayerRemovedEventArgs>(projectWatcher_LayerRemoved);
            this.projectWatcher.TileLayerResized += new EventHandler<TileLayerResizedEventArgs>(projectWatcher_TileLayerResized);
        }

        #endregion

        #region Methods

        /// <summary>
        /// Stores the container that TileLayer_DisplayPlaneChanged uses to find a tile layer
        /// manager. That handler uses the container without a null check, so this call must come
        /// before any display plane change is handled.
        /// </summary>
        public void Initialize(IPluginContainer pluginContainer)
        {
            this.pluginContainer = pluginContainer;
        }

        /// <summary>
        /// Runs before the current project is replaced. It drops every queued job and record, then
        /// empties the shared caches without taking their locks.
        /// </summary>
        private void projectService_CurrentProjectChanging(object sender, EventArgs e)
        {
            // RemoveAll clears the queue first. Through CollectionChanged this also releases every
            // layer lock held for queued jobs.
            this.RemoveAll();

            // Invalidate caches so they don't serve images created under a different contrast profile
            SharedTileImageCache8b.InvalidateAll();
            SharedTileImageCache16b.InvalidateAll();
            SharedTileImageCache32b.InvalidateAll();
            SharedCompoundTileImageCache.InvalidateAll();
        }

        /// <summary>
        /// Recomputes the lock set from scratch on every queue change. Each distinct
        /// MultiChannelGuid among queued jobs' SourceData ends up holding exactly one read-only
        /// layer lock, and locks for Guids no longer queued are disposed. Jobs whose SourceData is
        /// null add nothing. The handler runs on whichever thread changed the queue, in practice
        /// while that thread holds the queue lock.
        /// </summary>
        void updateQueue_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            List<Guid> lockGuidsToRemove = new List<Guid>();
            List<Guid> lockGuidsToAdd = new List<Guid>();
            lock (jobQueueLocks)
            {
                foreach (PyramidUpdateJob job in updateQueue)
                {
                    if (job.SourceData != null && !lockGuidsToAdd.Contains(job.SourceData.MultiChannelGuid))
                        lockGuidsToAdd.Add(job.SourceData.MultiChannelGuid);
                }
                // Guids to release are gathered into a list first, because removing entries from
                // jobQueueLocks while enumerating its Keys would invalidate the enumerator.
                foreach (Guid lockGuid in jobQueueLocks.Keys)
                {
                    if (!lockGuidsToAdd.Contains(lockGuid) && !lockGuidsToRemove.Contains(lockGuid))
                        lockGuidsToRemove.Add(lockGuid);
                }
                foreach (Guid guidToRemove in lockGuidsToRemove)
                {
                    jobQueueLocks[guidToRemove].Dispose();
                    jobQueueLocks.Remove(guidToRemove);
                }
                foreach (Guid guidToAdd in lockGuidsToAdd)
                {
                    // New locks are requested for read-only permission with a 2-second wait on the
                    // layer's lock.
                    if (!jobQueueLocks.ContainsKey(guidToAdd))
                        jobQueueLocks[guidToAdd] = layerLockService[guidToAdd].WaitForLock(TimeSpan.FromSeconds(2), LayerPermission.ReadOnly);
                }
            }
        }

        /// <summary>
        /// Worker loop. Each pass takes the head job without removing it, runs the matching Process
        /// method outside the queue lock, then decides under the lock whether to drop, keep or
        /// rotate the job. consecutiveErrorCounter is shared by all job types. After one, two or
        /// three failures in a row the job stays at the head for another try; the fourth failure
        /// drops it and resets the counter. Updated and resize jobs dropped this way are re-added
        /// at the tail, while draw jobs are discarded with a warning.
        /// </summary>
        private void updatePyramidThread_DoWork()
        {
            // Invariant culture on this thread keeps number formatting in the files and logs it
            // produces independent of the user's locale.
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;

            PyramidUpdateJob job = null;

            int consecutiveErrorCounter = 0;
            do
            {
                // The 5-second timeout also wakes the worker when no signal comes. A job rotated
                // to the tail is therefore retried without anyone setting the event.
                updatePyramidThreadRun.WaitOne(TimeSpan.FromSeconds(5));
                if (!IsUpdatePyramidThreadExiting)
                {
                    job = null;
                    lock (updateQueue)
                    {
                        // Running is how ClearPyramidUpdateJobs and Remove know that a job they
                        // take out of the queue is in progress, so they wait on its Finished
                        // event.
                        if (updateQueue.Count > 0)
                        {
                            job = updateQueue[0];
                            job.Running = true;
                        }
                    }

                    if (job != null)
                    {
                        // If removeJob stays false, the job remains at the head and the loop
                        // re-signals itself, so the next attempt follows at once.
                        bool removeJob = true;
                        bool putAtEndOfQueue = false;
                        if (job is PyramidUpdatedJob)
                        {
                            if (!ProcessImagePyramidUpdated(((PyramidUpdatedJob)job).Guid))
                            {
                                removeJob = false;
                                if (++consecutiveErrorCounter >= 4)
                                {
                                    removeJob = true;
                                    consecutiveErrorCounter = 0;
                                    putAtEndOfQueue = true; // Try again later
                                }
                            }
                            else
                            {
                                consecutiveErrorCounter = 0;
                            }
                        }
                        else if (job is PyramidDrawImageJob)
                        {
                            if (!ProcessDrawImage((PyramidDrawImageJob)job))
                            {
                                removeJob = false;
                                if (++consecutiveErrorCounter >= 4)
                                {
                                    removeJob = true;
                                    consecutiveErrorCounter = 0;
                                    Properties.Log.Warning("Error while drawing tile pyramid image.");
                                }
                            }
                            else
                            {
                                consecutiveErrorCounter = 0;
                            }
                        }
                        else if (job is PyramidResizeJob)
                        {
                            if (!ProcessResizePyramid((PyramidResizeJob)job))
                            {
                                removeJob = false;
                                if (++consecutiveErrorCounter >= 4)
                                {
                                    removeJob = true;
                                    consecutiveErrorCounter = 0;
                                    putAtEndOfQueue = true; // Try again later
                                }
                            }
                            else
                            {
                                consecutiveErrorCounter = 0;
                            }
                        }

                        // The job's fate is decided under the queue lock, because other threads
                        // may have removed or replaced it while it ran unlocked.
                        lock (updateQueue)
                        {
                            if (removeJob)
                            {
                                // Finished is set unless the job is being rotated and is still
                                // queued. A job that another thread already took out is signalled
                                // in either case, so any thread waiting on it is released.
                                if (!putAtEndOfQueue || !updateQueue.Contains(job))
                                    job.Finished.Set();
                                // The job is dequeued only if it is still at the head. If another
                                // thread removed it meanwhile, it is neither removed again nor
                                // re-added at the tail.
                                if (updateQueue.Count > 0 && updateQueue[0] == job)
                                {
                                    updateQueue.RemoveAt(0);
                                    if (putAtEndOfQueue)
                                        updateQueue.Add(job);
                                }
                            }
                            else
                            {
                                // A failed job that stays queued is not signalled, but one removed
                                // by another thread during the attempt is, because it will never
                                // run again.
                                if (!updateQueue.Contains(job))
                                    job.Finished.Set();
                            }

                            // Re-signalling makes the worker take the next head job immediately.
                            // After a rotation it instead waits for a new signal or the 5-second
                            // timeout.
                            if (updateQueue.Count > 0 && !putAtEndOfQueue)
                                updatePyramidThreadRun.Set();
                        }

                    }
                }
            } while (!IsUpdatePyramidThreadExiting);
        }

        #region IImagePyramidManager Members
        /// <summary>
        /// Locked access, so the stop flag written by Dispose or StopPyramidService on one thread
        /// is reliably seen by the worker on another.
        /// </summary>
        private bool IsUpdatePyramidThreadExiting
        {
            get { lock (updatePyramidThreadExitLocker) { return updatePyramidThreadExit; } }
            set { lock (updatePyramidThreadExitLocker) { updatePyramidThreadExit = value; } }
        }

        public event EventHandler ImagePyramidSuccessiveErrors;
        private void OnSuccessiveErrors()
        {
            var handler = ImagePyramidSuccessiveErrors;
            if (handler != null)
                handler(this, EventArgs.Empty);
        }
        #endregion

        #region IImagePyramidProvider Members
        /// <summary>
        /// ImagePyramidAdded is raised by Set only for records with an empty composite Guid, and by
        /// ProcessResizePyramid for every rebuilt record. ClearPyramid and Remove raise
        /// ImagePyramidRemoved even when no record existed for the Guid. RemoveUnknown, RemoveKnown
        /// and ProcessResizePyramid raise it only for records they actually remove, and RemoveAll
        /// raises none.
        /// </summary>
        public event EventHandler<PyramidChangedEventArgs> ImagePyramidAdded;
        public event EventHandler<PyramidChangedEventArgs> ImagePyramidRemoved;

        #endregion

        /// <summary>
        /// The layer's events are unhooked before its record goes. ClearLayerPyramid removes only
        /// the layer's own Guid, so a tile layer's channel records stay in the dictionary until the
        /// next full initialisation.
        /// </summary>
        private void projectWatcher_LayerRemoved(object sender, LayerRemovedEventArgs e)
        {
            UnhookFromLayer(e.Layer);
            ClearLayerPyramid(e.Layer);
        }

        /// <summary>
        /// The pyramid is loaded or created first, then the layer's events are subscribed.
        /// </summary>
        private void projectWatcher_LayerAdded(object sender, LayerAddedEventArgs e)
        {
            InitializeLayerPyramid(e.Layer);
            HookOnLayer(e.Layer);
        }

        /// <summary>
        /// deletedFiles is true when the resize removed any tiles. That makes ResizePyramid delete
        /// the layer's pyramids and redraw them from the remaining tile files before queuing the
        /// resize jobs.
        /// </summary>
        private void projectWatcher_TileLayerResized(object sender, TileLayerResizedEventArgs e)
        {
            TileLayer tileLayer = e.TileLayer;
            ResizePyramid(tileLayer, e.OldColumns, e.OldRows, e.Left, e.Up, e.NbTilesDeleted > 0);
        }

        /// <summary>
        /// Full reset on a project switch: unhook the old groups, drop all records and jobs, empty
        /// the caches under their locks, rebuild records for the new project, then hook its groups.
        /// </summary>
        private void projectWatcher_ProjectChanged(object sender, ProjectChangeEventArgs e)
        {
            if (e.OldProject != null)
            {
                foreach (LayerGroup lg in e.OldProject.LayerGroups)
                    this.UnhookFromLayer(lg);
            }

            this.RemoveAll();

            // Invalidate caches so they don't serve images created under a different contrast profile
            lock (SharedTileImageCache8b) { SharedTileImageCache8b.InvalidateAll(); }
            lock (SharedTileImageCache16b) { SharedTileImageCache16b.InvalidateAll(); }
            lock (SharedTileImageCache32b) { SharedTileImageCache32b.InvalidateAll(); }
            lock (SharedCompoundTileImageCache) { SharedCompoundTileImageCache.InvalidateAll(); }

            // InitializePyramids reads projectService.CurrentProject, so this path relies on the
            // project service already returning the new project when ProjectChanged is raised.
            this.InitializePyramids();

            if (e.NewProject != null)
            {
                foreach (LayerGroup lg in e.NewProject.LayerGroups)
                    this.HookOnLayer(lg);
            }
        }

        /// <summary>
        /// Subscribes by concrete type, first match only, and then recurses into group children
        /// whatever the type. UnhookFromLayer follows the same order, so each += here has a
        /// matching -=.
        /// </summary>
        private void HookOnLayer(ILayer layer)
        {
            if (layer is TileLayer)
            {
                (layer as TileLayer).TileImageChanged += new EventHandler<TileImageChangedEventArgs>(TileLayer_TileImageChanged);
                (layer as TileLayer).LayerIsToReset += new EventHandler<TileLayerResetEventArgs>(TileLayer_LayerIsToReset);
                (layer as TileLayer).DisplayPlaneChanged += new EventHandler(TileLayer_DisplayPlaneChanged);
                (layer as TileLayer).PropertyChanged += TileLayer_PropertyChanged;
                (layer as TileLayer).ChannelsChanged += TileLayer_ChannelsChanged;
            }
            else if (layer is ImagePyramidLayer)
            {
                (layer as ImagePyramidLayer).PropertyChanged += ImagePyramidLayer_PropertyChanged;
            }
            else if (layer is LargeImageLayer)
            {
                (layer as LargeImageLayer).PropertyChanged += new PropertyChangedEventHandler(LargeImageLayer_PropertyChanged);
            }

            if (layer is ILayerGroup)
            {
                foreach (ILayer l in (layer as ILayerGroup).Layers)
                    HookOnLayer(l);
            }
        }

        /// <summary>
        /// Removing with freshly created delegates works because delegate equality compares the
        /// target object and the method, not the delegate instance.
        /// </summary>
        private void UnhookFromLayer(ILayer layer)
        {
            if (layer is TileLayer)
            {
                (layer as TileLayer).TileImageChanged -= new EventHandler<TileImageChangedEventArgs>(TileLayer_TileImageChanged);
                (layer as TileLayer).LayerIsToReset -= new EventHandler<TileLayerResetEventArgs>(TileLayer_LayerIsToReset);
                (layer as TileLayer).DisplayPlaneChanged -= new EventHandler(TileLayer_DisplayPlaneChanged);
                (layer as TileLayer).PropertyChanged -= TileLayer_PropertyChanged;
                (layer as TileLayer).ChannelsChanged -= TileLayer_ChannelsChanged;
            }
            else if (layer is ImagePyramidLayer)
            {
                (layer as ImagePyramidLayer).PropertyChanged -= ImagePyramidLayer_PropertyChanged;
            }
            else if (layer is LargeImageLayer)
            {
                (layer as LargeImageLayer).PropertyChanged -= new PropertyChangedEventHandler(LargeImageLayer_PropertyChanged);
            }

            if (layer is ILayerGroup)
            {
                foreach (ILayer l in (layer as ILayerGroup).Layers)
                    UnhookFromLayer(l);
            }
        }

        /// <summary>
        /// Only raises the shared flag. RefreshTile reacts to it on the next tile refresh by
        /// rebuilding the composite pyramid.
        /// </summary>
        private void TileLayer_ChannelsChanged(object sender, NotifyCollectionChangedEventArgs args)
        {
            channelDefChanged = true;
        }

        /// <summary>
        /// Prefix matches catch property names that begin with ChannelDefinitions or ChannelGroups,
        /// such as indexed or nested names. AdditiveOpacity must match exactly. A null PropertyName
        /// would make StartsWith throw.
        /// </summary>
        private void TileLayer_PropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            if (args.PropertyName.StartsWith("ChannelDefinitions") ||
                args.PropertyName.StartsWith("ChannelGroups") ||
                args.PropertyName.Equals("AdditiveOpacity"))
            {
                MultiChannelLayer_ChannelDefinitionsChanged(sender as IMultiChannelVisibleLayer);
            }
        }

        private void ImagePyramidLayer_PropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            if (args.PropertyName.StartsWith("ChannelDefinitions") ||
                args.PropertyName.StartsWith("ChannelGroups") ||
                args.PropertyName.Equals("AdditiveOpacity"))
            {
                MultiChannelLayer_ChannelDefinitionsChanged(sender as IMultiChannelVisibleLayer);
            }
            else if (args.PropertyName == "CurrentPlane" || args.PropertyName == "CurrentTimeFrame")
            {
                var provider = GetTileImageProvider((sender as ImagePyramidLayer).Guid);
                if (provider != null && provider is MultiChannelTileImageProvider)
                {
                    MultiChannelTileImageProvider mcTiProvider = (MultiChannelTileImageProvider)provider;
                    mcTiProvider.CurrentZPlane = ((ImagePyramidLayer)sender).CurrentPlane;
                    mcTiProvider.CurrentTimeFrame = ((ImagePyramidLayer)sender).CurrentTimeFrame;
                }
            }
        }

        /// <summary>
        /// Drops each channel record and then the layer's own record. Each Remove waits for that
        /// Guid's running job and queues an update notice. The pyramid is then reloaded from disk.
        /// The knownIds list handed to InitializeImagePyramidLayer is new and discarded.
        /// </summary>
        public void RefreshImagePyramidLayer(ImageLayerBase pyramidLayer)
        {
            foreach (ChannelDefinition cd in ((MultiChannelVisibleLayer)pyramidLayer).ChannelDefinitions)
            {
                Remove(cd.Guid);
            }
            this.Remove(pyramidLayer.Guid);
            PerseusProject project = this.projectService.CurrentProject;
            this.InitializeImagePyramidLayer(project, new List<System.Guid>(), pyramidLayer);
        }

        /// <summary>
        /// Same reset for a tile layer. InitializeTileLayer only creates pyramids again when the
        /// layer has acquired tiles with a readable pixel format, so a layer without them ends up
        /// with no records.
        /// </summary>
        public void RefreshTileLayer(TileLayer tileLayer)
        {
            foreach (ChannelDefinition cd in tileLayer.ChannelDefinitions)
            {
                Remove(cd.Guid);
            }
            this.Remove(tileLayer.Guid);
            PerseusProject project = this.projectService.CurrentProject;
            this.InitializeTileLayer(project, new List<System.Guid>(), tileLayer);
        }

        /// <summary>
        /// Formats with pyramidFolderNameFormat: (1, 0, 2) gives T001-Z000-CH2. No folder is
        /// checked or created.
        /// </summary>
        public string GetPyramidFolderName(int timeFrame, int zPlane, int channel)
        {
            return string.Format(this.pyramidFolderNameFormat, timeFrame, zPlane, channel);
        }

        /// <summary>
        /// Returns the full path of one time frame, plane and channel folder, or null if that
        /// folder does not exist on disk. The defaults select T000-Z000-CH0.
        /// </summary>
        public string GetPyramidFolderForPyramidLayer(ImagePyramidLayer imagePyramidLayer, int timeFrame = 0, int zPlane = 0, int channel = 0)
        {
            string pyramidFolder = Path.Combine(this.GetPyramidLocation(imagePyramidLayer), string.Format(this.pyramidFolderNameFormat, timeFrame, zPlane, channel));
            if (Directory.Exists(pyramidFolder))
                return pyramidFolder;
            return null;
        }

        /// <summary>
        /// A pyramid used as the source lives at the layer's project path; otherwise it sits in
        /// image_pyramid under the metadata location. Both cases need a current project, whose
        /// FileSystemLocation is the root.
        /// </summary>
        public string GetPyramidLocation(ImagePyramidLayer pyramidLayer)
        {
            if (pyramidLayer.PyramidAsSource)
                return Path.Combine(this.projectService.CurrentProject.FileSystemLocation, pyramidLayer.ProjectFileSystemPath);
            return Path.Combine(this.projectService.CurrentProject.FileSystemLocation, pyramidLayer.MetaDataLocation, PyramidSubfolder);
        }

        private void LargeImageLayer_PropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            if (args.PropertyName.StartsWith("ChannelDefinitions"))
            {
                MultiChannelLayer_ChannelDefinitionsChanged(sender as IMultiChannelVisibleLayer);
            }
        }

        /// <summary>
        /// Recomputes preprocess parameters from the layer's channels, saves them next to the
        /// pyramid, applies them to the pyramid, and reports a change with an empty rectangle.
        /// Layers without a record, or without channel definitions (parameters null), are skipped.
        /// </summary>
        private void MultiChannelLayer_ChannelDefinitionsChanged(IMultiChannelVisibleLayer layer)
        {
            ImagePyramid pyramid = this.Get(layer.Guid);
            if (pyramid != null)
            {
                MultiChannelPreprocessParameters preprocessParameters = CreatePreprocessParameters(layer);
                if (preprocessParameters != null)
                {
                    string pyramidLocation = GetPyramidLocation(projectService.CurrentProject, layer);
                    preprocessParameters.WriteToFile(pyramidLocation);
                    pyramid.SetPreprocessParameters(preprocessParameters);
                    OnImageChanged(layer.Guid, Rectangle.Empty);
                }
            }
        }

        /// <summary>
        /// Asks the layer's plugin manager, if there is one, whether a plane change needs the old
        /// pyramid gone; without a manager the answer is yes. Clearing deletes the pyramid files of
        /// every channel and of the composite. Otherwise only their queued jobs are dropped and the
        /// existing pixels stay. In both cases every acquired tile's image for each channel at the
        /// new display plane and last time frame is then queued for drawing.
        /// </summary>
        private void TileLayer_DisplayPlaneChanged(object sender, EventArgs args)
        {
            bool clearOnPlaneChange = true;
            TileLayer tileLayer = (TileLayer)sender;
            ITileLayerManager tileLayerManager = this.pluginContainer.GetTileLayerManager(tileLayer);
            if (tileLayerManager != null)
            {
                clearOnPlaneChange = tileLayerManager.ClearOnDisplayPlaneChange(Adapters.CreateAdapter(tileLayer));
            }

            if (clearOnPlaneChange)
            {
                // clear layer from pyramid
                foreach (ChannelDefinition channelDef in tileLayer.ChannelDefinitions)
                {
                    ClearPyramid(channelDef.Guid, true);
                }
                ClearPyramid(tileLayer.Guid, true);
            }
            else
            {
                List<Guid> guids  = new List<Guid>();
                foreach (ChannelDefinition channelDef in tileLayer.ChannelDefinitions)
                    guids.Add(channelDef.Guid);
                guids.Add(tileLayer.Guid);
                ClearPyramidUpdateJobs(guids);
            }

            // TimeFrames - 1 selects the last time frame, so with TimeFrames = 3 the tiles are
            // redrawn from frame 2.
            foreach (TileData tileData in tileLayer.Tiles)
            {
                if (tileData.Acquired)
                {
                    for (int c = 0; c < tileLayer.ChannelDefinitions.Count; c++)
                    {
                        string filename = tileData.GetImageFilename(c, tileLayer.DisplayPlane, tileLayer.TimeFrames - 1);
                        if (!string.IsNullOrEmpty(filename))
                        {
                            Rectangle subRect = tileData.GetImageSubRect(c, tileLayer.DisplayPlane, tileLayer.TimeFrames - 1);
                            RefreshTile(tileData, c, tileLayer.DisplayPlane, tileLayer.TimeFrames - 1, filename, subRect);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Only changes that carry a new file and lie on the currently displayed plane reach the
        /// pyramid. Changes on other planes are ignored here; a later display plane change redraws
        /// from whatever files exist then.
        /// </summary>
        private void TileLayer_TileImageChanged(object sender, TileImageChangedEventArgs e)
        {
            TileLayer tileLayer = (TileLayer)sender;
            TileData tileData = tileLayer.Tiles[e.Column, e.Row];
            if (!string.IsNullOrEmpty(e.NewFilename))
            {
                if (e.Plane == tileLayer.DisplayPlane)
                    this.RefreshTile(tileData, e.Channel, e.Plane, e.TimeFrame, e.NewFilename, e.NewSubRect);
            }
        }

        /// <summary>
        /// A reset deletes the pyramid files of every channel and of the composite. Nothing is
        /// redrawn here, and ClearPyramid queues an update notice for each Guid that had a record.
        /// </summary>
        private void TileLayer_LayerIsToReset(object sender, TileLayerResetEventArgs e)
        {
            TileLayer tileLayer = (TileLayer)sender;
            foreach (ChannelDefinition channelDef in tileLayer.ChannelDefinitions)
            {
                ClearPyramid(channelDef.Guid, true);
            }
            ClearPyramid(tileLayer.Guid, true);
        }

        /// <summary>
        /// Builds the description of one pyramid that is sent with each job. With channel ≥ 0 it
        /// uses that channel definition's Guid and sets the tile layer's Guid as MultiChannelGuid.
        /// With -1 it describes the composite under the layer's own Guid.
        /// </summary>
        private PyramidSourceData CreatePyramidSourceData(TileLayer tileLayer, int channel, string projectLocation, string pyramidLocation)
        {
            PyramidSourceData result;
            if (channel >= 0)
            {
                result = new PyramidSourceData(tileLayer.ChannelDefinitions[channel].Guid);
                result.MultiChannelGuid = tileLayer.Guid;
            }
            else
            {
                result = new PyramidSourceData(tileLayer.Guid);
            }

            result.ScanResolution = tileLayer.ScanResolution;
            result.TileHfw = tileLayer.TileHfw;
            result.TileVfw = tileLayer.TileVfw;
            result.TotalHfw = tileLayer.TotalHfw;
            result.TotalVfw = tileLayer.TotalVfw;
            result.ProjectLocation = projectLocation;
            result.PyramidRelativeLocation = pyramidLocation;

            // View rectangle and scaling come from ImageTransform for the whole layer, so every
            // channel of a layer and its composite share the same geometry.
            Rectangle tileLayerViewRect = new Rectangle();
            Matrix scaling = new Matrix();
            ImageTransform.GetTileLayerViewParams(tileLayer, ref tileLayerViewRect, ref scaling);
            result.TileLayerViewRect = tileLayerViewRect;
            result.Scaling = scaling;

            PerseusProject project = projectService.CurrentProject;
            // The composite is always 32-bit BGRA. A channel reuses the format of its live
            // provider when a record exists, and otherwise probes its tile files.
            if (channel < 0)
            {
                result.PixelFormat = PixelFormats.Bgra32;
            }
            else
            {
                ImagePyramidRecord pyramidRecord;
                if (this.pyramids.TryGetValue(result.Guid, out pyramidRecord))
                {
                    result.PixelFormat = pyramidRecord.TileImageProvider.Format;
                }
                else
                {
                    result.PixelFormat = GetPixelFormat(tileLayer, channel, project);
                }
            }

            return result;
        }

        /// <summary>
        /// Returns the format of the first tile file that can be opened, scanning acquired tiles,
        /// then time frames, then planes from FirstPlaneIndex. A file that fails for any reason
        /// other than a missing directory is logged and skipped. A missing directory is logged,
        /// rethrown, and ends the whole scan with UndefinedPixelFormat, which is also the result
        /// when no file is readable.
        /// </summary>
        private PixelFormat GetPixelFormat(TileLayer tileLayer, int channel, PerseusProject project)
        {
            try
            {
                foreach (TileData tile in tileLayer.Tiles)
                {
                    if (tile.Acquired)
                    {
                        for (int tf = 0; tf < tileLayer.TimeFrames; tf++)
                        {
                            for (int plane = tileLayer.FirstPlaneIndex; plane < tileLayer.FirstPlaneIndex + tileLayer.Planes; plane++)
                            {
                                string filename = tile.GetImageFilename(channel, plane, tf);
                                if (!string.IsNullOrEmpty(filename))
                                {
                                    try
                                    {
                                        return GetImageFormat(tileLayer.GetFullTileName(project.FileSystemLocation, filename));
                                    }
                                    catch (DirectoryNotFoundException ex)
                                    {
                                        Properties.Log.Error("Cannot get pixelFormat from " + tileLayer.GetFullTileName(project.FileSystemLocation, filename), ex);
                                        throw;
                                    }
                                    catch (Exception ex)
                                    {
                                        Properties.Log.Error("Cannot get pixelFormat from " + tileLayer.GetFullTileName(project.FileSystemLocation, filename), ex);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (DirectoryNotFoundException)
            {
                //this happens if the project directory has been moved/deleted
                //in this case return the undefined pixel format
            }

            return ImageUtilities.UndefinedPixelFormat;
        }

        /// <summary>
        /// The lock is held only for the lookup. The result is null for an unknown Guid.
        /// </summary>
        public ImagePyramid Get(Guid id)
        {
            ImagePyramidRecord pyramid;
            bool result;

            lock (this.pyramids)
                result = this.pyramids.TryGetValue(id, out pyramid);

            if (!result)
                return null;

            return pyramid.ImagePyramid;
        }

        /// <summary>
        /// Returns the parameters stored with the record. These may be null, for example for a
        /// composite built by RefreshTile or a pyramid built without a definition file.
        /// </summary>
        public ImagePyramid.PyramidParameters GetPyramidParameters(Guid id)
        {
            ImagePyramidRecord pyramidRecord;
            bool result;

            lock (this.pyramids)
                result = this.pyramids.TryGetValue(id, out pyramidRecord);

            if (!result)
                return null;

            return pyramidRecord.PyramidParameters;
        }

        public ITileImageProvider GetTileImageProvider(Guid id)
        {
            ImagePyramidRecord pyramidRecord;
            bool result;

            lock (this.pyramids)
                result = this.pyramids.TryGetValue(id, out pyramidRecord);

            if (!result)
                return null;

            return pyramidRecord.TileImageProvider;
        }

        /// <summary>
        /// Wraps the provider in a new attributes object on every call, or returns null when there
        /// is no record.
        /// </summary>
        public IImagePyramidAttributes GetPyramidAttributes(Guid id)
        {
            ITileImageProvider provider = GetTileImageProvider(id);
            if (provider != null)
                return new ImagePyramidAttributes(provider);
            return null;
        }

        /// <summary>
        /// True while any job for this Guid is queued. A running job also counts, because it stays
        /// in the queue until the worker removes it.
        /// </summary>
        public bool IsLocked(Guid id)
        {
            lock (this.updateQueue)
            {
                foreach (var job in this.updateQueue)
                {
                    if (job.Guid == id)
                        return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Removes the record and its jobs, then deletes the given folder and everything in it.
        /// Directory.Delete throws if the folder does not exist.
        /// </summary>
        public void Delete(Guid id, string fileSystemLocation)
        {
            this.Remove(id);
            Directory.Delete(fileSystemLocation, true);
        }

        /// <summary>
        /// Registers a record and starts counting its busy state. The old record under the same
        /// Guid is cleared first without deleting files. That also drops every queued job for the
        /// Guid and, if a record existed, queues an update notice for it. Only composites and
        /// standalone pyramids, whose multiChannelPyramidGuid is empty, announce ImagePyramidAdded.
        /// </summary>
        private void Set(Guid id, ImagePyramid pyramid, ImagePyramid.PyramidParameters parameters, ITileImageProvider tileImageProvider, Guid multiChannelPyramidGuid)
        {
            lock (this.pyramids)
            {
                ImagePyramidRecord record = new ImagePyramidRecord(pyramid, parameters, tileImageProvider, multiChannelPyramidGuid);
                WatchImagePyramidRecord(record);

                // This runs inside the dictionary lock. Monitor locks are reentrant, so
                // ClearPyramid's own lock on the dictionary does not block here.
                this.ClearPyramid(id, false);
                this.pyramids[id] = record;
                if (multiChannelPyramidGuid.Equals(Guid.Empty))
                {
                    if (this.ImagePyramidAdded != null)
                        this.ImagePyramidAdded(this, new PyramidChangedEventArgs(id));
                }
            }
        }

        /// <summary>
        /// Removes queued jobs whose Guid is in the list. With waitForCompletion, it then blocks
        /// until each removed job that was running signals Finished. The worker signals it because
        /// the job is no longer in the queue when it returns. The wait happens outside the queue
        /// lock, which the worker needs in order to finish.
        /// </summary>
        private void ClearPyramidUpdateJobs(IEnumerable<Guid> guids, bool waitForCompletion = false)
        {
            List<PyramidUpdateJob> jobsToRemove = new List<PyramidUpdateJob>();
            List<PyramidUpdateJob> runningJobsToRemove = new List<PyramidUpdateJob>();
            lock (this.updateQueue)
            {
                foreach (PyramidUpdateJob job in this.updateQueue)
                {
                    if (guids.Contains(job.Guid))
                        jobsToRemove.Add(job);
                }
                foreach (PyramidUpdateJob job in jobsToRemove)
                {
                    this.updateQueue.Remove(job);
                    if (job.Running && waitForCompletion)
                    {
                        runningJobsToRemove.Add(job);
                    }
                }
            }
            if (waitForCompletion)
            {
                foreach (PyramidUpdateJob job in runningJobsToRemove)
                {
                    job.Finished.WaitOne();
                }
            }
        }

        /// <summary>
        /// Unlike Remove, this deletes the pyramid's data (files too when deleteFiles is true) and
        /// disposes the tile image provider. It queues an update notice and raises ImageChanged
        /// only if a record existed. Queued jobs are dropped, but a running one is not awaited.
        /// </summary>
        public void ClearPyramid(Guid guid, bool deleteFiles)
        {
            this.ClearPyramidUpdateJobs(new Guid[] { guid });

            ImagePyramidRecord record;
            bool result;
            lock (this.pyramids)
            {
                result = this.pyramids.TryGetValue(guid, out record);
                this.pyramids.Remove(guid);
                // Raised whether or not a record was found for the Guid.
                if (this.ImagePyramidRemoved != null)
                    this.ImagePyramidRemoved(this, new PyramidChangedEventArgs(guid));
            }
            
            if (result)
            {
                this.UnwatchImagePyramidRecord(record);
                ImagePyramid pyramid = record.ImagePyramid;
                pyramid.DetailCacheUpdated -= new EventHandler<DetailCacheUpdatedEventArgs>(imagePyramid_DetailCacheUpdated);

                // Delete and Dispose run under the pyramid's own lock, so they cannot interleave
                // with other code that locks the same pyramid object.
                lock (pyramid)
                {
                    pyramid.Delete(deleteFiles);
                    pyramid.Dispose();
                }

                if (record.TileImageProvider is IDisposable)
                    ((IDisposable)record.TileImageProvider).Dispose();

                // The service is told that this Guid changed through a worker job, after the local
                // state is already gone.
                PyramidUpdatedJob job = new PyramidUpdatedJob() { Guid = guid };
                lock (this.updateQueue)
                {
                    this.updateQueue.Add(job);
                    this.updatePyramidThreadRun.Set();
                }

                this.OnImageChanged(guid, Rectangle.Empty);
            }
        }


        /// <summary>
        /// Removes queued jobs and waits, outside the lock, for any that were running, then drops
        /// and disposes the record. The tile image provider is not disposed here, and an update
        /// notice is queued even when no record existed.
        /// </summary>
        private void Remove(Guid id)
        {
            List<PyramidUpdateJob> jobsToRemove = new List<PyramidUpdateJob>();
            lock (this.updateQueue)
            {
                foreach (PyramidUpdateJob job in this.updateQueue)
                {
                    if (job.Guid == id)
                        jobsToRemove.Add(job);
                }
                foreach (PyramidUpdateJob job in jobsToRemove)
                {
                    this.updateQueue.Remove(job);
                }
            }
            foreach (var job in jobsToRemove)
            {
                if (job.Running)
                    job.Finished.WaitOne();
            }

            ImagePyramidRecord record;
            bool result;
            lock (this.pyramids)
            {
                result = this.pyramids.TryGetValue(id, out record);
                this.pyramids.Remove(id);
                if (this.ImagePyramidRemoved != null)
                    this.ImagePyramidRemoved(this, new PyramidChangedEventArgs(id));
            }
            if (result)
            {
                this.UnwatchImagePyramidRecord(record);

                record.ImagePyramid.DetailCacheUpdated -= new EventHandler<DetailCacheUpdatedEventArgs>(imagePyramid_DetailCacheUpdated);
                record.ImagePyramid.Dispose();
            }

            PyramidUpdatedJob updatedJob = new PyramidUpdatedJob() { Guid = id };
            lock (this.updateQueue)
            {
                this.updateQueue.Add(updatedJob);
                this.updatePyramidThreadRun.Set();
            }
        }

        /// <summary>
        /// Drops the queued jobs of every channel and of the composite, and blocks until the one
        /// currently running for any of them, if any, has finished.
        /// </summary>
        public void StopQueuedPyramidUpdates(TileLayer tileLayer)
        {
            List<Guid> guids = new List<Guid>();
            foreach (ChannelDefinition channelDef in tileLayer.ChannelDefinitions)
            {
                guids.Add(channelDef.Guid);
            }
            guids.Add(tileLayer.Guid);
            ClearPyramidUpdateJobs(guids, true);
        }

        /// <summary>
        /// Tells the worker to exit after its current job, asks the service to quit if the channel
        /// is open, and aborts the channel. Any exception is only traced and leaves serviceProxy
        /// set, so a later job may reuse or replace it.
        /// </summary>
        public void StopPyramidService()
        {
            this.IsUpdatePyramidThreadExiting = true;
            this.updatePyramidThreadRun.Set();
            if (this.serviceProxy != null)
            {
                if (this.serviceProxy.Channel != null)
                {
                    try
                    {
                        if (this.serviceProxy.Channel.State == CommunicationState.Opened && serviceProxy.Outbound != null)
                            this.serviceProxy.Outbound.Quit();
                        this.serviceProxy.Channel.Abort();
                        this.serviceProxy = null;
                    }
                    catch (Exception ex)
                    {
                        Properties.Log.Trace("Exception thrown when stopping StitchingService", ex);
                    }
                }
            }
        }

        /// <summary>
        /// Removes every record whose Guid is not in knownIds, together with its queued jobs.
        /// Contains on a List makes each check linear. Records are unwatched and disposed after the
        /// dictionary lock is released.
        /// </summary>
        public void RemoveUnknown(List<Guid> knownIds)
        {
            List<Guid> pyramidsToRemove = new List<Guid>();
            List<ImagePyramidRecord> recordsToDeactivate = new List<ImagePyramidRecord>();
            lock (this.pyramids)
            {
                foreach (Guid key in this.pyramids.Keys)
                {
                    if (!knownIds.Contains(key))
                    {
                        pyramidsToRemove.Add(key);
                    }
                }
                foreach (Guid key in pyramidsToRemove)
                {
                    ImagePyramidRecord record;
                    if (this.pyramids.TryGetValue(key, out record))
                    {
                        recordsToDeactivate.Add(record);
                        this.pyramids.Remove(key);
                        if (this.ImagePyramidRemoved != null)
                            this.ImagePyramidRemoved(this, new PyramidChangedEventArgs(key));
                    }
                }
                // Called while the dictionary lock is held, so the queue lock is taken second.
                // Running jobs are not awaited.
                RemovePyramidUpdateJobs(pyramidsToRemove);
            }

            foreach (var record in recordsToDeactivate)
            {
                this.UnwatchImagePyramidRecord(record);

                record.ImagePyramid.DetailCacheUpdated -= new EventHandler<DetailCacheUpdatedEventArgs>(imagePyramid_DetailCacheUpdated);
                record.ImagePyramid.Dispose();
            }
        }

        /// <summary>
        /// Same as RemoveUnknown but for an explicit list. Guids without a record are still
        /// stripped from the queue.
        /// </summary>
        private void RemoveKnown(List<Guid> knownIdsToRemove)
        {
            List<ImagePyramidRecord> recordsToDeactivate = new List<ImagePyramidRecord>();
            lock (this.pyramids)
            {
                foreach (var key in knownIdsToRemove)
                {
                    ImagePyramidRecord record;
                    if (this.pyramids.TryGetValue(key, out record))
                    {
                        recordsToDeactivate.Add(record);
                        this.pyramids.Remove(key);
                        if (this.ImagePyramidRemoved != null)
                            this.ImagePyramidRemoved(this, new PyramidChangedEventArgs(key));
                    }
                }
                RemovePyramidUpdateJobs(knownIdsToRemove);
            }

            foreach (var record in recordsToDeactivate)
            {
                this.UnwatchImagePyramidRecord(record);

                record.ImagePyramid.DetailCacheUpdated -= new EventHandler<DetailCacheUpdatedEventArgs>(imagePyramid_DetailCacheUpdated);
                record.ImagePyramid.Dispose();
            }
        }

        /// <summary>
        /// Removes queued jobs whose Guid is listed, without waiting for a running one. The
        /// caller's lock on the dictionary, if any, is held throughout.
        /// </summary>
        private void RemovePyramidUpdateJobs(List<Guid> knownIdsToRemove)
        {
            lock (this.updateQueue)
            {
                List<PyramidUpdateJob> jobsToRemove = new List<PyramidUpdateJob>();
                foreach (PyramidUpdateJob job in this.updateQueue)
                {
                    if (knownIdsToRemove.Contains(job.Guid))
                        jobsToRemove.Add(job);
                }
                foreach (PyramidUpdateJob job in jobsToRemove)
                {
                    this.updateQueue.Remove(job);
                }
            }
        }

        //Don't call in perseus ui, pyramids need to be deleted manually
        public void RemoveAll()
        {
            // Clears the queue, which also releases all job locks, then unwatches and disposes
            // every record. No ImagePyramidRemoved events are raised, tile image providers are not
            // disposed, and running jobs are not awaited.
            lock (this.updateQueue)
                this.updateQueue.Clear();
            lock (this.pyramids)
            {
                foreach (ImagePyramidRecord record in this.pyramids.Values)
                {
                    UnwatchImagePyramidRecord(record);

                    record.ImagePyramid.DetailCacheUpdated -= new EventHandler<DetailCacheUpdatedEventArgs>(imagePyramid_DetailCacheUpdated);
                    record.ImagePyramid.Dispose();
                }
                this.pyramids.Clear();
            }
        }

        /// <summary>
        /// The estimator receives the default tile width and step, not values read from any
        /// existing pyramid.
        /// </summary>
        public IImagePyramidSpaceCalculator EstimatePyramidDataSize(TileLayer tileLayer, int? channelsToProcess = null)
        {
            return new ImagePyramidSpaceCalculator(this, tileLayer, DefaultPyramidTileSize.Width, DefaultPyramidStep, channelsToProcess);
        }

        /// <summary>
        /// Handles a tile layer that gained or lost rows or columns. If tiles were deleted, all its
        /// pyramids are deleted and every remaining tile is queued for redrawing first. Then, for
        /// each channel from last to first and finally the composite (ch = -1) that has a record, a
        /// resize job records how many pixels to add on each side. The local pyramid is told to
        /// prepare, and the job is queued.
        /// </summary>
        private void ResizePyramid(TileLayer tileLayer, uint oldColumns, uint oldRows, bool left, bool up, bool deletedFiles)
        {
            ImagePyramid imagePyramid;
            if (deletedFiles)
            {
                // Pyramids for layers whose tiles were deleted are cleared and recomposited from image files
                for (int c = 0; c < tileLayer.ChannelDefinitions.Count; c++)
                    ClearPyramid(tileLayer.ChannelDefinitions[c].Guid, true);
                ClearPyramid(tileLayer.Guid, true);
                // This is the same redraw loop as in TileLayer_DisplayPlaneChanged, refilling the
                // cleared pyramids from the current display plane and last time frame.
                foreach (TileData tileData in tileLayer.Tiles)
                {
                    if (tileData.Acquired)
                    {
                        for (int c = 0; c < tileLayer.ChannelDefinitions.Count; c++)
                        {
                            string filename = tileData.GetImageFilename(c, tileLayer.DisplayPlane, tileLayer.TimeFrames - 1);
                            if (!string.IsNullOrEmpty(filename))
                            {
                                Rectangle subRect = tileData.GetImageSubRect(c, tileLayer.DisplayPlane, tileLayer.TimeFrames - 1);
                                RefreshTile(tileData, c, tileLayer.DisplayPlane, tileLayer.TimeFrames - 1, filename, subRect);
                            }
                        }
                    }
                }
            }

            // Counting down to -1 queues the channel resize jobs ahead of the composite's job.
            for (int ch = tileLayer.ChannelDefinitions.Count - 1; ch >= -1; ch--)
            {
                Guid layerGuid = (ch >= 0) ? tileLayer.ChannelDefinitions[ch].Guid : tileLayer.Guid;
                imagePyramid = this.Get(layerGuid);
                if (imagePyramid != null)
                {
                    PyramidSourceData sourceData = CreatePyramidSourceData(tileLayer, ch, projectService.CurrentProject.FileSystemLocation, GetPyramidLocationInProject(tileLayer, ch));
                    Size oldTileLayerViewSize = imagePyramid.ImageSize;

                    // All growth along an axis goes to one side. With old width 4096 and new view
                    // width 5120, left = true gives LeftExtent 1024 and RightExtent 0, and left =
                    // false gives the reverse. A shrink gives negative values.
                    int deltaXLeft = 0;
                    int deltaXRight = 0;
                    if (left)
                    {
                        deltaXLeft = sourceData.TileLayerViewRect.Width - oldTileLayerViewSize.Width;
                    }
                    else
                    {
                        deltaXRight = sourceData.TileLayerViewRect.Width - oldTileLayerViewSize.Width;
                    }

                    int deltaYUp = 0;
                    int deltaYDown = 0;
                    if (up)
                    {
                        deltaYUp = sourceData.TileLayerViewRect.Height - oldTileLayerViewSize.Height;
                    }
                    else
                    {
                        deltaYDown = sourceData.TileLayerViewRect.Height - oldTileLayerViewSize.Height;
                    }
                    sourceData.TileLayerViewRect = new Rectangle(new Point(0, 0), oldTileLayerViewSize); //keep the old size (will be changed in StitchManager)

                    // Zero becomes transparent only when the channel asks for it and its source
                    // does not already treat zero as transparent. The composite never does.
                    bool zeroIsTransparent = (ch >= 0) ? !tileLayer.ChannelDefinitions[ch].SourceZeroIsTransparent && tileLayer.ChannelDefinitions[ch].ZeroIsTransparent : false;

                    // PixelSize is the tile field width divided by the scan resolution on each
                    // axis: a field width of 100 at a scan width of 1000 gives 0.1 per pixel.
                    var resizeJob = new PyramidResizeJob 
                    {
                        Guid = layerGuid,
                        Channel = ch,
                        Channels = tileLayer.ChannelDefinitions.Count,

                        LeftExtent = deltaXLeft,
                        RightExtent = deltaXRight,
                        TopExtent = deltaYUp,
                        BottomExtent = deltaYDown,
                        PhysicalSize = new SizeLength(sourceData.TotalHfw, sourceData.TotalVfw),
                        PixelSize = new SizeLength(sourceData.TileHfw / sourceData.ScanResolution.Width, sourceData.TileVfw / sourceData.ScanResolution.Height),
                        ProjectLocation = sourceData.ProjectLocation,
                        PyramidRelativeLocation = sourceData.PyramidRelativeLocation, 
                        SourceData = sourceData,
                        ChangeZeroColor = zeroIsTransparent
                    };

                    // The local pyramid is prepared before the job is queued, while this thread
                    // still holds the pyramid it got from Get.
                    imagePyramid.PrepareToInflate(deltaXLeft, deltaYUp, deltaXRight, deltaYDown);
                    lock (this.updateQueue)
                    {
                        this.updateQueue.Add(resizeJob);
                        this.updatePyramidThreadRun.Set();
                    }
                }
            }
        }

        /// <summary>
        /// Only channel jobs are sent to the service; a composite job counts as success without a
        /// call. In both cases the local pyramid object is then rebuilt from the definition file
        /// now at the pyramid location, or from defaults, and replaces the old record, and
        /// ImageChanged is raised. The return value reflects only the service step, so the worker
        /// retries a failed service call even though the local record was already replaced.
        /// </summary>
        private bool ProcessResizePyramid(PyramidResizeJob job)
        {
            bool success = false;

            if (job.Channel >= 0)
            {
                EventHandler<ImagePyramidServiceClient.ImagePyramidServiceProxy.ImagePyramidUpdateCompletedEventArgs> onResizeCompleted = null;

                try
                {
                    // The connection is reused only if it is open and answers a ping; otherwise a
                    // new one is built. CreateImagePyramidService throws if the new service does
                    // not answer, and the catch below handles that.
                    if (serviceProxy == null || serviceProxy.Channel.State != CommunicationState.Opened)
                    {
                        this.serviceProxy = CreateImagePyramidService(projectService.CurrentProject.FileSystemLocation, "Pyramid", mapsServicesManager);
                    }
                    else
                    {
                        bool ping = false;
                        try
                        {
                            ping = serviceProxy.Outbound.Ping();
                        }
                        catch (Exception ex)
                        {
                            Properties.Log.Trace("Exception thrown from StitchingService.Ping()", ex);
                        }
                        finally
                        {
                            if (!ping)
                                this.serviceProxy = CreateImagePyramidService(projectService.CurrentProject.FileSystemLocation, "Pyramid", mapsServicesManager);
                        }
                    }
                    this.serviceProxy.Outbound.SetLogLocation(projectService.CurrentProject.FileSystemLocation);
                    // Subscribed for this call only and removed in finally, so areas the service
                    // reports as changed update the matching pyramids while the resize runs.
                    serviceProxy.ImagePyramidChanged += service_ImagePyramidChanged;

                    // Closing or Faulted on the channel sets this event, so the wait below also
                    // ends when the service goes away. The handler unhooks itself.
                    var unusableEvent = new ManualResetEvent(false);
                    EventHandler onServiceUnusable = null;
                    onServiceUnusable = (o, e) =>
                    {
                        serviceProxy.Channel.Closing -= onServiceUnusable;
                        serviceProxy.Channel.Faulted -= onServiceUnusable;
                        unusableEvent.Set();
                    };
                    serviceProxy.Channel.Closing += onServiceUnusable;
                    serviceProxy.Channel.Faulted += onServiceUnusable;
                    // Checked after subscribing, so a channel that closed just before the handlers
                    // were attached is still caught.
                    if (serviceProxy.Channel.State != CommunicationState.Opened)
                    {
                        serviceProxy.Channel.Closing -= onServiceUnusable;
                        serviceProxy.Channel.Faulted -= onServiceUnusable;
                        throw new Exception("Error encountered during resizing image pyramid: Service is closed");
                    }

                    // A null ChangeZeroColor on the job is sent to the service as true.
                    ImagePyramidParameters pyramidParameters = new ImagePyramidParameters
                    {
                        Guid = job.SourceData.Guid,
                        ScanResolution = job.SourceData.ScanResolution,
                        TileHfw = job.SourceData.TileHfw,
                        TileVfw = job.SourceData.TileVfw,
                        TotalHfw = job.SourceData.TotalHfw,
                        TotalVfw = job.SourceData.TotalVfw,
                        TileLayerViewRect = job.SourceData.TileLayerViewRect,
                        ProjectLocation = job.SourceData.ProjectLocation,
                        PyramidRelativeLocation = job.SourceData.PyramidRelativeLocation,
                        PixelFormat = job.SourceData.PixelFormat,
                        ChangeZeroColor = job.ChangeZeroColor ?? true
                    };

                    ImagePyramidResizeOptions pyramidResizeOptions = new ImagePyramidResizeOptions 
                    { 
                        ImagePyramidParameters = pyramidParameters,
                        LeftExtent = job.LeftExtent,
                        RightExtent = job.RightExtent,
                        TopExtent = job.TopExtent,
                        BottomExtent = job.BottomExtent,
                        PhysicalSize = job.PhysicalSize,
                        PixelSize = job.PixelSize
                    };

                    var completedEvent = new ManualResetEvent(false);
                    ImagePyramidResults serviceResults = null;
                    // The completion handler unhooks itself and stores the results. If the results
                    // are still null after the wait, the channel became unusable before
                    // completion.
                    onResizeCompleted = (o, e) =>
                    {
                        serviceProxy.ImagePyramidUpdateCompleted -= onResizeCompleted;
                        serviceResults = e.Results;
                        completedEvent.Set();
                    };
                    serviceProxy.ImagePyramidUpdateCompleted += onResizeCompleted;

                    completedEvent.Reset();

                    this.serviceProxy.Outbound.ResizeImagePyramid(pyramidResizeOptions);
                    // There is no timeout. Only completion or the channel becoming unusable ends
                    // the wait.
                    WaitHandle.WaitAny(new WaitHandle[] { completedEvent, unusableEvent });

                    serviceProxy.Channel.Closing -= onServiceUnusable;
                    serviceProxy.Channel.Faulted -= onServiceUnusable;
                    serviceProxy.ImagePyramidUpdateCompleted -= onResizeCompleted;
                    completedEvent.Dispose();
                    unusableEvent.Dispose();
                    if (serviceResults == null)
                        throw new Exception("Error encountered during resizing image pyramid: Connection with service has been lost");
                    if (serviceResults.ExceptionMessage != null)
                        throw new Exception("Error encountered during resizing image pyramid: " + serviceResults.ExceptionMessage);
                    success = true;
                }
                catch (Exception ex)
                {
                    Properties.Log.Error("Exception in ProcessResizePyramid", ex);
                    // A failed call aborts and discards the connection, so the next job starts
                    // with a new service.
                    if (this.serviceProxy != null)
                    {
                        serviceProxy.ImagePyramidChanged -= service_ImagePyramidChanged;
                        serviceProxy.Channel.Abort();
                        serviceProxy = null;
                    }
                }
                finally
                {
                    if (serviceProxy != null)
                        serviceProxy.ImagePyramidChanged -= service_ImagePyramidChanged;
                }
            }
            else
            {
                success = true;
            }

            ImagePyramid imagePyramid = null;
            ImagePyramid.PyramidParameters oldPyramidParameters = null;
            ITileImageProvider tileImageProvider = null;
            var sourceData = job.SourceData;
            try
            {
                string pyramidLocation = sourceData.PyramidLocation;

                // Read after the service call, so whatever definition file is on disk at that
                // moment is used. Without one, the default tile size and step are used and the
                // image size is the job's view rectangle size.
                oldPyramidParameters = GetPyramidParameters(pyramidLocation);

                string filePathTemplate;
                Point imagePos = new Point();
                int step = DefaultPyramidStep;
                Size tileSize = DefaultPyramidTileSize;
                SizeLength pixelSize = null;
                SizeLength physicalSize = null;
                Size imageSize;
                if (oldPyramidParameters != null)
                {
                    filePathTemplate = oldPyramidParameters.FilePathTemplate;
                    tileSize = oldPyramidParameters.TileSize;
                    step = oldPyramidParameters.Step;
                    imagePos = oldPyramidParameters.ImagePos;
                    imageSize = oldPyramidParameters.ImageSize;
                    pixelSize = oldPyramidParameters.PixelSize;
                    physicalSize = oldPyramidParameters.PhysicalSize;
                }
                else
                {
                    filePathTemplate = "l_{l}\\c_{c}\\tile_{r}.tif";
                    imageSize = sourceData.TileLayerViewRect.Size;
                }

                // A composite job gets a new multi-channel provider, with preprocess parameters
                // from file or, if none exist, defaults for job.Channels channels. Channel
                // providers here are chosen by pixel format only, and the 16-bit and 8-bit ones
                // always use the transparent variants.
                if (job.Channel < 0)
                {
                    tileImageProvider = new MultiChannelTileImageProvider(job.Channels, pyramidLocation, "data", DefaultPyramidTileSize, ImagePyramid.DefaultTilePathTemplate, SharedTileImageCache8b, SharedTileImageCache32b, SharedCompoundTileImageCache, pyramidFolderNameFormat, KeepTopmostTile);
                    ((MultiChannelTileImageProvider)tileImageProvider).PermitShadersOnUIThread = PermitShadersOnUIThread;
                    MultiChannelPreprocessParameters preprocessParameters = MultiChannelPreprocessParameters.ReadFromFile(pyramidLocation);
                    if (preprocessParameters == null)
                    {
                        preprocessParameters = new MultiChannelPreprocessParameters(job.Channels);
                    }
                    tileImageProvider.PreprocessParameters = preprocessParameters;
                }
                else if (sourceData.PixelFormat == PixelFormats.Gray16)
                {
                    tileImageProvider = new TransparentGray16TileImageProvider(Path.Combine(pyramidLocation, "data"), tileSize, filePathTemplate, SharedTileImageCache16b, false);
                }
                else if (sourceData.PixelFormat == PixelFormats.Bgra32)
                {
                    tileImageProvider = new PerseusTileImageProvider(Path.Combine(pyramidLocation, "data"), tileSize, filePathTemplate, SharedTileImageCache32b, false);
                }
                else if (sourceData.PixelFormat == PixelFormats.Gray8)
                {
                    tileImageProvider = new TransparentGrayscaleTileImageProvider(
                        Path.Combine(pyramidLocation, @"data"),
                        tileSize,
                        filePathTemplate,
                        SharedTileImageCache8b,
                        false);
                }
                else
                {
                    tileImageProvider = new TransparentGrayscaleTileImageProvider(
                        Path.Combine(pyramidLocation, @"data"),
                        tileSize,
                        filePathTemplate,
                        SharedTileImageCache8b,
                        false);
                }

                // The level count is taken from the old definition when there is one; otherwise
                // the constructor without a level count is used.
                if (oldPyramidParameters != null)
                {
                    imagePyramid = new ImagePyramid(tileSize, imagePos, imageSize, step, oldPyramidParameters.Levels, tileImageProvider);
                }
                else
                {
                    imagePyramid = new ImagePyramid(tileSize, imagePos, imageSize, step, tileImageProvider);
                }
                imagePyramid.PhysicalSize = physicalSize;
                imagePyramid.PixelSize = pixelSize;
                imagePyramid.DetailCacheUpdated += new EventHandler<DetailCacheUpdatedEventArgs>(imagePyramid_DetailCacheUpdated);
            }
            catch (Exception ex)
            {
                // Any failure while rebuilding leaves the old record in place. A half-built
                // pyramid is unhooked and disposed, so the swap below is skipped.
                Properties.Log.Error("Error while resizing image pyramid", ex);
                if (imagePyramid != null)
                {
                    imagePyramid.DetailCacheUpdated -= new EventHandler<DetailCacheUpdatedEventArgs>(imagePyramid_DetailCacheUpdated);
                    imagePyramid.Dispose();
                    imagePyramid = null;
                }
            }

            // The swap happens under the dictionary lock. The old record is unwatched, unhooked,
            // removed and disposed together with the record wrapper, and the new record is watched
            // and added, raising Removed and then Added.
            if (imagePyramid != null)
            {
                lock (this.pyramids)
                {
                    ImagePyramidRecord record;
                    if (this.pyramids.TryGetValue(job.Guid, out record))
                    {
                        UnwatchImagePyramidRecord(record);

                        record.ImagePyramid.DetailCacheUpdated -= new EventHandler<DetailCacheUpdatedEventArgs>(imagePyramid_DetailCacheUpdated);
                        this.pyramids.Remove(job.Guid);
                        if (this.ImagePyramidRemoved != null)
                            this.ImagePyramidRemoved(this, new PyramidChangedEventArgs(job.Guid));
                        record.ImagePyramid.Dispose();
                        record.Dispose();
                    }
                    // oldPyramidParameters may be null here, in which case the record stores null
                    // parameters.
                    ImagePyramidRecord newRecord = new ImagePyramidRecord(imagePyramid, oldPyramidParameters, tileImageProvider, sourceData.MultiChannelGuid);
                    WatchImagePyramidRecord(newRecord);
                    this.pyramids.Add(job.Guid, newRecord);
                    if (this.ImagePyramidAdded != null)
                        this.ImagePyramidAdded(this, new PyramidChangedEventArgs(job.Guid));
                }
            }

            // Raised even when the rebuild failed, with an empty rectangle.
            this.OnImageChanged(job.Guid, Rectangle.Empty);

            return success;
        }

        /// <summary>
        /// CreatingPyramidStart and CreatingPyramidStop wrap the Set calls made when a pyramid is
        /// loaded or created for a layer.
        /// </summary>
        public event EventHandler CreatingPyramidStart;
        private void OnCreatingPyramidStart()
        {
            var handler = this.CreatingPyramidStart;
            if (handler != null)
                handler(this, EventArgs.Empty);
        }

        public event EventHandler CreatingPyramidStop;
        private void OnCreatingPyramidStop()
        {
            var handler = this.CreatingPyramidStop;
            if (handler != null)
                handler(this, EventArgs.Empty);
        }

        public event EventHandler<Rendario.Applications.Perseus.Interfaces.ImageChangedEventArgs> ImageChanged;
        /// <summary>
        /// Callers pass Rectangle.Empty after replacing, clearing or re-parameterising a pyramid,
        /// and a concrete rectangle for partial updates. Handlers run synchronously on the caller's
        /// thread, which may be the worker.
        /// </summary>
        private void OnImageChanged(Guid pyramidId, Rectangle updateRect)
        {
            var handler = this.ImageChanged;
            if (handler != null)
                handler(this, new ImageChangedEventArgs(pyramidId, updateRect));
        }

        /// <summary>
        /// Creates or loads records for every layer of the current project while collecting their
        /// Guids, then removes records for anything not collected. AllLayers is called with false,
        /// and InitializePyramidLayers recurses into nested groups itself.
        /// </summary>
        public void InitializePyramids()
        {
            PerseusProject project = projectService.CurrentProject;
            var knownIds = new List<Guid>();
            foreach (var group in project.AllLayers<ILayerGroup>(false))
            {
                this.InitializePyramidLayers(project, ref knownIds, group);
            }
            this.RemoveUnknown(knownIds);
        }

        /// <summary>
        /// Loads or creates the pyramid for one added layer. The collected Guids are not used to
        /// remove anything.
        /// </summary>
        private void InitializeLayerPyramid(ILayer layer)
        {
            PerseusProject project = projectService.CurrentProject;
            var knownIds = new List<Guid>();
            this.InitializeLayer(project, ref knownIds, layer);
        }

        /// <summary>
        /// Removes only the layer's own record, with its queued jobs.
        /// </summary>
        private void ClearLayerPyramid(ILayer layer)
        {
            this.RemoveKnown(new List<Guid>() { layer.Guid });
        }

        /// <summary>
        /// Depth first: a child group's contents are handled before the group itself goes to
        /// InitializeLayer, which acts on it only if it is also a tile, large-image or pyramid
        /// layer.
        /// </summary>
        private void InitializePyramidLayers(PerseusProject project, ref List<Guid> knownIds, ILayerGroup layerGroup)
        {
            foreach (var layer in layerGroup.Layers)
            {
                var childLayerGroup = layer as ILayerGroup;
                if (childLayerGroup != null)
                    this.InitializePyramidLayers(project, ref knownIds, childLayerGroup);

                this.InitializeLayer(project, ref knownIds, layer);
            }
        }

        /// <summary>
        /// Dispatches by concrete type. Any other layer type adds nothing to knownIds.
        /// </summary>
        private void InitializeLayer(PerseusProject project, ref List<Guid> knownIds, ILayer layer)
        {
            if (layer is TileLayer)
            {
                this.InitializeTileLayer(project, knownIds, layer);
            }
            else if (layer is LargeImageLayer)
            {
                this.InitializeLargeImageLayer(project, knownIds, layer);
            }
            else if (layer is ImagePyramidLayer)
            {
                this.InitializeImagePyramidLayer(project, knownIds, layer);
            }
        }

        /// <summary>
        /// Loads an existing pyramid from disk when there is no record yet; nothing is created when
        /// no definition is found. The Guid is marked as known either way, so a later RemoveUnknown
        /// leaves any existing record for it alone.
        /// </summary>
        private void InitializeImagePyramidLayer(PerseusProject project, List<Guid> knownIds, ILayer layer)
        {
            ImageLayerBase pyramidLayer = (ImageLayerBase)layer;
            ImagePyramid pyramid = this.Get(pyramidLayer.Guid);
            if (pyramid == null)
            {
                string pyramidLocation = GetPyramidLocation(project, (IVisibleLayer)pyramidLayer);
                ImagePyramid.PyramidParameters pyramidParameters;
                ITileImageProvider tileImageProvider;
                if (this.CreatePyramidFromDisc(pyramidLocation, out pyramid, out pyramidParameters, out tileImageProvider))
                {
                    // The provider is given the layer's plane and time-frame counts and its
                    // current position.
                    if (layer is ImagePyramidLayer && tileImageProvider is MultiChannelTileImageProvider)
                    {
                        var imagePyramidLayer = (ImagePyramidLayer)layer;
                        ((MultiChannelTileImageProvider)tileImageProvider).NumZPlanes = imagePyramidLayer.NumPlanes;
                        ((MultiChannelTileImageProvider)tileImageProvider).NumTimeFrames = imagePyramidLayer.NumTimeFrames;
                        ((MultiChannelTileImageProvider)tileImageProvider).CurrentZPlane = imagePyramidLayer.CurrentPlane;
                        ((MultiChannelTileImageProvider)tileImageProvider).CurrentTimeFrame = imagePyramidLayer.CurrentTimeFrame;
                    }
                    pyramid.DetailCacheUpdated += new EventHandler<DetailCacheUpdatedEventArgs>(imagePyramid_DetailCacheUpdated);
                    this.OnCreatingPyramidStart();
                    this.Set(pyramidLayer.Guid, pyramid, pyramidParameters, tileImageProvider, Guid.Empty);
                    this.OnCreatingPyramidStop();
                }
            }

            knownIds.Add(pyramidLayer.Guid);
            if (pyramid != null)
                OnImageChanged(pyramidLayer.Guid, Rectangle.Empty);
        }

        /// <summary>
        /// Same as the pyramid-layer case, except the pyramid is loaded from the layer's project
        /// path.
        /// </summary>
        private void InitializeLargeImageLayer(PerseusProject project, List<Guid> knownIds, ILayer layer)
        {
            LargeImageLayer largeImageLayer = (LargeImageLayer)layer;
            ImagePyramid pyramid = this.Get(largeImageLayer.Guid);
            if (pyramid == null)
            {
                string pyramidLocation = GetPyramidLocation(project, largeImageLayer);
                ImagePyramid.PyramidParameters pyramidParameters;
                ITileImageProvider tileImageProvider;
                if (this.CreatePyramidFromDisc(pyramidLocation, out pyramid, out pyramidParameters, out tileImageProvider))
                {
                    pyramid.DetailCacheUpdated += new EventHandler<DetailCacheUpdatedEventArgs>(imagePyramid_DetailCacheUpdated);
                    this.OnCreatingPyramidStart();
                    this.Set(largeImageLayer.Guid, pyramid, pyramidParameters, tileImageProvider, Guid.Empty);
                    this.OnCreatingPyramidStop();
                }
            }

            knownIds.Add(largeImageLayer.Guid);
            if (pyramid != null)
                OnImageChanged(largeImageLayer.Guid, Rectangle.Empty);
        }

        /// <summary>
        /// Handles the composite first (ch = -1, layer Guid) and then each channel. A missing
        /// pyramid is created only when the layer has acquired tiles with a known pixel format. A
        /// channel whose format is undefined is skipped entirely, and its Guid is not marked as
        /// known. Finally the layer's preview tile layer is initialised the same way.
        /// </summary>
        private void InitializeTileLayer(PerseusProject project, List<Guid> knownIds, ILayer layer)
        {
            TileLayer tileLayer = (TileLayer)layer;

            for (int ch = -1; ch < tileLayer.ChannelDefinitions.Count; ch++)
            {
                PyramidSourceData sourceData = null;
                Guid chGuid;
                Guid mcGuid;
                if (ch >= 0)
                {
                    chGuid = tileLayer.ChannelDefinitions[ch].Guid;
                    mcGuid = tileLayer.Guid;
                }
                else
                {
                    chGuid = tileLayer.Guid;
                    mcGuid = Guid.Empty;
                }
                ImagePyramid pyramid = this.Get(chGuid);
                if (pyramid == null)
                {
                    if (tileLayer.HasAcquiredTiles)
                    {
                        sourceData = CreatePyramidSourceData(tileLayer, ch, project.FileSystemLocation, GetPyramidLocationInProject(tileLayer, ch));
                        // UndefinedPixelFormat comes from GetPixelFormat when no tile file could
                        // be read, for example when the project folder has moved.
                        if (sourceData.PixelFormat == ImageUtilities.UndefinedPixelFormat)
                            continue;
                        // Only a missing file is caught here; any other exception propagates to
                        // the caller.
                        try
                        {
                            pyramid = CreateNewPyramid(tileLayer, ch, sourceData, chGuid, mcGuid);
                        }
                        catch (FileNotFoundException ex)
                        {
                            Properties.Log.Error(string.Format("Failed to create new pyramid for tile layer: {0}, Channel: {1}", tileLayer.DisplayName, ch), ex);
                        }
                    }
                }
                else
                {
                    // pyramid exists
                    sourceData = CreatePyramidSourceData(tileLayer, ch, project.FileSystemLocation, GetPyramidLocationInProject(tileLayer, ch));
                }

                knownIds.Add(chGuid);

                // ImageChanged carries the whole view rectangle of the layer.
                if (pyramid != null && sourceData != null)
                    OnImageChanged(chGuid, sourceData.TileLayerViewRect);
            }

            InitializePyramidLayers(project, ref knownIds, tileLayer.PreviewTileLayer);
        }

        /// <summary>
        /// Builds and registers the pyramid object for a channel or a composite. Size, position,
        /// step, level count and path template come from a definition file when one exists, and
        /// from defaults otherwise. The composite gets a multi-channel provider whose preprocess
        /// parameters are written to disk first. Channels get a provider chosen by pixel format and
        /// by whether zero becomes transparent. Registering through Set also drops any queued jobs
        /// for the Guid.
        /// </summary>
        private ImagePyramid CreateNewPyramid(TileLayer tileLayer, int ch, PyramidSourceData sourceData, Guid imagePyramidGuid, Guid multiChannelGuid)
        {
            ImagePyramid pyramid;
            string pyramidLocation = sourceData.PyramidLocation;
            ImagePyramid.PyramidParameters oldPyramidParameters = null;

            oldPyramidParameters = GetPyramidParameters(pyramidLocation);

            string filePathTemplate;
            Point imagePos = new Point();
            int step = DefaultPyramidStep;
            Size tileSize = DefaultPyramidTileSize;
            SizeLength pixelSize = null;
            SizeLength physicalSize = null;
            Size imageSize;
            int numLevels = 0;
            if (oldPyramidParameters != null)
            {
                filePathTemplate = oldPyramidParameters.FilePathTemplate;
                tileSize = oldPyramidParameters.TileSize;
                step = oldPyramidParameters.Step;
                imagePos = oldPyramidParameters.ImagePos;
                imageSize = oldPyramidParameters.ImageSize;
                pixelSize = oldPyramidParameters.PixelSize;
                physicalSize = oldPyramidParameters.PhysicalSize;
                numLevels = oldPyramidParameters.Levels;
            }
            else
            {
                imageSize = sourceData.TileLayerViewRect.Size;
            }


            ITileImageProvider tileImageProvider;
            if (ch < 0)
            {
                tileImageProvider = new MultiChannelTileImageProvider(tileLayer.ChannelDefinitions.Count, pyramidLocation, @"data", DefaultPyramidTileSize, ImagePyramid.DefaultTilePathTemplate, SharedTileImageCache8b, SharedTileImageCache32b, SharedCompoundTileImageCache, pyramidFolderNameFormat, KeepTopmostTile);
                ((MultiChannelTileImageProvider)tileImageProvider).PermitShadersOnUIThread = PermitShadersOnUIThread;
                MultiChannelPreprocessParameters preprocessParameters = CreatePreprocessParameters(tileLayer);
                // A write refused for lack of permission is logged. It is rethrown unless the
                // application runs as an offline viewer, in which case the parameters are still
                // applied in memory only.
                try
                {
                    preprocessParameters.WriteToFile(pyramidLocation);
                }
                catch (UnauthorizedAccessException ex)
                {
                    Properties.Log.Error("Error saving project file", ex);
                    if (!perseusApplicationInfo.IsOfflineViewer)
                        throw;
                }
                tileImageProvider.PreprocessParameters = preprocessParameters;
            }
            else
            {
                bool zeroIsTransparent = !tileLayer.ChannelDefinitions[ch].SourceZeroIsTransparent && tileLayer.ChannelDefinitions[ch].ZeroIsTransparent;
                if (sourceData.PixelFormat == PixelFormats.Bgra32)
                {
                    tileImageProvider = new PerseusTileImageProvider(Path.Combine(pyramidLocation, @"data"), DefaultPyramidTileSize, ImagePyramid.DefaultTilePathTemplate, SharedTileImageCache32b, KeepTopmostTile);
                }
                else if (sourceData.PixelFormat == PixelFormats.Gray16)
                {
                    if (zeroIsTransparent)
                    {
                        tileImageProvider = new TransparentGray16TileImageProvider(Path.Combine(pyramidLocation, @"data"), DefaultPyramidTileSize, ImagePyramid.DefaultTilePathTemplate, SharedTileImageCache16b, false);
                    }
                    else
                    {
                        tileImageProvider = new Gray16TileImageProvider(Path.Combine(pyramidLocation, @"data"), DefaultPyramidTileSize, ImagePyramid.DefaultTilePathTemplate, SharedTileImageCache16b, false);
                    }
                }
                else if (sourceData.PixelFormat == PixelFormats.Gray8)
                {
                    if (zeroIsTransparent)
                    {
                        tileImageProvider = new TransparentGrayscaleTileImageProvider(Path.Combine(pyramidLocation, @"data"), DefaultPyramidTileSize, ImagePyramid.DefaultTilePathTemplate, SharedTileImageCache8b, false);
                    }
                    else
                    {
                        tileImageProvider = new GrayscaleTileImageProvider(Path.Combine(pyramidLocation, @"data"), DefaultPyramidTileSize, ImagePyramid.DefaultTilePathTemplate, SharedTileImageCache8b, false);
                    }
                }
                else
                {
                    if (zeroIsTransparent)
                    {
                        tileImageProvider = new TransparentGrayscaleTileImageProvider(Path.Combine(pyramidLocation, @"data"), DefaultPyramidTileSize, ImagePyramid.DefaultTilePathTemplate, SharedTileImageCache8b, false);
                    }
                    else
                    {
                        tileImageProvider = new GrayscaleTileImageProvider(Path.Combine(pyramidLocation, @"data"), DefaultPyramidTileSize, ImagePyramid.DefaultTilePathTemplate, SharedTileImageCache8b, false);
                    }
                }
            }

            // numLevels stays 0 without a definition file, which selects the constructor without a
            // level count.
            if (numLevels > 0)
                pyramid = new ImagePyramid(tileSize, imagePos, imageSize, step, numLevels, tileImageProvider);
            else 
                pyramid = new ImagePyramid(tileSize, imagePos, imageSize, step, tileImageProvider);
        
            pyramid.PhysicalSize = physicalSize;
            pyramid.PixelSize = pixelSize;
            pyramid.DetailCacheUpdated += new EventHandler<DetailCacheUpdatedEventArgs>(imagePyramid_DetailCacheUpdated);

            OnCreatingPyramidStart();
            // When the layer has channels and the provider still has no preprocess parameters,
            // parameters built from the layer are applied to the pyramid itself.
            if (tileLayer.ChannelDefinitions.Count > 0 && tileImageProvider.PreprocessParameters == null)
            {
                MultiChannelPreprocessParameters preProcessParameters = CreatePreprocessParameters(tileLayer);
                pyramid.SetPreprocessParameters(preProcessParameters);
            }
            this.Set(imagePyramidGuid, pyramid, oldPyramidParameters, tileImageProvider, multiChannelGuid);
            OnCreatingPyramidStop();
            return pyramid;
        }

        /// <summary>
        /// Copies the pending jobs into the project so they are saved with it; the queue is left as
        /// it is. The queue lock is taken before the project lock.
        /// </summary>
        public void CurrentProjectWillBeSaved(PerseusProject project)
        {
            lock (this.updateQueue)
            {
                lock (project)
                {
                    project.QueuedPyramidUpdates.Clear();
                    foreach (PyramidUpdateJob job in this.updateQueue)
                        project.QueuedPyramidUpdates.Enqueue(job);
                }
            }
        }

        /// <summary>
        /// Moves the pending jobs into the previous project and clears the queue, then loads the
        /// new project's saved jobs and wakes the worker if any exist. The new project's saved list
        /// is not cleared, so its jobs stay there as well.
        /// </summary>
        public void CurrentProjectChanged(PerseusProject previousProject, PerseusProject currentProject)
        {
            lock (this.updateQueue)
            {
                if (previousProject != null)
                {
                    lock (previousProject)
                    {
                        previousProject.QueuedPyramidUpdates.Clear();
                        foreach (PyramidUpdateJob job in this.updateQueue)
                            previousProject.QueuedPyramidUpdates.Enqueue(job);
                        this.updateQueue.Clear();
                    }
                }

                if (currentProject != null)
                {
                    lock (currentProject)
                    {
                        foreach (PyramidUpdateJob job in currentProject.QueuedPyramidUpdates)
                            this.updateQueue.Add(job);
                        if (this.updateQueue.Count > 0)
                            this.updatePyramidThreadRun.Set();
                    }
                }
            }
        }

        /// <summary>
        /// Writes the definition files under invariant culture, so decimals use a period whatever
        /// the locale. The caller's culture is restored even if writing fails.
        /// </summary>
        public static void WritePyramidParameters(string pyramidLocation, ImagePyramid imagePyramid)
        {
            CultureInfo oldCulture = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;

            try
            {
                imagePyramid.WriteDefinitionFiles(pyramidLocation);
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = oldCulture;
            }
        }

        /// <summary>
        /// Starts a large-image import. The creator is given the layer's channel-0 folder and the
        /// layer root. If it finishes without an exception, the pyramid is loaded from the layer
        /// root, registered and announced, and the layer's channel definitions are rebuilt from it.
        /// </summary>
        public IImagePyramidCreator CreatePyramidFromLargeImage(LargeImageLayer layer)
        {
            PerseusProject project = projectService.CurrentProject;
            string pyramidLocation = GetPyramidLocation(project, layer, 0);
            string paramsLocation = GetPyramidLocation(project, layer, -1); //preview and config files go here
            var creator = new ImagePyramidCreator_LargeImage(layer, pyramidLocation, paramsLocation);
            creator.Finished += (sender, e) =>
                                    {
                                        if (e.Exception == null)
                                        {
                                            // Reassigning the captured variable means
                                            // pyramidLocation refers to the layer root from here
                                            // on, both inside this handler and for any later
                                            // reader of the variable.
                                            pyramidLocation = paramsLocation;
                                            ImagePyramid pyramid;
                                            ImagePyramid.PyramidParameters pyramidParameters;
                                            ITileImageProvider tileImageProvider;
                                            if (this.CreatePyramidFromDisc(pyramidLocation, out pyramid, out pyramidParameters, out tileImageProvider))
                                            {
                                                pyramid.DetailCacheUpdated += new EventHandler<DetailCacheUpdatedEventArgs>(imagePyramid_DetailCacheUpdated);
                                                this.Set(layer.Guid, pyramid, pyramidParameters, tileImageProvider, Guid.Empty);
                                                this.OnImageChanged(layer.Guid, Rectangle.Empty);
                                                CreateChannelDefinitionsInLayer(layer, tileImageProvider);
                                            }
                                        }
                                    };
            return creator;
        }

        public IImagePyramidCreator CreatePyramidFromImage(ImageFileHelper imageFileHelper, ImagePyramidLayer layer)
        {
            return CreatePyramidFromImage(imageFileHelper, layer, Matrix.Identity, null);
        }

        public IImagePyramidCreator CreatePyramidFromImage(ImageFileHelper imageFileHelper, ImagePyramidLayer layer, Matrix importMatrix, MultiChannelPreprocessParameters multiChannelParameters)
        {
            return CreatePyramidFromImage(imageFileHelper, layer, importMatrix, multiChannelParameters, null);
        }

        /// <summary>
        /// Imports an image through a creator set up with histogram settings, the import matrix,
        /// optional multi-channel parameters and series ids. When the import ends with no exception
        /// and was not cancelled, the pyramid is loaded from disk and the layer's vertical field
        /// width is derived from the pyramid's aspect ratio.
        /// </summary>
        public IImagePyramidCreator CreatePyramidFromImage(ImageFileHelper imageFileHelper, ImagePyramidLayer layer, Matrix importMatrix, MultiChannelPreprocessParameters multiChannelParameters, IList<int> seriesIds)
        {
            string pyramidLocation = GetPyramidLocation(projectService.CurrentProject, layer, -1);
            IHistogramSettings histogramSettings = MapsServices.GetService<IConfigurationService>().GetSettings<IHistogramSettings>();
            var creator = new ImagePyramidCreator_Image(imageFileHelper, layer, pyramidLocation, histogramSettings, importMatrix, multiChannelParameters, seriesIds);
            creator.Finished += (sender, e) =>
                                    {
                                        if (e.Exception == null && !creator.Cancelled)
                                        {
                                            ImagePyramid pyramid = ImportPyramid(layer);
                                            if (pyramid != null)
                                            {
                                                // A 4000 × 2000 image with HorizontalFieldWidth 10
                                                // gives ratio 2 and so VerticalFieldWidth 5.
                                                double ratio = (double)pyramid.ImageSize.Width / pyramid.ImageSize.Height;
                                                layer.VerticalFieldWidth = layer.HorizontalFieldWidth / ratio;
                                            }
                                        }
                                    };
            return creator;
        }

        /// <summary>
        /// Needs a loaded project; without one, it logs an error and returns false.
        /// </summary>
        public bool RemoveChannelFromPyramidOnDisc(ImagePyramidLayer layer, int channelIndex)
        {
            PerseusProject project = projectService.CurrentProject;
            if (project == null)
            {
                Properties.Log.Error(String.Format("Project not loaded for layer {0} with guid {1}",
                                            layer.DisplayName,
                                            layer.Guid), null);
                return false;
            }

            string pyramidLocation = GetPyramidLocation(project, layer, -1);
            return RemoveChannelFromPyramidOnDisc(layer.Guid, pyramidLocation, channelIndex, layer.NumPlanes, layer.NumTimeFrames);
        }

        /// <summary>
        /// Removes channel channelIndex from every time-frame and plane folder and renumbers each
        /// higher channel down by one. Renames run in a fixed order and are undone in reverse on
        /// the first failure. Only after all renames succeed are the set-aside folders deleted, and
        /// a failed delete is only logged. The preprocess parameter file is read for the channel
        /// count but not rewritten here.
        /// </summary>
        private bool RemoveChannelFromPyramidOnDisc(
            Guid layerGuid,
            string pyramidLocation,
            int channelIndex,
            int numZPlanes,
            int numTimeFrames)
        {
            try
            {
                if (!Directory.Exists(pyramidLocation))
                {
                    Properties.Log.Error(String.Format("ImagePyramid cannot be found in {0}",
                                                pyramidLocation), null);
                    return false;
                }

                MultiChannelPreprocessParameters multiChannelPreprocessParameters = MultiChannelPreprocessParameters.ReadFromFile(pyramidLocation);
                if (multiChannelPreprocessParameters == null)
                {
                    Properties.Log.Error(String.Format("Cannot read multichannel pyramid parameters from {0}",
                                                   pyramidLocation), null);
                    return false;
                }

                // channelIndex must be below the channel count in the preprocess file: with 3
                // channels, valid indices are 0 to 2.
                if (channelIndex >= multiChannelPreprocessParameters.Channels.Count)
                {
                    Properties.Log.Error(String.Format("ImagePyramid at {0} contains less channels than expected; expected at least {1} but contains {2}",
                                                pyramidLocation, channelIndex + 1, multiChannelPreprocessParameters.Channels.Count), null);
                    return false;
                }

                // Clear any pending updates
                this.ClearPyramidUpdateJobs(new Guid[] { layerGuid });

                // sourceFolders[i] is renamed to destFolders[i] in index order, and deleteFolders
                // holds the renamed folders of the removed channel.
                var sourceFolders = new List<string>();
                var destFolders = new List<string>();
                var deleteFolders = new List<string>();
                // Move the folders of the channel to be removed out of the way of other folder movements
                for (int timeFrame = 0; timeFrame < numTimeFrames; timeFrame++)
                {
                    for (int zplane = 0; zplane < numZPlanes; zplane++)
                    {
                        var removeFolder = Path.Combine(pyramidLocation, String.Format(pyramidFolderNameFormat, timeFrame, zplane, channelIndex));
                        // The removed channel's folders are renamed with a .bak suffix first, so
                        // their names are free when the next channel moves down into them.
                        var tempRemoveFolder = removeFolder + ".bak";
                        sourceFolders.Add(removeFolder);
                        destFolders.Add(tempRemoveFolder);
                        deleteFolders.Add(tempRemoveFolder);
                    }
                }
                //move the folders higher than the folder to remove
                for (int channel = channelIndex + 1; channel < multiChannelPreprocessParameters.Channels.Count; channel++)
                {
                    for (int timeFrame = 0; timeFrame < numTimeFrames; timeFrame++)
                    {
                        for (int zplane = 0; zplane < numZPlanes; zplane++)
                        {
                            // With 3 channels, removing channel 1, one time frame and two planes,
                            // the moves are T000-Z000-CH1 to T000-Z000-CH1.bak and T000-Z001-CH1
                            // to T000-Z001-CH1.bak, then T000-Z000-CH2 to T000-Z000-CH1 and
                            // T000-Z001-CH2 to T000-Z001-CH1.
                            var sourceFolder = Path.Combine(pyramidLocation, String.Format(pyramidFolderNameFormat, timeFrame, zplane, channel));
                            var destFolder = Path.Combine(pyramidLocation, String.Format(pyramidFolderNameFormat, timeFrame, zplane, channel - 1));
                            sourceFolders.Add(sourceFolder);
                            destFolders.Add(destFolder);
                        }
                    }
                }

                int i = 0;
                for (i = 0; i < sourceFolders.Count; i++)
                {
                    try
                    {
                        Directory.Move(sourceFolders[i], destFolders[i]);
                    }
                    catch (Exception ex)
                    {
                        Properties.Log.Error(String.Format("Error moving directory {0} to {1}", sourceFolders[i], destFolders[i]), ex);
                        break;
                    }
                }
                // i is the index of the move that failed, so moves 0 to i - 1 succeeded and are
                // reversed from the last one back. A failed reversal is only logged.
                if (i < sourceFolders.Count)
                {
                    // an error occured
                    // rollback the folder movements
                    for (int j = i - 1; j >= 0; j--)
                    {
                        try
                        {
                            Directory.Move(destFolders[j], sourceFolders[j]);
                        }
                        catch (Exception ex)
                        {
                            Properties.Log.Error(String.Format("Error rollbacking directory {0} back to {1}", destFolders[j], sourceFolders[j]), ex);
                        }
                    }
                    return false;
                }

                // if folder movement was successful, remove the removed channel folders
                foreach (var deleteFolder in deleteFolders)
                {
                    try
                    {
                        Directory.Delete(deleteFolder, true);
                    }
                    catch (Exception ex)
                    {
                        Properties.Log.Error(String.Format("Cannot delete directory {0}", deleteFolder), ex);
                    }
                }
            }
            catch (Exception ex)
            {
                Properties.Log.Error(String.Format("Error removing channel {0} from ImagePyramid at {1}",
                                                channelIndex, pyramidLocation), ex);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Loads a pyramid from disk. If there is no definition at pyramidLocation but the folder
        /// exists, the first subfolder matching T000-Z???-CH0 (time frame 0, channel 0, a
        /// three-character plane) supplies it. A multi-channel provider is always built, and
        /// channel settings come from the preprocess file or from in-memory defaults that are not
        /// written back. Any exception is logged and yields false, possibly with pyramidParameters
        /// already assigned.
        /// </summary>
        private bool CreatePyramidFromDisc(string pyramidLocation, out ImagePyramid imagePyramid, out ImagePyramid.PyramidParameters pyramidParameters, out ITileImageProvider tileImageProvider)
        {
            imagePyramid = null;
            pyramidParameters = null;
            tileImageProvider = null;

            bool isNewPreprocessParametersFile = false;
            try
            {
                // Check whether an image pyramid exists in the expected location
                pyramidParameters = GetPyramidParameters(pyramidLocation);
                if (pyramidParameters == null && Directory.Exists(pyramidLocation))
                {
                    var folders = Directory.GetDirectories(pyramidLocation, "T000-Z???-CH0");
                    if (folders.Length == 0)
                        return false;

                    // Sorted with the default string comparison, so T000-Z000-CH0 comes before
                    // T000-Z001-CH0 and the lowest plane supplies the definition.
                    folders = folders.OrderBy(s => s).ToArray();

                    pyramidParameters = GetPyramidParameters(folders[0]);
                }

                if (pyramidParameters != null)
                {
                    // The fallback settings are: visible, not additive, not inverted, white, gamma
                    // 1, opacity 1, limits 0 to 1, and camera scale 255.
                    MultiChannelPreprocessParameters preprocessParameters = MultiChannelPreprocessParameters.ReadFromFile(pyramidLocation);
                    if (preprocessParameters != null)
                    {
                        // Specify the correct number of channels
                        pyramidParameters.Channels = preprocessParameters.Channels.Count;
                        pyramidParameters.IsMultiChannel = true;
                    }
                    else if (preprocessParameters == null) // Set to default in case preprocess parameters are missing
                    {
                        preprocessParameters = new MultiChannelPreprocessParameters(pyramidParameters.Channels);
                        isNewPreprocessParametersFile = true;
                        for (int channel = 0; channel < pyramidParameters.Channels; channel++)
                        {
                            ChannelParameters parameters = (ChannelParameters)preprocessParameters.Channels[channel];
                            parameters.IsVisible = true;
                            parameters.IsAdditive = false;
                            parameters.IsInverted = false;
                            parameters.Gamma = 1.0;
                            parameters.Color = Colors.White;
                            parameters.Opacity = 1.0;
                            parameters.SaturationWarningEnabled = false;
                            parameters.PixelMax = 1.0;
                            parameters.PixelMin = 0.0;
                            parameters.ComputedPixelMax = 1.0;
                            parameters.ComputedPixelMin = 0.0;
                            parameters.CameraPixelMax = 1.0;
                            parameters.CameraScale = byte.MaxValue;
                        }
                    }

                    tileImageProvider = new MultiChannelTileImageProvider(pyramidParameters.Channels, pyramidLocation, @"data", pyramidParameters.TileSize, pyramidParameters.FilePathTemplate, SharedTileImageCache8b, SharedTileImageCache32b, SharedCompoundTileImageCache, pyramidFolderNameFormat, KeepTopmostTile);
                    ((MultiChannelTileImageProvider)tileImageProvider).PermitShadersOnUIThread = PermitShadersOnUIThread;
                    if (isNewPreprocessParametersFile)
                    {
                        // The defaults assume 8 bits. A 16-bit disk format raises the camera scale
                        // to 65535, so CreateChannelDefinitionsInLayer later converts limits back
                        // on the 16-bit range.
                        if (((ComputedTileImageProvider)tileImageProvider).DiskPixelFormat.BitsPerPixel == 16)
                        {
                            for (int channel = 0; channel < pyramidParameters.Channels; channel++)
                            {
                                ChannelParameters parameters = (ChannelParameters)preprocessParameters.Channels[channel];
                                parameters.CameraScale = ushort.MaxValue;
                            }
                        }
                    }
                    tileImageProvider.PreprocessParameters = preprocessParameters;

                    // Built with the stored level count, so the pyramid uses the levels recorded
                    // in the definition.
                    imagePyramid = new ImagePyramid(pyramidParameters.TileSize, pyramidParameters.ImagePos, pyramidParameters.ImageSize, pyramidParameters.Step, pyramidParameters.Levels, tileImageProvider);
                    imagePyramid.PhysicalSize = pyramidParameters.PhysicalSize;
                    imagePyramid.PixelSize = pyramidParameters.PixelSize;
                    return true;
                }
            }
            catch (Exception ex)
            {
                Properties.Log.Error("Error creating ImagePyramid from " + pyramidLocation, ex);
            }

            return false;
        }

        /// <summary>
        /// Loads a pyramid layer's data from disk and binds the layer to it. For multi-channel
        /// data, every channel gets a new Guid. Its histogram is copied from one registered under
        /// the old Guid or read from histograms/&lt;old guid&gt;.xml, and the updated parameters
        /// are written back before the layer's channel definitions are rebuilt from them. Returns
        /// null when nothing could be loaded.
        /// </summary>
        public ImagePyramid ImportPyramid(ImagePyramidLayer layer)
        {
            string pyramidLocation = GetPyramidLocation(projectService.CurrentProject, layer);

            ImagePyramid imagePyramid;
            ImagePyramid.PyramidParameters pyramidParameters;
            ITileImageProvider tileImageProvider;
            if (this.CreatePyramidFromDisc(pyramidLocation, out imagePyramid, out pyramidParameters, out tileImageProvider))
            {
                if (tileImageProvider is MultiChannelTileImageProvider)
                {
                    // The old channel definitions and groups are removed, and their histograms
                    // unregistered, before the new Guids are assigned.
                    while (layer.ChannelDefinitions.Count > 0)
                    {
                        histogramService.UnregisterHistogram(layer.ChannelDefinitions[0].Guid);
                        layer.ChannelDefinitions.RemoveAt(0);
                    }
                    while (layer.ChannelGroups.Count > 0)
                        layer.ChannelGroups.RemoveAt(0);
                    MultiChannelPreprocessParameters preprocessParameters = ((MultiChannelTileImageProvider)tileImageProvider).PreprocessParameters as MultiChannelPreprocessParameters;
                    if (layer.AdditiveOpacity.HasValue)
                        preprocessParameters.AdditiveAlpha = layer.AdditiveOpacity.Value;
                    foreach (ChannelParameters channel in preprocessParameters.Channels)
                    {
                        Guid newHistGuid = Guid.NewGuid();
                        string histogramDir = Path.Combine(pyramidLocation, "histograms");
                        string histogramFileInLayerGuid = Path.Combine(histogramDir, channel.Guid.ToString() + ".xml");
                        if (histogramService.ContainsRegisteredHistogram(channel.Guid))
                        {
                            var histogram = histogramService.GetOrCreateHistogram(channel.Guid) as Histogram;
                            if (histogram != null)
                                histogramService.RegisterHistogram(newHistGuid, histogram.Clone());
                        }
                        else if (File.Exists(histogramFileInLayerGuid))
                        {
                            var histogram = Histogram.ReadFromFile(histogramFileInLayerGuid);
                            histogramService.RegisterHistogram(newHistGuid, histogram);
                        }
                        else
                        {
                            // A channel with no histogram source still gets a new Guid; only an
                            // error is logged.
                            Properties.Log.Error(string.Format("Cannot rename histogram {0}", channel.Guid), null);
                        }
                        channel.Guid = newHistGuid;
                    }
                    preprocessParameters.WriteToFile(pyramidLocation);

                    if (layer != null)
                    {
                        ((MultiChannelTileImageProvider)tileImageProvider).NumZPlanes = layer.NumPlanes;
                        ((MultiChannelTileImageProvider)tileImageProvider).NumTimeFrames = layer.NumTimeFrames;
                        ((MultiChannelTileImageProvider)tileImageProvider).CurrentZPlane = layer.CurrentPlane;
                        ((MultiChannelTileImageProvider)tileImageProvider).CurrentTimeFrame = layer.CurrentTimeFrame;
                    }
                }
                imagePyramid.DetailCacheUpdated += new EventHandler<DetailCacheUpdatedEventArgs>(imagePyramid_DetailCacheUpdated);
                this.Set(layer.Guid, imagePyramid, pyramidParameters, tileImageProvider, Guid.Empty);
                this.OnImageChanged(layer.Guid, Rectangle.Empty);
                CreateChannelDefinitionsInLayer(layer, tileImageProvider);
            }
            else
            {
                imagePyramid = null;
            }

            return imagePyramid;
        }

        /// <summary>
        /// Reads the definition file under invariant culture and restores the caller's culture
        /// afterwards. Every caller treats a null result as "no pyramid here" and falls back to
        /// defaults or other folders.
        /// </summary>
        private static ImagePyramid.PyramidParameters GetPyramidParameters(string pyramidLocation)
        {
            ImagePyramid.PyramidParameters result;

            CultureInfo oldCulture = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;

            try
            {
                result = ImagePyramid.ReadDefinitionFile(pyramidLocation);
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = oldCulture;
            }

            return result;
        }

        /// <summary>
        /// Points the service's log folder at the current project, but only when a connection is
        /// already open. The ping's result is ignored, and any exception is only traced.
        /// </summary>
        public void ChangeServiceLogLocation()
        {
            if (serviceProxy != null && projectService.CurrentProject != null && this.serviceProxy.Channel.State == CommunicationState.Opened)
            {
                try
                {
                    this.serviceProxy.Outbound.Ping();
                    this.serviceProxy.Outbound.SetLogLocation(projectService.CurrentProject.FileSystemLocation);
                }
                catch (Exception ex)
                {
                    Properties.Log.Trace("Exception thrown from StitchingService.Ping()", ex);
                }
            }
        }

        /// <summary>
        /// Queues one tile image to be drawn into its channel pyramid; channel must be a real
        /// channel index, never -1. The method returns early if the file has no project path or
        /// does not exist. The destination is the tile's stage area, ignoring scan rotation, mapped
        /// into view pixels. A missing channel pyramid is created first, and the composite is
        /// created when missing or when channel definitions changed.
        /// </summary>
        private void RefreshTile(TileData tile, int channel, int plane, int timeFrame, string imageFilename, Rectangle subRect)
        {
            TileLayer tileLayer = tile.TileLayer;
            string tilePathInProject = tileLayer.GetTilePathInProject(imageFilename);
            if (tilePathInProject == null) //don't have valid filename
                return;
            if (!File.Exists(Path.Combine(this.projectService.CurrentProject.FileSystemLocation, tilePathInProject)))
                return; //tileLayer has file (until passing layerUpdateJobs, it is there)
            Point tileIndex = tileLayer.FindTileIndex(tile);
            PyramidSourceData sourceData = CreatePyramidSourceData(tileLayer, channel, projectService.CurrentProject.FileSystemLocation, GetPyramidLocationInProject(tileLayer, channel));
            var stagePositioning = tileLayer.CreateStagePositioning();
            Rectangle tileLayerViewRect = new Rectangle();
            Matrix scaling = new Matrix();
            ImageTransform.GetTileLayerViewParams(tileLayer, ref tileLayerViewRect, ref scaling);
            Rectangle rectToDrawOn = ImageTransform.StageToView(stagePositioning.GetTileArea_IgnoreScanRotation((uint)tileIndex.Y, (uint)tileIndex.X), scaling);

            ImagePyramid pyramid = this.Get(sourceData.Guid);
            // ChannelDefinitions is indexed with channel directly, so this method only works for
            // channel pyramids.
            bool zeroIsTransparent = !tileLayer.ChannelDefinitions[channel].SourceZeroIsTransparent && tileLayer.ChannelDefinitions[channel].ZeroIsTransparent;
            if (pyramid == null)
            {
                string pyramidLocation = sourceData.PyramidLocation;
                ITileImageProvider tileImageProvider;
                // Premultiplied BGRA is accepted here alongside plain BGRA for the 32-bit
                // provider.
                if (sourceData.PixelFormat == PixelFormats.Bgra32 || sourceData.PixelFormat == PixelFormats.Pbgra32)
                {
                    tileImageProvider = new PerseusTileImageProvider(Path.Combine(pyramidLocation, @"data"), DefaultPyramidTileSize, ImagePyramid.DefaultTilePathTemplate, SharedTileImageCache32b, KeepTopmostTile);
                }
                else if (sourceData.PixelFormat == PixelFormats.Gray16)
                {
                    if (zeroIsTransparent)
                    {
                        tileImageProvider = new TransparentGray16TileImageProvider(Path.Combine(pyramidLocation, @"data"), DefaultPyramidTileSize, ImagePyramid.DefaultTilePathTemplate,  SharedTileImageCache16b, false);
                    }
                    else
                    {
                        tileImageProvider = new Gray16TileImageProvider(Path.Combine(pyramidLocation, @"data"), DefaultPyramidTileSize, ImagePyramid.DefaultTilePathTemplate, SharedTileImageCache16b, false);
                    }
                }
                else if (sourceData.PixelFormat == PixelFormats.Gray8)
                {
                    if (zeroIsTransparent)
                    {
                        tileImageProvider = new TransparentGrayscaleTileImageProvider(Path.Combine(pyramidLocation, @"data"), DefaultPyramidTileSize, ImagePyramid.DefaultTilePathTemplate, SharedTileImageCache8b, false);
                    }
                    else
                    {
                        tileImageProvider = new GrayscaleTileImageProvider(Path.Combine(pyramidLocation, @"data"), DefaultPyramidTileSize, ImagePyramid.DefaultTilePathTemplate, SharedTileImageCache8b, false);
                    }
                }
                else
                {
                    if (zeroIsTransparent)
                    {
                        tileImageProvider = new TransparentGrayscaleTileImageProvider(Path.Combine(pyramidLocation, @"data"), DefaultPyramidTileSize, ImagePyramid.DefaultTilePathTemplate, SharedTileImageCache8b, false);
                    }
                    else
                    {
                        tileImageProvider = new GrayscaleTileImageProvider(Path.Combine(pyramidLocation, @"data"), DefaultPyramidTileSize, ImagePyramid.DefaultTilePathTemplate, SharedTileImageCache8b, false);
                    }
                }

                // A new channel pyramid starts at the composite's image position when the
                // composite exists, and at the origin otherwise.
                Point imagePos = Point.Empty;
                if (sourceData.MultiChannelGuid != Guid.Empty)
                {
                    ImagePyramid multiChannelPyramid = this.Get(sourceData.MultiChannelGuid);
                    if (multiChannelPyramid != null)
                        imagePos = multiChannelPyramid.ImagePos;
                }
                pyramid = new ImagePyramid(DefaultPyramidTileSize, imagePos, sourceData.TileLayerViewRect.Size, DefaultPyramidStep, tileImageProvider);
                pyramid.PhysicalSize = new SizeLength(sourceData.TotalHfw, sourceData.TotalVfw);
                pyramid.PixelSize = new SizeLength(sourceData.TileHfw / sourceData.ScanResolution.Width, sourceData.TileVfw / sourceData.ScanResolution.Height);
                // The definition is written to disk and then read back, and the record stores the
                // parameters as read back.
                WritePyramidParameters(pyramidLocation, pyramid);
                var pyramidParameters = GetPyramidParameters(pyramidLocation);
                pyramid.DetailCacheUpdated += new EventHandler<DetailCacheUpdatedEventArgs>(imagePyramid_DetailCacheUpdated);
                this.Set(sourceData.Guid, pyramid, pyramidParameters, tileImageProvider, sourceData.MultiChannelGuid);
            }

            // Check for a composite image pyramid
            if (sourceData.MultiChannelGuid != Guid.Empty)
            {
                pyramid = Get(sourceData.MultiChannelGuid);
                // channelDefChanged forces a rebuild of an existing composite, which keeps its
                // image position. The shared flag is cleared afterwards, whichever layer set it.
                if (pyramid == null || (pyramid != null && channelDefChanged))
                {
                    PyramidSourceData compositeSourceData = CreatePyramidSourceData(tileLayer, -1, projectService.CurrentProject.FileSystemLocation, GetPyramidLocationInProject(tileLayer, -1));
                    string compositePyramidLocation = compositeSourceData.PyramidLocation;

                    MultiChannelPreprocessParameters preprocessParameters = CreatePreprocessParameters(tileLayer);

                    ITileImageProvider tileImageProvider = new MultiChannelTileImageProvider(tileLayer.ChannelDefinitions.Count, compositePyramidLocation, @"data", DefaultPyramidTileSize, ImagePyramid.DefaultTilePathTemplate, SharedTileImageCache8b, SharedTileImageCache32b, SharedCompoundTileImageCache, pyramidFolderNameFormat, KeepTopmostTile);
                    ((MultiChannelTileImageProvider)tileImageProvider).PermitShadersOnUIThread = PermitShadersOnUIThread;
                    preprocessParameters.WriteToFile(compositePyramidLocation);
                    tileImageProvider.PreprocessParameters = preprocessParameters;

                    pyramid = new ImagePyramid(DefaultPyramidTileSize, pyramid != null ? pyramid.ImagePos : Point.Empty, compositeSourceData.TileLayerViewRect.Size, DefaultPyramidStep, tileImageProvider);
                    pyramid.PhysicalSize = new SizeLength(compositeSourceData.TotalHfw, compositeSourceData.TotalVfw);
                    pyramid.PixelSize = new SizeLength(compositeSourceData.TileHfw / compositeSourceData.ScanResolution.Width, compositeSourceData.TileVfw / compositeSourceData.ScanResolution.Height);
                    pyramid.DetailCacheUpdated += new EventHandler<DetailCacheUpdatedEventArgs>(imagePyramid_DetailCacheUpdated);
                    this.Set(sourceData.MultiChannelGuid, pyramid, null, tileImageProvider, Guid.Empty);
                    if (channelDefChanged)
                    {
                        channelDefChanged = false;
                    }
                }
            }

            // DeleteImageAfter is false because the file named here belongs to the project.
            // ProcessDrawImage sends the service a temporary copy instead.
            PyramidDrawImageJob job = new PyramidDrawImageJob()
                {
                    ImageFile = tilePathInProject,
                    BaseImagePath = projectService.CurrentProject.FileSystemLocation,
                    Guid = sourceData.Guid,
                    Channel = channel,
                    Channels = tileLayer.ChannelDefinitions.Count,
                    DestRect = rectToDrawOn,
                    SourceData = sourceData,
                    DeleteImageAfter = false,
                    Row = tile.Row,
                    Column = tile.Column,
                    Plane = plane,
                    SubRect = subRect,
                    ChangeZeroColor = zeroIsTransparent
                };

            // The duplicate search and the enqueue happen in one lock hold, so at most one queued
            // draw job exists per Guid, channel, plane, row and column. An older one is replaced
            // and the new job goes to the tail.
            lock (this.updateQueue)
            {
                PyramidDrawImageJob other = null;
                foreach (PyramidUpdateJob enumJob in this.updateQueue)
                {
                    PyramidDrawImageJob drawJob = enumJob as PyramidDrawImageJob;
                    if (drawJob != null)
                    {
                        if (drawJob.Guid == job.Guid &&
                            drawJob.Channel == job.Channel &&
                            drawJob.Plane == job.Plane &&
                            drawJob.Row == job.Row &&
                            drawJob.Column == job.Column)
                        {
                            other = drawJob;
                            break;
                        }
                    }
                }
                if (other != null)
                {
                    // remove older job
                    this.updateQueue.Remove(other);
                }
                this.updateQueue.Add(job);
                this.updatePyramidThreadRun.Set();
            }
        }

        /// <summary>
        /// Finds the Guid for the sender by scanning every record under the lock, then raises
        /// ImageChanged outside it. Notifications from a pyramid no longer registered are dropped.
        /// </summary>
        void imagePyramid_DetailCacheUpdated(object sender, DetailCacheUpdatedEventArgs e)
        {
            ImagePyramid imagePyramid = (ImagePyramid)sender;
            Guid guid = Guid.Empty;
            lock (this.pyramids)
            {
                foreach (KeyValuePair<Guid, ImagePyramidRecord> keyValue in this.pyramids)
                {
                    if (keyValue.Value.ImagePyramid == imagePyramid)
                    {
                        guid = keyValue.Key;
                        break;
                    }
                }
            }
            if (guid != Guid.Empty)
            {
                this.OnImageChanged(guid, e.ImageRectangle);
            }
        }

        /// <summary>
        /// Handles a change the service reports for a pyramid Guid. The changed area becomes a
        /// Rectangle, is applied to the matching pyramid and is announced. For a channel pyramid
        /// the same area is also applied to and announced for its composite. ImageChanged for the
        /// reported Guid is raised even if no record matches.
        /// </summary>
        void service_ImagePyramidChanged(object sender, ImagePyramidServiceClient.ImagePyramidServiceProxy.ImagePyramidChangedEventArgs e)
        {
            Rectangle rect = new Rectangle(e.ChangedArea.x, e.ChangedArea.y, e.ChangedArea.width, e.ChangedArea.height);
            ImagePyramidRecord pyramidRecord;
            bool success;
            lock (this.pyramids)
            {
                success = this.pyramids.TryGetValue(e.PyramidId, out pyramidRecord);
            }
            if (success)
            {
                pyramidRecord.ImagePyramid.ImageChanged(rect);
            }
            OnImageChanged(e.PyramidId, rect);
            if (success && pyramidRecord.MultiChannelPyramidGuid != Guid.Empty)
            {
                ImagePyramidRecord multiChannelRecord;
                lock (this.pyramids)
                {
                    success = this.pyramids.TryGetValue(pyramidRecord.MultiChannelPyramidGuid, out multiChannelRecord);
                }
                if (success)
                {
                    multiChannelRecord.ImagePyramid.ImageChanged(rect);
                }
                OnImageChanged(pyramidRecord.MultiChannelPyramidGuid, rect);
            }
        }

        /// <summary>
        /// Tells the service that a Guid's pyramid changed, after making sure a connection answers.
        /// On failure the connection is aborted and discarded, and returning false makes the worker
        /// retry the job.
        /// </summary>
        private bool ProcessImagePyramidUpdated(Guid guid)
        {
            bool success = false;
            try
            {
                if (this.serviceProxy == null || this.serviceProxy.Channel.State != CommunicationState.Opened)
                {
                    this.serviceProxy = CreateImagePyramidService(projectService.CurrentProject.FileSystemLocation, "Pyramid", mapsServicesManager);
                }
                else
                {
                    bool ping = false;
                    try
                    {
                        ping = serviceProxy.Outbound.Ping();
                    }
                    catch (Exception ex)
                    {
                        Properties.Log.Trace("Exception thrown from StitchingService.Ping()", ex);
                    }
                    finally
                    {
                        if (!ping)
                            this.serviceProxy = CreateImagePyramidService(projectService.CurrentProject.FileSystemLocation, "Pyramid", mapsServicesManager);
                    }
                }
                this.serviceProxy.Outbound.SetLogLocation(projectService.CurrentProject.FileSystemLocation);
                this.serviceProxy.Outbound.ImagePyramidUpdated(guid);
                
                success = true;
            }
            catch (Exception ex)
            {
                Properties.Log.Error("Exception in ProcessImagePyramidUpdated", ex);
                if (this.serviceProxy != null)
                {
                    this.serviceProxy.Channel.Abort();
                    this.serviceProxy = null;
                }
            }

            return success;
        }

        /// <summary>
        /// Draws one tile into its pyramid through the service. Under a read-only layer lock (10 s
        /// wait) and an exclusive tile lock (20 s wait), the tile file is copied to a temporary
        /// file, and both locks are released before the service is called. The connection is then
        /// checked or rebuilt, the draw is sent, and the call waits for completion or for the
        /// channel to become unusable. The temporary copy is deleted in every case.
        /// </summary>
        private bool ProcessDrawImage(PyramidDrawImageJob info)
        {
            EventHandler<ImagePyramidServiceClient.ImagePyramidServiceProxy.ImagePyramidChangedEventArgs> onDrawnFunction = service_ImagePyramidChanged;
            bool success = false;

            // Row 3, column 7, channel 1 gives "Tile [3,7/1]" as the prefix of every log line for
            // this job.
            string tileDesc = String.Format("Tile [{0},{1}/{2}]", info.Row, info.Column, info.Channel);
            string origTilePath = info.BaseImagePath != null ? Path.Combine(info.BaseImagePath, info.ImageFile) : info.ImageFile;
            string tempFilePath = PathHelper.GetTempFileName(Path.GetExtension(info.ImageFile));
            try
            {
                Properties.Log.Info(tileDesc + ": Waiting for layer lock");
                // Both locks are keyed by the composite (tile layer) Guid from SourceData, and the
                // tile lock also by (column, row).
                using (layerLockService[info.SourceData.MultiChannelGuid].WaitForLock(TimeSpan.FromSeconds(10), LayerPermission.ReadOnly))
                {
                    Properties.Log.Info(tileDesc + ": Layer lock granted");
                    Properties.Log.Info(tileDesc + ": Waiting for tile lock");
                    using (layerTileLockService[info.SourceData.MultiChannelGuid, new Point(info.Column, info.Row)].WaitForExclusiveLock(TimeSpan.FromSeconds(20)))
                    {
                        Properties.Log.Info(tileDesc + ": Tile lock granted");
                        Properties.Log.Info(tileDesc + ": Going to make copy of " + origTilePath);
                        System.IO.File.Copy(origTilePath, tempFilePath);
                        Properties.Log.Info(tileDesc + ": Copy created in " + tempFilePath);
                    }
                }

                // Unlike the other process methods, this one pings even right after creating a
                // connection, and a failed ping builds one more.
                if (this.serviceProxy == null || this.serviceProxy.Channel.State != CommunicationState.Opened)
                {
                    this.serviceProxy = CreateImagePyramidService(projectService.CurrentProject.FileSystemLocation, "Pyramid", mapsServicesManager);
                    Properties.Log.Info(tileDesc + ": Stitching service created");
                }

                bool ping = false;
                try
                {
                    Properties.Log.Info(tileDesc + ": Trying to ping stitching service...");
                    ping = serviceProxy.Outbound.Ping();
                    Properties.Log.Info(tileDesc + ": Ping successful");
                }
                catch (Exception ex)
                {
                    Properties.Log.Trace(tileDesc + ": Exception thrown from StitchingService.Ping()", ex);
                }
                finally
                {
                    if (!ping)
                    {
                        this.serviceProxy = CreateImagePyramidService(projectService.CurrentProject.FileSystemLocation, "Pyramid", mapsServicesManager);
                        Properties.Log.Info(tileDesc + ": Stitching service created again");
                    }
                }
                this.serviceProxy.Outbound.SetLogLocation(projectService.CurrentProject.FileSystemLocation);
                // onDrawnFunction refers to service_ImagePyramidChanged. Holding it in a variable
                // lets every exit path unsubscribe the same handler.
                serviceProxy.ImagePyramidChanged += onDrawnFunction;

                var unusableEvent = new ManualResetEvent(false);
                EventHandler onServiceUnusable = null;
                onServiceUnusable = (o, e) =>
                {
                    Properties.Log.Info(tileDesc + ": Stitching service became unusable");
                    serviceProxy.Channel.Closing -= onServiceUnusable;
                    serviceProxy.Channel.Faulted -= onServiceUnusable;
                    unusableEvent.Set();
                };
                serviceProxy.Channel.Closing += onServiceUnusable;
                serviceProxy.Channel.Faulted += onServiceUnusable;
                if (serviceProxy.Channel.State != CommunicationState.Opened)
                {
                    serviceProxy.Channel.Closing -= onServiceUnusable;
                    serviceProxy.Channel.Faulted -= onServiceUnusable;
                    throw new Exception("Error encountered during image draw to pyramid: Service is closed");
                }

                ImagePyramidParameters pyramidParameters = new ImagePyramidParameters
                {
                    Guid = info.SourceData.Guid,
                    ScanResolution = info.SourceData.ScanResolution,
                    TileHfw = info.SourceData.TileHfw,
                    TileVfw = info.SourceData.TileVfw,
                    TotalHfw = info.SourceData.TotalHfw,
                    TotalVfw = info.SourceData.TotalVfw,
                    TileLayerViewRect = info.SourceData.TileLayerViewRect,
                    ProjectLocation = info.SourceData.ProjectLocation,
                    PyramidRelativeLocation = info.SourceData.PyramidRelativeLocation,
                    PixelFormat = info.SourceData.PixelFormat,
                    ChangeZeroColor = info.ChangeZeroColor ?? true
                };

                ImagePyramidDrawImageOptions drawImageOptions = new ImagePyramidDrawImageOptions
                {
                    ImagePyramidParameters = pyramidParameters,
                    OriginalFilename = info.ImageFile,
                    FullImagePath = tempFilePath,
                    DestRect = info.DestRect,
                    DeleteImageAfter = info.DeleteImageAfter,
                    SubRect = info.SubRect
                };

                var completedEvent = new ManualResetEvent(false);
                ImagePyramidResults serviceResults = null;
                EventHandler<ImagePyramidServiceClient.ImagePyramidServiceProxy.ImagePyramidUpdateCompletedEventArgs> onDrawCompleted = null;
                onDrawCompleted = (o, e) =>
                {
                    Properties.Log.Info(tileDesc + ": Draw to pyramid successful");
                    serviceProxy.ImagePyramidUpdateCompleted -= onDrawCompleted;
                    serviceResults = e.Results;
                    completedEvent.Set();
                };
                serviceProxy.ImagePyramidUpdateCompleted += onDrawCompleted;

                completedEvent.Reset();

                // Errors from sending or waiting are only logged here. serviceResults then stays
                // null, and the check below turns that into the lost-connection exception.
                try
                {
                    Properties.Log.Info(tileDesc + ": Starting draw to pyramid");
                    Properties.Log.Info(string.Format("{0}: Pixel format: {1}", tileDesc,drawImageOptions.ImagePyramidParameters.PixelFormat));
                    this.serviceProxy.Outbound.DrawImageToImagePyramid(drawImageOptions);
                    Properties.Log.Info(tileDesc + ": Waiting for result of draw...");
                    WaitHandle.WaitAny(new WaitHandle[] { completedEvent, unusableEvent });
                }
                catch (Exception ex)
                {
                    Properties.Log.Error(string.Format("Exception in DrawImageToImagePyramid {0}", tileDesc), ex);
                }

                serviceProxy.Channel.Closing -= onServiceUnusable;
                serviceProxy.Channel.Faulted -= onServiceUnusable;
                serviceProxy.ImagePyramidUpdateCompleted -= onDrawCompleted;
                completedEvent.Dispose();
                unusableEvent.Dispose();
                if (serviceResults == null)
                    throw new Exception(tileDesc + ": Connection with service has been lost");
                if (serviceResults.ExceptionMessage != null)
                    throw new Exception(serviceResults.ExceptionMessage);
                success = true;

                Properties.Log.Info(tileDesc + " drawn to pyramid");
            }
            catch (Exception ex)
            {
                // Errors are not logged once the worker has been told to exit. The connection is
                // still aborted and discarded.
                if (!this.IsUpdatePyramidThreadExiting)
                    Properties.Log.Error("Exception in ProcessDrawImage " + tileDesc, ex);
                if (this.serviceProxy != null)
                {
                    serviceProxy.ImagePyramidChanged -= onDrawnFunction;
                    try
                    {
                        this.serviceProxy.Channel.Abort();
                    }
                    catch (Exception ex2)
                    {
                        Properties.Log.Error(string.Format("Exception in ProcessDrawImage {0}, cannot abort channel", tileDesc), ex2);
                    }
                    finally
                    {
                        serviceProxy = null;
                    }
                }
            }
            finally
            {
                // The temporary copy is removed whether or not the draw worked; a failed delete is
                // only logged.
                try
                {
                    System.IO.File.Delete(tempFilePath);
                }
                catch (Exception ex)
                {
                    Properties.Log.Error(string.Format("Could not delete file {0} (copy of original tile image {1})", tempFilePath, origTilePath), ex);
                }
                if (this.serviceProxy != null)
                {
                    serviceProxy.ImagePyramidChanged -= onDrawnFunction;
                }
            }
            return success;
        }

        /// <summary>
        /// Maps System.Drawing pixel formats to WPF media formats: 32-bit ARGB to Bgra32, 8-bit
        /// indexed to Gray8, 16-bit grayscale to Gray16, and Undefined to the undefined marker. Any
        /// other format throws ArgumentException.
        /// </summary>
        private PixelFormat ConvertPixelFormat(System.Drawing.Imaging.PixelFormat drawingPixelFormat)
        {
            switch (drawingPixelFormat)
            {
                case System.Drawing.Imaging.PixelFormat.Format32bppArgb: return PixelFormats.Bgra32;
                case System.Drawing.Imaging.PixelFormat.Format8bppIndexed: return PixelFormats.Gray8;
                case System.Drawing.Imaging.PixelFormat.Format16bppGrayScale: return PixelFormats.Gray16;
                case System.Drawing.Imaging.PixelFormat.Undefined: return ImageUtilities.UndefinedPixelFormat;
                default: throw new ArgumentException("Unsupported pixel format: " + drawingPixelFormat.ToString(), "drawingPixelFormat");
            }
        }

        /// <summary>
        /// Reverse mapping. Bgr24 widens to 32-bit ARGB, and both Gray8 and Indexed8 map to 8-bit
        /// indexed, so converting Bgr24 there and back yields Bgra32.
        /// </summary>
        private System.Drawing.Imaging.PixelFormat ConvertPixelFormat(PixelFormat mediaPixelFormat)
        {
            
            if (mediaPixelFormat == PixelFormats.Bgra32) return System.Drawing.Imaging.PixelFormat.Format32bppArgb; 
            if (mediaPixelFormat == PixelFormats.Bgr24) return System.Drawing.Imaging.PixelFormat.Format32bppArgb; 
            if (mediaPixelFormat == PixelFormats.Gray8) return System.Drawing.Imaging.PixelFormat.Format8bppIndexed; 
            if (mediaPixelFormat == PixelFormats.Indexed8) return System.Drawing.Imaging.PixelFormat.Format8bppIndexed;
            if (mediaPixelFormat == PixelFormats.Gray16) return System.Drawing.Imaging.PixelFormat.Format16bppGrayScale; 
            if (mediaPixelFormat == ImageUtilities.UndefinedPixelFormat) return System.Drawing.Imaging.PixelFormat.Undefined; 
            throw new ArgumentException(string.Format("Unsupported pixel format: {0}", mediaPixelFormat), "mediaPixelFormat");
        }

        /// <summary>
        /// Opens the file read-only with read sharing and returns the first frame's format.
        /// PreservePixelFormat stops the decoder from converting, so the format stored in the file
        /// is what is reported.
        /// </summary>
        private PixelFormat GetImageFormat(string filePath)
        {
            using (var stream = new System.IO.FileStream(filePath, System.IO.FileMode.Open, System.IO.FileAccess.Read, FileShare.Read))
            {
                var decoder = BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.Default);
                return decoder.Frames[0].Format;
            }
        }

        /// <summary>
        /// Copies height full rows, starting at row srcY of srcBitmap, into the top of destBitmap.
        /// The byte count uses the source stride, so destBitmap needs the same stride and at least
        /// height rows. For example, 16 rows of a 1024-wide 8-bit image with stride 1024 copy 16384
        /// bytes. The palette is copied when the source has entries.
        /// </summary>
        private static void CopyImageStripe(Bitmap srcBitmap, Bitmap destBitmap, int srcY, int height)
        {
            lock (srcBitmap)
            {
                BitmapData srcBitmapData = srcBitmap.LockBits(
                    new Rectangle(0, srcY, srcBitmap.Width, height),
                    ImageLockMode.ReadOnly,
                    srcBitmap.PixelFormat);
                BitmapData destBitmapData = destBitmap.LockBits(new Rectangle(0, 0, destBitmap.Width, destBitmap.Height),
                    ImageLockMode.WriteOnly,
                    destBitmap.PixelFormat);

                // The bytes go through a managed array because Marshal.Copy only copies between
                // unmanaged memory and managed arrays.
                byte[] bytes = new byte[srcBitmapData.Stride * srcBitmapData.Height];
                Marshal.Copy(srcBitmapData.Scan0, bytes, 0, bytes.Length);
                Marshal.Copy(bytes, 0, destBitmapData.Scan0, bytes.Length);

                srcBitmap.UnlockBits(srcBitmapData);
                destBitmap.UnlockBits(destBitmapData);

                if (srcBitmap.Palette != null && srcBitmap.Palette.Entries.Length > 0)
                    destBitmap.Palette = srcBitmap.Palette;
            }
        }

        /// <summary>
        /// Accepts a definition XML inside a data folder, the data folder itself, or a folder to
        /// probe. root\data\def.xml gives root. root\data gives root. root with
        /// root\image_pyramid\data present gives root\image_pyramid. It returns null when nothing
        /// matches or when the XML does not sit directly in a folder named data.
        /// </summary>
        public string GetPyramidLocationFromFilePath(string fullPath)
        {
            if (Path.GetExtension(fullPath).ToLower() == ".xml")
            {
                string dataFolderPath = Path.GetDirectoryName(fullPath);
                if (Path.GetFileName(dataFolderPath) != "data")
                    return null;
                return Path.GetDirectoryName(dataFolderPath);
            }
            else if (Path.GetFileName(fullPath) == "data")
            {
                return Path.GetDirectoryName(fullPath);
            }
            else
            {
                // Probe order matters: a direct data folder wins, then image_pyramid\data, then a
                // channel folder 0, then a T000-Z000-CH0 folder, then image_pyramid\0.
                if (Directory.Exists(Path.Combine(fullPath, "data")))
                    return fullPath;
                if (Directory.Exists(Path.Combine(fullPath, PyramidSubfolder, "data")))
                    return Path.Combine(fullPath, PyramidSubfolder);
                if (Directory.Exists(Path.Combine(fullPath, "0", "data")))
                    return fullPath;
                if (Directory.Exists(Path.Combine(fullPath, "T000-Z000-CH0", "data")))
                    return fullPath;
                if (Directory.Exists(Path.Combine(fullPath, PyramidSubfolder, "0", "data")))
                    return Path.Combine(fullPath, PyramidSubfolder);
                return null;
            }
        }

        /// <summary>
        /// Project-relative location: channel 2 gives &lt;MetaDataLocation&gt;\image_pyramid\2, and
        /// -1 (the composite) gives &lt;MetaDataLocation&gt;\image_pyramid.
        /// </summary>
        public static string GetPyramidLocationInProject(TileLayer layer, int channel)
        {
            if (channel >= 0)
                return Path.Combine(layer.MetaDataLocation, PyramidSubfolder, channel.ToString());
            else
                return Path.Combine(layer.MetaDataLocation, PyramidSubfolder);
        }

        public static string GetPyramidLocation(PerseusProject project, TileLayer layer, int channel)
        {
            return Path.Combine(project.FileSystemLocation, GetPyramidLocationInProject(layer, channel));
        }

        /// <summary>
        /// Image layers keep their pyramid in image_pyramid under their project path.
        /// </summary>
        public static string GetPyramidLocation(PerseusProject project, ImageLayer layer)
        {
            return Path.Combine(Path.Combine(project.FileSystemLocation, layer.ProjectFileSystemPath), PyramidSubfolder);
        }

        public static string GetPyramidLocation(PerseusProject project, LargeImageLayer layer)
        {
            return Path.Combine(project.FileSystemLocation, layer.ProjectFileSystemPath);
        }

        /// <summary>
        /// Channel ≥ 0 adds a numbered subfolder. CreatePyramidFromLargeImage uses 0 for the image
        /// data and -1 for the layer root.
        /// </summary>
        public static string GetPyramidLocation(PerseusProject project, LargeImageLayer layer, int channel)
        {
            string localLocation = Path.Combine(project.FileSystemLocation, layer.ProjectFileSystemPath);
            if (channel >= 0)
                return Path.Combine(localLocation, channel.ToString());
            else
                return localLocation;
        }

        public static string GetPyramidLocation(PerseusProject project, ImagePyramidLayer layer)
        {
            if (layer.PyramidAsSource)
                return Path.Combine(project.FileSystemLocation, layer.ProjectFileSystemPath);
            return Path.Combine(project.FileSystemLocation, layer.MetaDataLocation, PyramidSubfolder);
        }

        public static string GetPyramidLocation(PerseusProject project, ImagePyramidLayer layer, int channel)
        {
            string localLocation = GetPyramidLocation(project, layer);
            if (channel >= 0)
                return Path.Combine(localLocation, channel.ToString());
            else
                return localLocation;
        }

        /// <summary>
        /// Dispatches on runtime type in the order written, and the first match wins. Any other
        /// layer type throws NotSupportedException.
        /// </summary>
        private static string GetPyramidLocation(PerseusProject project, IVisibleLayer visibleLayer)
        {
            if (visibleLayer is ImagePyramidLayer)
                return GetPyramidLocation(project, visibleLayer as ImagePyramidLayer);
            else if (visibleLayer is TileLayer)
                return GetPyramidLocation(project, visibleLayer as TileLayer, -1);
            else if (visibleLayer is ImageLayer)
                return GetPyramidLocation(project, visibleLayer as ImageLayer);
            else if (visibleLayer is LargeImageLayer)
                return GetPyramidLocation(project, visibleLayer as LargeImageLayer);
            else
                throw new NotSupportedException("Pyramid for " + visibleLayer.GetType().ToString() + " not supported!");
        }

        /// <summary>
        /// Subscribes to the record's busy changes and counts it if it is already busy, so
        /// numBusyRecords equals the number of watched busy records. Each call must be balanced by
        /// exactly one UnwatchImagePyramidRecord.
        /// </summary>
        private void WatchImagePyramidRecord(ImagePyramidRecord record)
        {
            lock (isBusyLock)
            {
                record.IsBusyChanged += ImagePyramidRecord_IsBusyChanged;
                if (record.IsBusy)
                {
                    numBusyRecords++;
                    IsBusy = numBusyRecords > 0;
                }
            }
        }

        /// <summary>
        /// Decrements only if the record is busy at that moment, which balances the increments made
        /// at watch time and by its busy events.
        /// </summary>
        private void UnwatchImagePyramidRecord(ImagePyramidRecord record)
        {
            lock (isBusyLock)
            {
                record.IsBusyChanged -= ImagePyramidRecord_IsBusyChanged;
                if (record.IsBusy)
                {
                    numBusyRecords--;
                    IsBusy = numBusyRecords > 0;
                }
            }
        }

        private void ImagePyramidRecord_IsBusyChanged(object sender, EventArgs<bool> e)
        {
            lock (isBusyLock)
            {
                if (e.Data)
                    numBusyRecords++;
                else
                    numBusyRecords--;
                IsBusy = numBusyRecords > 0;
            }
        }

        #region IBusy Members

        /// <summary>
        /// The setter raises IsBusyChanged only on a real change, and it does so while holding
        /// isBusyLock, so handlers run under that lock.
        /// </summary>
        public bool IsBusy
        {
            get
            {
                lock (isBusyLock)
                    return isBusy;
            }
            private set
            {
                lock (isBusyLock)
                {
                    if (this.isBusy != value)
                    {
                        this.isBusy = value;
                        OnIsBusyChanged();
                    }
                }
            }
        }

        public event EventHandler<EventArgs<bool>> IsBusyChanged;

        private void OnIsBusyChanged()
        {
            var handler = IsBusyChanged;
            if (handler != null)
                handler(this, new EventArgs<bool>(IsBusy));
        }

        #endregion

        #region Nested type: ImagePyramidRecord

        /// <summary>
        /// Bundles a pyramid with its parameters, its tile image provider and its composite Guid.
        /// It mirrors the provider's busy state when the provider implements IBusy. Dispose only
        /// detaches from the provider and does not dispose the pyramid or the provider.
        /// </summary>
        private class ImagePyramidRecord : IBusy, IDisposable
        {
            private bool isBusy = false;
            private bool disposedValue;
            private readonly object isBusyLock = new object();

            public ImagePyramidRecord(ImagePyramid pyramid, ImagePyramid.PyramidParameters parameters,
                                      ITileImageProvider tileImageProvider, Guid multiChannelPyramidGuid)
            {
                ImagePyramid = pyramid;
                PyramidParameters = parameters;
                TileImageProvider = tileImageProvider;
                MultiChannelPyramidGuid = multiChannelPyramidGuid;

                if (TileImageProvider != null)
                {
                    if (TileImageProvider is IBusy)
                        ((IBusy)TileImageProvider).IsBusyChanged += TileImageProvider_IsBusyChanged;
                }
            }

            public ImagePyramid ImagePyramid { get; set; }
            public ImagePyramid.PyramidParameters PyramidParameters { get; set; }
            public Guid MultiChannelPyramidGuid { get; private set; }
            public ITileImageProvider TileImageProvider { get; private set; }

            /// <summary>
            /// Takes the provider's new busy value as its own; the IsBusy setter filters out
            /// repeats.
            /// </summary>
            void TileImageProvider_IsBusyChanged(object sender, EventArgs<bool> e)
            {
                IsBusy = e.Data;
            }

            #region IBusy Members

            public bool IsBusy
            {
                get
                {
                    lock (isBusyLock)
                        return isBusy;
                }
                private set
                {
                    lock (isBusyLock)
                    {
                        if (this.isBusy != value)
                        {
                            this.isBusy = value;
                            OnIsBusyChanged();
                        }
                    }
                }
            }

            public event EventHandler<EventArgs<bool>> IsBusyChanged;

            private void OnIsBusyChanged()
            {
                if (IsBusyChanged != null)
                    IsBusyChanged(this, new EventArgs<bool>(IsBusy));
            }

            #endregion

            /// <summary>
            /// Standard dispose pattern. The finalizer path only marks the record as disposed,
            /// because unsubscribing touches another managed object.
            /// </summary>
            protected virtual void Dispose(bool disposing)
            {
                if (!disposedValue)
                {
                    if (disposing)
                    {
                        if (TileImageProvider != null)
                        {
                            if (TileImageProvider is IBusy)
                                ((IBusy)TileImageProvider).IsBusyChanged -= TileImageProvider_IsBusyChanged;
                        }
                    }

                    disposedValue = true;
                }
            }

            ~ImagePyramidRecord()
            {
                Dispose(disposing: false);
            }

            public void Dispose()
            {
                Dispose(disposing: true);
                GC.SuppressFinalize(this);
            }
        }

        #endregion

        /// <summary>
        /// Tells the worker to stop, detaches every project event, drops all records and jobs, and
        /// closes the service connection, ignoring any error. It does not wait for the worker
        /// thread to end.
        /// </summary>
        public void Dispose()
        {
            this.IsUpdatePyramidThreadExiting = true;
            this.updatePyramidThreadRun.Set();
            projectService.CurrentProjectChanging -= new EventHandler<CurrentProjectChangedEventArgs>(projectService_CurrentProjectChanging);
            this.projectWatcher.ProjectChanged -= new EventHandler<ProjectChangeEventArgs>(projectWatcher_ProjectChanged);
            this.projectWatcher.LayerAdded -= new EventHandler<LayerAddedEventArgs>(projectWatcher_LayerAdded);
            this.projectWatcher.LayerRemoved -= new EventHandler<LayerRemovedEventArgs>(projectWatcher_LayerRemoved);
            this.projectWatcher.TileLayerResized -= new EventHandler<TileLayerResizedEventArgs>(projectWatcher_TileLayerResized);
            RemoveAll();

            if (this.serviceProxy != null && this.serviceProxy.Channel != null)
            {
                try
                {
                    if (this.serviceProxy.Channel.State == CommunicationState.Opened && serviceProxy.Outbound != null)
                        this.serviceProxy.Outbound.Quit();
                    this.serviceProxy.Channel.Abort();
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Looks the layer up in the current project; a layer that is not multi-channel, or is not
        /// found, gives null.
        /// </summary>
        private MultiChannelPreprocessParameters CreatePreprocessParameters(Guid visibleLayerGuid)
        {
            return CreatePreprocessParameters(projectService.CurrentProject.FindLayer(visibleLayerGuid) as IMultiChannelVisibleLayer);
        }

        /// <summary>
        /// Returns null for a null layer or for one without channel definitions.
        /// </summary>
        private MultiChannelPreprocessParameters CreatePreprocessParameters(IMultiChannelVisibleLayer multiChannelLayer)
        {
            if (multiChannelLayer != null && multiChannelLayer.ChannelDefinitions.Count > 0)
                return CreatePreprocessParameters(multiChannelLayer.ChannelDefinitions, multiChannelLayer.ChannelGroups, histogramService, multiChannelLayer.AdditiveOpacity);
            return null;
        }

        public MultiChannelPreprocessParameters CreatePreprocessParameters(IList<ChannelDefinition> channelDefinitions, IList<ChannelGroup> channelGroups, double? additiveOpacity = null)
        {
            return CreatePreprocessParameters(channelDefinitions, channelGroups, histogramService, additiveOpacity);
        }

        /// <summary>
        /// Converts channel definitions into normalised preprocess parameters. Intensities are
        /// divided by a full scale chosen from the histogram's maximum intensity: 4095 is above
        /// 255, so the scale is 65535 and a user maximum of 2000 becomes 2000 / 65535 ≈ 0.0305,
        /// while a maximum of 255 keeps the 255 scale. Group visibility is combined with AND, group
        /// metadata is copied with a ChannelGroup/ prefix, and an all-zero intensity colour becomes
        /// white. Returns null for an empty list.
        /// </summary>
        public MultiChannelPreprocessParameters CreatePreprocessParameters(IList<ChannelDefinition> channelDefinitions, IList<ChannelGroup> channelGroups, IHistogramService histogramManager, double? additiveOpacity = null)
        {
            const ushort FULL_BITS8 = 0xFF;
            const ushort FULL_BITS16 = 0xFFFF;
            MultiChannelPreprocessParameters parameters = null;

            if (channelDefinitions.Count > 0)
            {
                MultiChannelPreprocessParameters multiChannelParameters = new MultiChannelPreprocessParameters(channelDefinitions.Count);
                if (additiveOpacity.HasValue)
                    multiChannelParameters.AdditiveAlpha = additiveOpacity.Value;
                int index = 0;
                for (int cdIndex = 0; cdIndex < channelDefinitions.Count; cdIndex++)
                {
                    var channelDefinition = channelDefinitions[cdIndex];
                    ChannelParameters channelParameters = (ChannelParameters)multiChannelParameters.Channels[index];

                    channelParameters.Guid = channelDefinition.Guid;
                    channelParameters.Name = channelDefinition.DisplayName;
                    if (channelDefinition.GroupGuid != Guid.Empty)
                    {
                        // Every grouped channel's GroupGuid must exist in channelGroups; otherwise
                        // First throws InvalidOperationException.
                        var group = channelGroups.First(c => c.Guid == channelDefinition.GroupGuid);
                        channelParameters.IsVisible = channelDefinition.IsVisible && group.IsVisible;
                        foreach (var meta in group.MetaData)
                            channelParameters.Metadata["ChannelGroup/" + meta.Key] = meta.Value;
                    }
                    else
                    {
                        channelParameters.IsVisible = channelDefinition.IsVisible;
                    }
                    channelParameters.DisplayOrder = channelDefinition.DisplayOrder;
                    channelParameters.IsAdditive = channelDefinition.IsAdditive;
                    channelParameters.IsInverted = channelDefinition.InvertIntensity;
                    channelParameters.Gamma = channelDefinition.Gamma;
                    channelParameters.ZeroIsTransparent = channelDefinition.ZeroIsTransparent;
                    channelParameters.SaturationWarningEnabled = channelDefinition.SaturationWarningEnabled;
                    channelParameters.LookupTableName = channelDefinition.LookupTableName;

                    var color = ((channelDefinition.IntensityColor == emptyColor)) ? Colors.White : channelDefinition.IntensityColor;
                    channelParameters.Color = color; 
                    channelParameters.Opacity = channelDefinition.Opacity;

                    // The histogram's maximum intensity chooses the bit depth and is also stored
                    // unscaled as CameraScale.
                    var histogram = histogramManager.GetOrCreateHistogram(channelDefinition.Guid);
                    ushort pixelSaturation = histogram.MaxPixelIntensity;
                    ushort fullScaleInAppropriateBits = pixelSaturation > FULL_BITS8 ? FULL_BITS16 : FULL_BITS8;
                    channelParameters.PixelMax = channelDefinition.UserMaxPixelIntensity / (double)fullScaleInAppropriateBits;
                    channelParameters.PixelMin = channelDefinition.UserMinPixelIntensity / (double)fullScaleInAppropriateBits;
                    channelParameters.ComputedPixelMax = histogram.PixelMax / (double)fullScaleInAppropriateBits;
                    channelParameters.ComputedPixelMin = histogram.PixelMin / (double)fullScaleInAppropriateBits;
                    channelParameters.CameraPixelMax = pixelSaturation / (double)fullScaleInAppropriateBits;
                    channelParameters.CameraScale = pixelSaturation;

                    foreach (var projectColorMap in channelDefinition.ColorMaps)
                    {
                        var colorMap = new Maps.Common.Various.ColorMap();
                        colorMap.Color = projectColorMap.Color;
                        colorMap.IsSolid = projectColorMap.IsSolid;
                        colorMap.UserMinPixelIntensity = projectColorMap.UserMinPixelIntensity;
                        colorMap.UserMaxPixelIntensity = projectColorMap.UserMaxPixelIntensity;
                        channelParameters.ColorMaps.Add(colorMap);
                    }

                    // Channel metadata is copied after group metadata, so a channel key equal to a
                    // prefixed group key overwrites it.
                    foreach (var kvp in channelDefinition.Metadata)
                        channelParameters.Metadata[kvp.Key] = kvp.Value;

                    index++;
                }
                parameters = multiChannelParameters;
            }
            return parameters;
        }

        /// <summary>
        /// Rebuilds a layer's channel definitions from a provider. For multi-channel data each
        /// ChannelParameters becomes a definition with its normalised limits converted back to raw
        /// intensities. For single-channel data, one full-range definition under the layer's own
        /// Guid is added, and its histogram range is set to 0–255 or 0–65535 depending on the
        /// provider's bit depth.
        /// </summary>
        private void CreateChannelDefinitionsInLayer(IMultiChannelVisibleLayer layer, ITileImageProvider tileImageProvider)
        {
            if (tileImageProvider is MultiChannelTileImageProvider)
            {
                while (layer.ChannelDefinitions.Count > 0)
                {
                    histogramService.UnregisterHistogram(layer.ChannelDefinitions[0].Guid);
                    layer.ChannelDefinitions.RemoveAt(0);
                }
                while (layer.ChannelGroups.Count > 0)
                    layer.ChannelGroups.RemoveAt(0);
                MultiChannelPreprocessParameters preprocessParameters = ((MultiChannelTileImageProvider)tileImageProvider).PreprocessParameters as MultiChannelPreprocessParameters;
                foreach (ChannelParameters channel in preprocessParameters.Channels)
                {
                    // CameraScale / CameraPixelMax recovers the full scale used by
                    // CreatePreprocessParameters. CameraScale 4095 with CameraPixelMax 4095/65535
                    // gives 65535, so PixelMax 2000/65535 rounds back to 2000. With the fallback
                    // values from CreatePyramidFromDisc (255 and 1.0) the scale is 255.
                    double scale = channel.CameraScale / channel.CameraPixelMax;
                    ChannelDefinition channelDefinition = new ChannelDefinition()
                    {
                        Guid = channel.Guid,
                        DisplayName = channel.Name,
                        DisplayOrder = channel.DisplayOrder,
                        IsAdditive = channel.IsAdditive,
                        InvertIntensity = channel.IsInverted,
                        IsVisible = channel.IsVisible,
                        IntensityColor = channel.Color,
                        DisplayColor = channel.Color,
                        Opacity = channel.Opacity,
                        UserMinPixelIntensity = (ushort)Math.Round(channel.PixelMin * scale),
                        UserMaxPixelIntensity = (ushort)Math.Round(channel.PixelMax * scale),
                        Gamma = channel.Gamma,
                        ZeroIsTransparent = channel.ZeroIsTransparent,
                        SaturationWarningEnabled = channel.SaturationWarningEnabled,
                    };

                    foreach (var colorMap in channel.ColorMaps)
                    {
                        var projectColorMap = new Rendario.Applications.Perseus.Project.ColorMap();
                        projectColorMap.Color = colorMap.Color;
                        projectColorMap.IsSolid = colorMap.IsSolid;
                        projectColorMap.UserMinPixelIntensity = colorMap.UserMinPixelIntensity;
                        projectColorMap.UserMaxPixelIntensity = colorMap.UserMaxPixelIntensity;
                        channelDefinition.ColorMaps.Add(projectColorMap);
                    }

                    foreach (var kvp in channel.Metadata)
                    {
                        channelDefinition.SetMetadata(kvp.Key, kvp.Value);
                    }

                    layer.ChannelDefinitions.Add(channelDefinition);
                }
            }
            else
            {
                double maxValue;
                if (tileImageProvider.Format.BitsPerPixel == 16)
                {
                    maxValue = ushort.MaxValue;
                }
                else
                {
                    maxValue = byte.MaxValue;
                }

                while (layer.ChannelDefinitions.Count > 0)
                {
                    histogramService.UnregisterHistogram(layer.ChannelDefinitions[0].Guid);
                    layer.ChannelDefinitions.RemoveAt(0); //Remove all channels, since the channels as defined by the pyramid parameter files are not used
                }
                while (layer.ChannelGroups.Count > 0)
                    layer.ChannelGroups.RemoveAt(0);
                ChannelDefinition channelDefinition = new ChannelDefinition()
                {
                    Guid = layer.Guid,
                    DisplayName = string.Empty,
                    DisplayOrder = 0,
                    IsAdditive = false,
                    IsVisible = true,
                    IntensityColor = Colors.White,
                    Opacity = 1.0,
                    UserMinPixelIntensity = 0,
                    UserMaxPixelIntensity = (ushort)maxValue
                };
                IHistogram histogram = histogramService.GetOrCreateHistogram(channelDefinition.Guid);
                histogram.MinPixelIntensity = 0;
                histogram.MaxPixelIntensity = (ushort)maxValue;
                layer.ChannelDefinitions.Add(channelDefinition);
            }
        }

        /// <summary>
        /// Creates a service connection through the services manager with the stitch manager's
        /// command-line arguments and pings it once. A failed ping throws TypeLoadException, which
        /// each caller's catch block handles as a failed job.
        /// </summary>
        private static ImagePyramidServiceClient.IImagePyramidServiceProxy CreateImagePyramidService(string projectLocation, string logNameSpec, IMapsServicesManager mapsServicesManager)
        {
            var stitchParameters = new StitchManager.StitchParameters();
            var proxy = new ImagePyramidServiceClient.ImagePyramidServiceProxy(mapsServicesManager.CreateRendarioService(DispatcherInterfaces.RendarioService.PyramidService, stitchParameters.CmdArguments));
            var ping = proxy.Outbound.Ping();
            if (!ping)
                throw new System.TypeLoadException("Image pyramid service cannot ping");
            return proxy;
        }
        #endregion
    }
}
