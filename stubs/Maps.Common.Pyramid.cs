// Stand-in for Maps.Common.Pyramid, the MAPS image pyramid engine. The engine renders, caches and
// stores tiles; it is not rebuilt. This one keeps a pyramid's geometry and its tile provider, writes
// and reads the pyramid's definition file (location/data/ImagePyramid.xml) and the display
// parameters of a multi-channel pyramid (location/PreprocessParameters.xml), deletes a pyramid's
// data folder, and reports the areas drawn or changed. It renders no tiles, and its tile caches hold none.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Xml.Linq;
using Maps.Common.Various;
using Rendario.Types;
using Point = System.Drawing.Point;
using Rectangle = System.Drawing.Rectangle;
using Size = System.Drawing.Size;

namespace Maps.Common.Pyramid
{
    public class DetailCacheUpdatedEventArgs : EventArgs
    {
        public DetailCacheUpdatedEventArgs(Rectangle imageRectangle)
        {
            ImageRectangle = imageRectangle;
        }

        public Rectangle ImageRectangle { get; private set; }
    }

    public class ImagePyramid : IDisposable
    {
        public const string DefaultTilePathTemplate = @"l_{l}\c_{c}\tile_{r}.tif";
        internal const string DefinitionFileName = "ImagePyramid.xml";
        private const int DefaultStep = 2;

        private readonly TileImageProvider tileImageProvider;

        public ImagePyramid(Size tileSize, Point imagePos, Size imageSize, ITileImageProvider tileImageProvider)
            : this(tileSize, imagePos, imageSize, DefaultStep, tileImageProvider)
        {
        }

        public ImagePyramid(Size tileSize, Point imagePos, Size imageSize, int step, ITileImageProvider tileImageProvider)
            : this(tileSize, imagePos, imageSize, step, CountLevels(tileSize, imagePos, imageSize, step), tileImageProvider)
        {
        }

        public ImagePyramid(Size tileSize, Point imagePos, Size imageSize, int step, int levels, ITileImageProvider tileImageProvider)
        {
            TileSize = tileSize;
            ImagePos = imagePos;
            ImageSize = imageSize;
            Step = step;
            Levels = levels;
            this.tileImageProvider = (TileImageProvider)tileImageProvider;
        }

        public Size TileSize { get; private set; }
        public Point ImagePos { get; private set; }
        public Size ImageSize { get; private set; }
        public int Step { get; private set; }
        public int Levels { get; private set; }
        public SizeLength PhysicalSize { get; set; }
        public SizeLength PixelSize { get; set; }

        public PixelFormat PixelFormat
        {
            get { return tileImageProvider.Format; }
        }

        public event EventHandler<DetailCacheUpdatedEventArgs> DetailCacheUpdated;

        /// <summary>Levels down to the one whose image fits in one tile.</summary>
        private static int CountLevels(Size tileSize, Point imagePos, Size imageSize, int step)
        {
            int levels = 1;
            int width = imagePos.X + imageSize.Width;
            int height = imagePos.Y + imageSize.Height;
            while (step > 1 && (width > tileSize.Width || height > tileSize.Height))
            {
                width = (width + step - 1) / step;
                height = (height + step - 1) / step;
                levels++;
            }
            return levels;
        }

        public void SetPreprocessParameters(MultiChannelPreprocessParameters preprocessParameters)
        {
            tileImageProvider.PreprocessParameters = preprocessParameters;
        }

        /// <summary>Grows the image by the given extents, which the pyramid service then fills.</summary>
        public void PrepareToInflate(int left, int up, int right, int down)
        {
            ImageSize = new Size(ImageSize.Width + left + right, ImageSize.Height + up + down);
        }

        public void Delete(bool deleteFiles)
        {
            if (deleteFiles && Directory.Exists(tileImageProvider.DataPath))
                Directory.Delete(tileImageProvider.DataPath, true);
        }

        public void ImageChanged(Rectangle rect)
        {
            var multiChannelProvider = tileImageProvider as MultiChannelTileImageProvider;
            if (multiChannelProvider != null)
                multiChannelProvider.UpdateDiskPixelFormat();
            OnDetailCacheUpdated(rect);
        }

        public void DrawImage(BitmapSource image, Rectangle rect)
        {
            OnDetailCacheUpdated(rect);
        }

        private void OnDetailCacheUpdated(Rectangle rect)
        {
            if (DetailCacheUpdated != null) DetailCacheUpdated(this, new DetailCacheUpdatedEventArgs(rect));
        }

        public void WriteDefinitionFiles(string location)
        {
            string dataPath = Path.Combine(location, "data");
            Directory.CreateDirectory(dataPath);
            var root = new XElement("ImagePyramid",
                new XAttribute("FilePathTemplate", tileImageProvider.FilePathTemplate),
                new XAttribute("TileWidth", TileSize.Width),
                new XAttribute("TileHeight", TileSize.Height),
                new XAttribute("Step", Step),
                new XAttribute("Levels", Levels),
                new XAttribute("ImageX", ImagePos.X),
                new XAttribute("ImageY", ImagePos.Y),
                new XAttribute("ImageWidth", ImageSize.Width),
                new XAttribute("ImageHeight", ImageSize.Height),
                new XAttribute("PixelFormat", PixelFormat),
                WriteSize("PixelSize", PixelSize),
                WriteSize("PhysicalSize", PhysicalSize));
            root.Save(Path.Combine(dataPath, DefinitionFileName));
        }

        /// <summary>
        /// Reads the definition file in location/data, or else in location/0/data; null when there is neither.
        /// </summary>
        public static PyramidParameters ReadDefinitionFile(string location)
        {
            string path = Path.Combine(location, "data", DefinitionFileName);
            if (!File.Exists(path))
                path = Path.Combine(location, "0", "data", DefinitionFileName);
            if (!File.Exists(path))
                return null;

            XElement root = XElement.Load(path);
            return new PyramidParameters
            {
                FilePathTemplate = (string)root.Attribute("FilePathTemplate"),
                TileSize = new Size((int)root.Attribute("TileWidth"), (int)root.Attribute("TileHeight")),
                Step = (int)root.Attribute("Step"),
                Levels = (int)root.Attribute("Levels"),
                ImagePos = new Point((int)root.Attribute("ImageX"), (int)root.Attribute("ImageY")),
                ImageSize = new Size((int)root.Attribute("ImageWidth"), (int)root.Attribute("ImageHeight")),
                PixelFormat = (PixelFormat)typeof(PixelFormats).GetProperty((string)root.Attribute("PixelFormat")).GetValue(null, null),
                PixelSize = ReadSize(root.Element("PixelSize")),
                PhysicalSize = ReadSize(root.Element("PhysicalSize")),
                Channels = 1
            };
        }

        internal static XElement WriteSize(string name, SizeLength size)
        {
            if (size == null)
                return null;
            return new XElement(name, new XAttribute("Width", size.Width.RawValue), new XAttribute("Height", size.Height.RawValue));
        }

        private static SizeLength ReadSize(XElement element)
        {
            if (element == null)
                return null;
            return new SizeLength(new Length((double)element.Attribute("Width")), new Length((double)element.Attribute("Height")));
        }

        public void Dispose()
        {
            DetailCacheUpdated = null;
        }

        public class PyramidParameters
        {
            public string FilePathTemplate { get; set; }
            public Size TileSize { get; set; }
            public int Step { get; set; }
            public int Levels { get; set; }
            public Point ImagePos { get; set; }
            public Size ImageSize { get; set; }
            public PixelFormat PixelFormat { get; set; }
            public SizeLength PixelSize { get; set; }
            public SizeLength PhysicalSize { get; set; }
            public int Channels { get; set; }
            public bool IsMultiChannel { get; set; }
        }
    }

    public interface ITileImageProvider
    {
        MultiChannelPreprocessParameters PreprocessParameters { get; set; }
        PixelFormat Format { get; }
    }

    /// <summary>
    /// Keeps where a pyramid's tiles are and how they are named, sized and cached.
    /// </summary>
    public abstract class TileImageProvider : ITileImageProvider
    {
        protected TileImageProvider(string dataPath, Size tileSize, string filePathTemplate, TileBitmapCache cache, bool keepTopmostTile, PixelFormat format)
        {
            DataPath = dataPath;
            TileSize = tileSize;
            FilePathTemplate = filePathTemplate;
            Cache = cache;
            KeepTopmostTile = keepTopmostTile;
            Format = format;
        }

        public string DataPath { get; private set; }
        public Size TileSize { get; private set; }
        public string FilePathTemplate { get; private set; }
        public TileBitmapCache Cache { get; private set; }
        public bool KeepTopmostTile { get; private set; }
        public PixelFormat Format { get; set; }
        public MultiChannelPreprocessParameters PreprocessParameters { get; set; }
    }

    public class PerseusTileImageProvider : TileImageProvider, IDisposable
    {
        public PerseusTileImageProvider(string dataPath, Size tileSize, string filePathTemplate, TileBitmapCache cache, bool keepTopmostTile)
            : this(dataPath, tileSize, filePathTemplate, cache, keepTopmostTile, PixelFormats.Bgra32)
        {
        }

        protected PerseusTileImageProvider(string dataPath, Size tileSize, string filePathTemplate, TileBitmapCache cache, bool keepTopmostTile, PixelFormat format)
            : base(dataPath, tileSize, filePathTemplate, cache, keepTopmostTile, format)
        {
        }

        public void Dispose()
        {
            // The stand-in loads no tiles, so it holds nothing to release.
        }
    }

    public class TransparentGray16TileImageProvider : PerseusTileImageProvider
    {
        public TransparentGray16TileImageProvider(string dataPath, Size tileSize, string filePathTemplate, TileBitmapCache cache, bool keepTopmostTile)
            : base(dataPath, tileSize, filePathTemplate, cache, keepTopmostTile, PixelFormats.Gray16)
        {
        }
    }

    public class TransparentGrayscaleTileImageProvider : PerseusTileImageProvider
    {
        public TransparentGrayscaleTileImageProvider(string dataPath, Size tileSize, string filePathTemplate, TileBitmapCache cache, bool keepTopmostTile)
            : base(dataPath, tileSize, filePathTemplate, cache, keepTopmostTile, PixelFormats.Gray8)
        {
        }
    }

    public class Gray16TileImageProvider : TileImageProvider
    {
        public Gray16TileImageProvider(string dataPath, Size tileSize, string filePathTemplate, TileBitmapCache cache, bool keepTopmostTile)
            : base(dataPath, tileSize, filePathTemplate, cache, keepTopmostTile, PixelFormats.Gray16)
        {
        }
    }

    public class GrayscaleTileImageProvider : TileImageProvider
    {
        public GrayscaleTileImageProvider(string dataPath, Size tileSize, string filePathTemplate, TileBitmapCache cache, bool keepTopmostTile)
            : base(dataPath, tileSize, filePathTemplate, cache, keepTopmostTile, PixelFormats.Gray8)
        {
        }
    }

    /// <summary>
    /// A provider whose tiles are computed from tiles stored on disk in another format.
    /// </summary>
    public abstract class ComputedTileImageProvider : TileImageProvider
    {
        protected ComputedTileImageProvider(string dataPath, Size tileSize, string filePathTemplate, TileBitmapCache cache, bool keepTopmostTile, PixelFormat format)
            : base(dataPath, tileSize, filePathTemplate, cache, keepTopmostTile, format)
        {
        }

        public abstract PixelFormat DiskPixelFormat { get; }
    }

    /// <summary>
    /// Composes the channel pyramids in the subfolders of a pyramid folder (named by pyramidFolderNameFormat
    /// from time frame, z plane and channel) into colour tiles.
    /// </summary>
    public class MultiChannelTileImageProvider : ComputedTileImageProvider
    {
        private readonly string pyramidLocation;
        private readonly string pyramidFolderNameFormat;
        private PixelFormat diskPixelFormat;

        public MultiChannelTileImageProvider(int channels, string pyramidLocation, string dataFolder, Size tileSize, string filePathTemplate, TileBitmapCache cache8, TileBitmapCache cache32, TileBitmapCache compoundCache, string pyramidFolderNameFormat, bool keepTopmostTile)
            : base(Path.Combine(pyramidLocation, dataFolder), tileSize, filePathTemplate, compoundCache, keepTopmostTile, PixelFormats.Bgra32)
        {
            Channels = channels;
            this.pyramidLocation = pyramidLocation;
            this.pyramidFolderNameFormat = pyramidFolderNameFormat;
            diskPixelFormat = ReadDiskPixelFormat();
        }

        public event EventHandler DiskPixelFormatChanged;

        public int Channels { get; private set; }
        public int CurrentZPlane { get; set; }
        public int CurrentTimeFrame { get; set; }
        public int NumZPlanes { get; set; }
        public int NumTimeFrames { get; set; }
        public bool PermitShadersOnUIThread { get; set; }

        public override PixelFormat DiskPixelFormat
        {
            get { return diskPixelFormat; }
        }

        internal void UpdateDiskPixelFormat()
        {
            PixelFormat format = ReadDiskPixelFormat();
            if (format != diskPixelFormat)
            {
                diskPixelFormat = format;
                if (DiskPixelFormatChanged != null) DiskPixelFormatChanged(this, EventArgs.Empty);
            }
        }

        /// <summary>The format recorded in the first channel's definition file.</summary>
        private PixelFormat ReadDiskPixelFormat()
        {
            ImagePyramid.PyramidParameters parameters = ImagePyramid.ReadDefinitionFile(Path.Combine(pyramidLocation, string.Format(pyramidFolderNameFormat, 0, 0, 0)))
                ?? ImagePyramid.ReadDefinitionFile(pyramidLocation);
            return parameters != null ? parameters.PixelFormat : PixelFormats.Default;
        }
    }

    public class TileBitmapCache
    {
        protected TileBitmapCache()
        {
        }

        public TileBitmapCache(int tileWidth, int tileHeight, System.Drawing.Imaging.PixelFormat format)
        {
        }

        public TileBitmapCache(int tileWidth, int tileHeight, System.Drawing.Imaging.PixelFormat format, long capacityBytes)
        {
        }

        public void AllocateFullCapacity()
        {
            // The stand-in renders no tiles, so it caches none.
        }

        public void InvalidateAll()
        {
            // The stand-in renders no tiles, so it caches none.
        }
    }

    public class PerseusBitmapCache : TileBitmapCache, IDisposable
    {
        public PerseusBitmapCache(long capacityBytes)
        {
        }

        public void Dispose()
        {
        }
    }

    public class ChannelParameters
    {
        public ChannelParameters()
        {
            Metadata = new Dictionary<string, string>();
            ColorMaps = new List<ColorMap>();
        }

        public Guid Guid { get; set; }
        public string Name { get; set; }
        public bool IsVisible { get; set; }
        public int DisplayOrder { get; set; }
        public bool IsAdditive { get; set; }
        public bool IsInverted { get; set; }
        public double Gamma { get; set; }
        public bool ZeroIsTransparent { get; set; }
        public bool SaturationWarningEnabled { get; set; }
        public Color Color { get; set; }
        public double Opacity { get; set; }
        public double PixelMax { get; set; }
        public double PixelMin { get; set; }
        public double ComputedPixelMax { get; set; }
        public double ComputedPixelMin { get; set; }
        public double CameraPixelMax { get; set; }
        public double CameraScale { get; set; }
        public string LookupTableName { get; set; }
        public IDictionary<string, string> Metadata { get; private set; }
        public IList<ColorMap> ColorMaps { get; private set; }

        internal XElement ToXml()
        {
            return new XElement("ChannelParameters",
                new XAttribute("Guid", Guid),
                new XAttribute("Name", Name ?? string.Empty),
                new XAttribute("IsVisible", IsVisible),
                new XAttribute("DisplayOrder", DisplayOrder),
                new XAttribute("IsAdditive", IsAdditive),
                new XAttribute("IsInverted", IsInverted),
                new XAttribute("Gamma", Gamma),
                new XAttribute("ZeroIsTransparent", ZeroIsTransparent),
                new XAttribute("SaturationWarningEnabled", SaturationWarningEnabled),
                new XAttribute("Color", Color),
                new XAttribute("Opacity", Opacity),
                new XAttribute("PixelMax", PixelMax),
                new XAttribute("PixelMin", PixelMin),
                new XAttribute("ComputedPixelMax", ComputedPixelMax),
                new XAttribute("ComputedPixelMin", ComputedPixelMin),
                new XAttribute("CameraPixelMax", CameraPixelMax),
                new XAttribute("CameraScale", CameraScale),
                LookupTableName != null ? new XAttribute("LookupTableName", LookupTableName) : null,
                Metadata.Select(item => new XElement("Metadata", new XAttribute("Key", item.Key), new XAttribute("Value", item.Value))),
                ColorMaps.Select(colorMap => new XElement("ColorMap",
                    new XAttribute("Color", colorMap.Color),
                    new XAttribute("IsSolid", colorMap.IsSolid),
                    new XAttribute("UserMinPixelIntensity", colorMap.UserMinPixelIntensity),
                    new XAttribute("UserMaxPixelIntensity", colorMap.UserMaxPixelIntensity))));
        }

        internal void ReadXml(XElement element)
        {
            Guid = (Guid)element.Attribute("Guid");
            Name = (string)element.Attribute("Name");
            IsVisible = (bool)element.Attribute("IsVisible");
            DisplayOrder = (int)element.Attribute("DisplayOrder");
            IsAdditive = (bool)element.Attribute("IsAdditive");
            IsInverted = (bool)element.Attribute("IsInverted");
            Gamma = (double)element.Attribute("Gamma");
            ZeroIsTransparent = (bool)element.Attribute("ZeroIsTransparent");
            SaturationWarningEnabled = (bool)element.Attribute("SaturationWarningEnabled");
            Color = (Color)ColorConverter.ConvertFromString((string)element.Attribute("Color"));
            Opacity = (double)element.Attribute("Opacity");
            PixelMax = (double)element.Attribute("PixelMax");
            PixelMin = (double)element.Attribute("PixelMin");
            ComputedPixelMax = (double)element.Attribute("ComputedPixelMax");
            ComputedPixelMin = (double)element.Attribute("ComputedPixelMin");
            CameraPixelMax = (double)element.Attribute("CameraPixelMax");
            CameraScale = (double)element.Attribute("CameraScale");
            LookupTableName = (string)element.Attribute("LookupTableName");
            foreach (XElement item in element.Elements("Metadata"))
            {
                Metadata[(string)item.Attribute("Key")] = (string)item.Attribute("Value");
            }
            foreach (XElement colorMap in element.Elements("ColorMap"))
            {
                ColorMaps.Add(new ColorMap
                {
                    Color = (Color)ColorConverter.ConvertFromString((string)colorMap.Attribute("Color")),
                    IsSolid = (bool)colorMap.Attribute("IsSolid"),
                    UserMinPixelIntensity = (ushort)(int)colorMap.Attribute("UserMinPixelIntensity"),
                    UserMaxPixelIntensity = (ushort)(int)colorMap.Attribute("UserMaxPixelIntensity")
                });
            }
        }
    }

    /// <summary>
    /// The display parameters of each channel of a multi-channel pyramid.
    /// </summary>
    public class MultiChannelPreprocessParameters
    {
        private const string FileName = "PreprocessParameters.xml";

        public MultiChannelPreprocessParameters(int channelCount)
        {
            Channels = new List<ChannelParameters>();
            for (int i = 0; i < channelCount; i++)
            {
                Channels.Add(new ChannelParameters());
            }
            AdditiveAlpha = 1.0;
        }

        public IList<ChannelParameters> Channels { get; private set; }
        public double AdditiveAlpha { get; set; }

        public void WriteToFile(string location)
        {
            Directory.CreateDirectory(location);
            var root = new XElement("MultiChannelPreprocessParameters", new XAttribute("AdditiveAlpha", AdditiveAlpha));
            foreach (ChannelParameters channel in Channels)
            {
                root.Add(channel.ToXml());
            }
            root.Save(Path.Combine(location, FileName));
        }

        public static MultiChannelPreprocessParameters ReadFromFile(string location)
        {
            string path = Path.Combine(location, FileName);
            if (!File.Exists(path))
                return null;

            XElement root = XElement.Load(path);
            List<XElement> channels = root.Elements("ChannelParameters").ToList();
            var result = new MultiChannelPreprocessParameters(channels.Count) { AdditiveAlpha = (double)root.Attribute("AdditiveAlpha") };
            for (int i = 0; i < channels.Count; i++)
            {
                result.Channels[i].ReadXml(channels[i]);
            }
            return result;
        }
    }
}
