// Stand-in for the Perseus project model (the host): a project's layer groups and layers, their
// channels, the tiles of a tile layer with the images recorded for them, and the event data the
// layers and the project watcher report with. Plain data; the layers raise their events when the
// host changes them.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;
using System.Linq;
using Maps.Common.LargeImage;
using Maps.Common.TilingMath;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Types;
using Point = System.Drawing.Point;
using Rectangle = System.Drawing.Rectangle;
using Size = System.Drawing.Size;

namespace Rendario.Applications.Perseus.Project
{
    public interface ILayer
    {
        Guid Guid { get; }
    }

    public interface IVisibleLayer : ILayer
    {
    }

    public interface IMultiChannelVisibleLayer : IVisibleLayer
    {
        ObservableCollection<ChannelDefinition> ChannelDefinitions { get; }
        ObservableCollection<ChannelGroup> ChannelGroups { get; }
        double? AdditiveOpacity { get; }
    }

    public interface ILayerGroup : ILayer
    {
        IList<ILayer> Layers { get; }
    }

    public class LayerGroup : ILayerGroup
    {
        public LayerGroup()
        {
            Guid = Guid.NewGuid();
            Layers = new List<ILayer>();
        }

        public Guid Guid { get; private set; }
        public IList<ILayer> Layers { get; private set; }
    }

    public abstract class MultiChannelVisibleLayer : IMultiChannelVisibleLayer, INotifyPropertyChanged
    {
        private ObservableCollection<ChannelDefinition> channelDefinitions;
        private double? additiveOpacity;

        protected MultiChannelVisibleLayer()
        {
            Guid = Guid.NewGuid();
            ChannelGroups = new ObservableCollection<ChannelGroup>();
            ChannelGroups.CollectionChanged += (sender, e) => OnPropertyChanged("ChannelGroups");
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public Guid Guid { get; private set; }
        public string DisplayName { get; set; }
        public string MetaDataLocation { get; set; }
        public ObservableCollection<ChannelGroup> ChannelGroups { get; private set; }

        /// <summary>
        /// Made when first asked for: a channel definition holds WPF colours, so a layer that made it
        /// at once could not be made where PresentationCore is missing (see README).
        /// </summary>
        public ObservableCollection<ChannelDefinition> ChannelDefinitions
        {
            get
            {
                if (channelDefinitions == null)
                {
                    channelDefinitions = new ObservableCollection<ChannelDefinition>();
                    channelDefinitions.CollectionChanged += ChannelDefinitions_CollectionChanged;
                }
                return channelDefinitions;
            }
        }

        public double? AdditiveOpacity
        {
            get { return additiveOpacity; }
            set
            {
                additiveOpacity = value;
                OnPropertyChanged("AdditiveOpacity");
            }
        }

        protected virtual void ChannelDefinitions_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            OnPropertyChanged("ChannelDefinitions");
        }

        protected void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    public abstract class ImageLayerBase : MultiChannelVisibleLayer
    {
        /// <summary>The layer's folder, relative to the project folder.</summary>
        public string ProjectFileSystemPath { get; set; }
    }

    public class ImageLayer : ImageLayerBase
    {
    }

    public class LargeImageLayer : ImageLayerBase
    {
        public ILargeImage LargeImage { get; set; }
    }

    public class ImagePyramidLayer : ImageLayerBase
    {
        private int currentPlane;
        private int currentTimeFrame;

        public Length HorizontalFieldWidth { get; set; }
        public Length VerticalFieldWidth { get; set; }
        public PointLength StagePosition { get; set; }
        public int NumPlanes { get; set; }
        public int NumTimeFrames { get; set; }
        public bool PyramidAsSource { get; set; }

        public int CurrentPlane
        {
            get { return currentPlane; }
            set
            {
                currentPlane = value;
                OnPropertyChanged("CurrentPlane");
            }
        }

        public int CurrentTimeFrame
        {
            get { return currentTimeFrame; }
            set
            {
                currentTimeFrame = value;
                OnPropertyChanged("CurrentTimeFrame");
            }
        }
    }

    /// <summary>
    /// A grid of tiles acquired on the stage, Columns by Rows, each tile an image per channel, plane and time frame.
    /// </summary>
    public class TileLayer : MultiChannelVisibleLayer
    {
        private int displayPlane;

        public TileLayer(uint columns, uint rows)
        {
            Tiles = new TileData[0, 0];
            Resize(columns, rows, false, false);
            Planes = 1;
            TimeFrames = 1;
            PreviewTileLayer = new LayerGroup();
        }

        public event EventHandler<TileImageChangedEventArgs> TileImageChanged;
        public event EventHandler<TileLayerResetEventArgs> LayerIsToReset;
        public event EventHandler DisplayPlaneChanged;
        public event NotifyCollectionChangedEventHandler ChannelsChanged;

        public uint Columns { get; private set; }
        public uint Rows { get; private set; }
        public TileData[,] Tiles { get; private set; }
        public System.Windows.Media.PixelFormat PixelFormat { get; set; }
        public Size ScanResolution { get; set; }
        public Length TileHfw { get; set; }
        public Length TileVfw { get; set; }
        public Percentage OverlapHorizontal { get; set; }
        public Percentage OverlapVertical { get; set; }
        public int FirstPlaneIndex { get; set; }
        public int Planes { get; set; }
        public int TimeFrames { get; set; }
        public ILayerGroup PreviewTileLayer { get; private set; }

        /// <summary>From the left of the first column's tiles to the right of the last column's.</summary>
        public Length TotalHfw
        {
            get
            {
                StagePositioning positioning = CreateStagePositioning();
                return positioning.GetTileArea_IgnoreScanRotation(0, Columns - 1).Right - positioning.GetTileArea_IgnoreScanRotation(0, 0).Left;
            }
        }

        /// <summary>From the bottom of the first row's tiles to the top of the last row's (Y points up).</summary>
        public Length TotalVfw
        {
            get
            {
                StagePositioning positioning = CreateStagePositioning();
                return positioning.GetTileArea_IgnoreScanRotation(0, 0).Bottom - positioning.GetTileArea_IgnoreScanRotation(Rows - 1, 0).Top;
            }
        }

        public int DisplayPlane
        {
            get { return displayPlane; }
            set
            {
                if (displayPlane != value)
                {
                    displayPlane = value;
                    if (DisplayPlaneChanged != null) DisplayPlaneChanged(this, EventArgs.Empty);
                }
            }
        }

        public bool HasAcquiredTiles
        {
            get { return Tiles.Cast<TileData>().Any(tile => tile.Acquired); }
        }

        public StagePositioning CreateStagePositioning()
        {
            return new StagePositioning(TileHfw, TileVfw, OverlapHorizontal, OverlapVertical);
        }

        public Point FindTileIndex(TileData tile)
        {
            for (int column = 0; column < Columns; column++)
            {
                for (int row = 0; row < Rows; row++)
                {
                    if (Tiles[column, row] == tile)
                        return new Point(column, row);
                }
            }
            return new Point(-1, -1);
        }

        /// <summary>The path of a tile image relative to the project folder; null without a file name.</summary>
        public string GetTilePathInProject(string fileName)
        {
            if (string.IsNullOrEmpty(fileName))
                return null;
            return Path.Combine(MetaDataLocation, fileName);
        }

        public string GetFullTileName(string projectLocation, string fileName)
        {
            return Path.Combine(projectLocation, GetTilePathInProject(fileName));
        }

        /// <summary>The host records a tile's image: the tile is acquired.</summary>
        public void RecordTileImage(int column, int row, int channel, int plane, int timeFrame, string fileName, Rectangle subRect)
        {
            TileData tile = Tiles[column, row];
            tile.RecordImage(channel, plane, timeFrame, fileName, subRect);
            tile.Acquired = true;
            if (TileImageChanged != null) TileImageChanged(this, new TileImageChangedEventArgs(column, row, channel, plane, timeFrame, fileName, subRect));
        }

        /// <summary>The host resets the layer: its tiles lose their images.</summary>
        public void Reset()
        {
            if (LayerIsToReset != null) LayerIsToReset(this, new TileLayerResetEventArgs());
            foreach (TileData tile in Tiles)
            {
                tile.Clear();
            }
        }

        /// <summary>
        /// The host grows the layer to columns by rows: its tiles keep their images, moved by the columns
        /// added on the left when left and by the rows added at the top when up; the new tiles are empty.
        /// </summary>
        public void Resize(uint columns, uint rows, bool left, bool up)
        {
            int addedLeft = left ? (int)(columns - Columns) : 0;
            int addedUp = up ? (int)(rows - Rows) : 0;
            var tiles = new TileData[columns, rows];
            foreach (TileData tile in Tiles)
            {
                tile.Column += addedLeft;
                tile.Row += addedUp;
                tiles[tile.Column, tile.Row] = tile;
            }
            for (int column = 0; column < columns; column++)
            {
                for (int row = 0; row < rows; row++)
                {
                    if (tiles[column, row] == null)
                        tiles[column, row] = new TileData(this, column, row);
                }
            }
            Columns = columns;
            Rows = rows;
            Tiles = tiles;
        }

        protected override void ChannelDefinitions_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (ChannelsChanged != null) ChannelsChanged(this, e);
            base.ChannelDefinitions_CollectionChanged(sender, e);
        }
    }

    public class TileData
    {
        private readonly Dictionary<Tuple<int, int, int>, Tuple<string, Rectangle>> images = new Dictionary<Tuple<int, int, int>, Tuple<string, Rectangle>>();

        public TileData(TileLayer tileLayer, int column, int row)
        {
            TileLayer = tileLayer;
            Column = column;
            Row = row;
        }

        public TileLayer TileLayer { get; private set; }
        public int Column { get; internal set; }
        public int Row { get; internal set; }
        public bool Acquired { get; set; }
        public bool Queued { get; set; }

        public string GetImageFilename(int channel, int plane, int timeFrame)
        {
            Tuple<string, Rectangle> image;
            return images.TryGetValue(Tuple.Create(channel, plane, timeFrame), out image) ? image.Item1 : null;
        }

        public Rectangle GetImageSubRect(int channel, int plane, int timeFrame)
        {
            Tuple<string, Rectangle> image;
            return images.TryGetValue(Tuple.Create(channel, plane, timeFrame), out image) ? image.Item2 : Rectangle.Empty;
        }

        internal void RecordImage(int channel, int plane, int timeFrame, string fileName, Rectangle subRect)
        {
            images[Tuple.Create(channel, plane, timeFrame)] = Tuple.Create(fileName, subRect);
        }

        internal void Clear()
        {
            images.Clear();
            Acquired = false;
        }
    }

    public class ChannelDefinition
    {
        private readonly Dictionary<string, string> metadata = new Dictionary<string, string>();

        public ChannelDefinition()
        {
            ColorMaps = new List<ColorMap>();
        }

        public Guid Guid { get; set; }
        public Guid GroupGuid { get; set; }
        public string DisplayName { get; set; }
        public bool IsVisible { get; set; }
        public int DisplayOrder { get; set; }
        public bool IsAdditive { get; set; }
        public bool InvertIntensity { get; set; }
        public double Gamma { get; set; }
        public bool ZeroIsTransparent { get; set; }
        public bool SourceZeroIsTransparent { get; set; }
        public bool SaturationWarningEnabled { get; set; }
        public System.Windows.Media.Color IntensityColor { get; set; }
        public System.Windows.Media.Color DisplayColor { get; set; }
        public double Opacity { get; set; }
        public ushort UserMinPixelIntensity { get; set; }
        public ushort UserMaxPixelIntensity { get; set; }
        public string LookupTableName { get; set; }
        public IList<ColorMap> ColorMaps { get; private set; }

        public IEnumerable<KeyValuePair<string, string>> Metadata
        {
            get { return metadata; }
        }

        public void SetMetadata(string key, string value)
        {
            metadata[key] = value;
        }
    }

    public class ChannelGroup
    {
        public ChannelGroup()
        {
            MetaData = new Dictionary<string, string>();
        }

        public Guid Guid { get; set; }
        public bool IsVisible { get; set; }
        public IDictionary<string, string> MetaData { get; private set; }
    }

    public class ColorMap
    {
        public System.Windows.Media.Color Color { get; set; }
        public bool IsSolid { get; set; }
        public ushort UserMinPixelIntensity { get; set; }
        public ushort UserMaxPixelIntensity { get; set; }
    }

    public class PerseusProject
    {
        public PerseusProject(string fileSystemLocation)
        {
            FileSystemLocation = fileSystemLocation;
            LayerGroups = new List<LayerGroup>();
            QueuedPyramidUpdates = new Queue<PyramidUpdateJob>();
        }

        public string FileSystemLocation { get; private set; }
        public IList<LayerGroup> LayerGroups { get; private set; }
        public Queue<PyramidUpdateJob> QueuedPyramidUpdates { get; private set; }

        /// <summary>The layers of type T: the project's layer groups, and with recursive all layers in them too.</summary>
        public IEnumerable<T> AllLayers<T>(bool recursive)
        {
            var result = new List<T>();
            AddLayers(LayerGroups.Cast<ILayer>(), recursive, result);
            return result;
        }

        private static void AddLayers<T>(IEnumerable<ILayer> layers, bool recursive, List<T> result)
        {
            foreach (ILayer layer in layers)
            {
                if (layer is T)
                    result.Add((T)layer);
                var layerGroup = layer as ILayerGroup;
                if (recursive && layerGroup != null)
                    AddLayers(layerGroup.Layers, true, result);
            }
        }

        public ILayer FindLayer(Guid guid)
        {
            return AllLayers<ILayer>(true).FirstOrDefault(layer => layer.Guid == guid);
        }
    }

    public class TileImageChangedEventArgs : EventArgs
    {
        public TileImageChangedEventArgs(int column, int row, int channel, int plane, int timeFrame, string newFilename, Rectangle newSubRect)
        {
            Column = column;
            Row = row;
            Channel = channel;
            Plane = plane;
            TimeFrame = timeFrame;
            NewFilename = newFilename;
            NewSubRect = newSubRect;
        }

        public int Column { get; private set; }
        public int Row { get; private set; }
        public int Channel { get; private set; }
        public int Plane { get; private set; }
        public int TimeFrame { get; private set; }
        public string NewFilename { get; private set; }
        public Rectangle NewSubRect { get; private set; }
    }

    public class TileLayerResetEventArgs : EventArgs
    {
    }

    public class TileLayerResizedEventArgs : EventArgs
    {
        public TileLayerResizedEventArgs(TileLayer tileLayer, uint oldColumns, uint oldRows, bool left, bool up, int nbTilesDeleted)
        {
            TileLayer = tileLayer;
            OldColumns = oldColumns;
            OldRows = oldRows;
            Left = left;
            Up = up;
            NbTilesDeleted = nbTilesDeleted;
        }

        public TileLayer TileLayer { get; private set; }
        public uint OldColumns { get; private set; }
        public uint OldRows { get; private set; }
        public bool Left { get; private set; }
        public bool Up { get; private set; }
        public int NbTilesDeleted { get; private set; }
    }

    public abstract class LayerEventArgs : EventArgs
    {
        protected LayerEventArgs(ILayer layer)
        {
            Layer = layer;
        }

        public ILayer Layer { get; private set; }
    }

    public class LayerAddedEventArgs : LayerEventArgs
    {
        public LayerAddedEventArgs(ILayer layer)
            : base(layer)
        {
        }
    }

    public class LayerRemovedEventArgs : LayerEventArgs
    {
        public LayerRemovedEventArgs(ILayer layer)
            : base(layer)
        {
        }
    }

    public class ProjectChangeEventArgs : EventArgs
    {
        public ProjectChangeEventArgs(PerseusProject oldProject, PerseusProject newProject)
        {
            OldProject = oldProject;
            NewProject = newProject;
        }

        public PerseusProject OldProject { get; private set; }
        public PerseusProject NewProject { get; private set; }
    }

    public class CurrentProjectChangedEventArgs : EventArgs
    {
    }
}
