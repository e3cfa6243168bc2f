/*
 * Converts a layer's large image into an on-disk image pyramid and writes a one-channel parameters
 * file for it. RunInternal picks a pyramid pixel format from the source bit depth and creates the
 * pyramid. It then copies the source tile by tile with CopyBits, full tiles first and partial
 * tiles along the right and bottom edges, re-encoding data whenever the source and destination
 * differ. Progress is the number of copied tiles over the expected count, reported through the two
 * count properties. Cancellation surfaces as an exception from CopyBits; any exception is logged
 * and stored, and the pyramid folder is deleted.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Media;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Project;
using Maps.Common.LargeImage;
using Maps.Common.Pyramid;
using Maps.Common.Various;
using System.Drawing;
using System.Drawing.Imaging;
using Maps.Common.Utils;

namespace Rendario.Applications.Perseus.ImagePyramidManager
{
    public class ImagePyramidCreator_LargeImage : BackgroundProcess, IImagePyramidCreator
    {
        
        LargeImageLayer layer;

        string pyramidLocation;
        public string PyramidLocation { get { return pyramidLocation; } }
        string fullPyramidLocation;
        public string FullPyramidLocation { get { return fullPyramidLocation; } }
        string paramsLocation;
        public string ParamsLocation { get { return paramsLocation; } }

        /// <summary>
        /// The expected tile count includes one extra row and one extra column for edge remainders.
        /// Setting a new value reports progress.
        /// </summary>
        int numAllTiles;
        int NumAllTiles
        {
            get
            {
                return numAllTiles;
            }

            set
            {
                if (numAllTiles != value)
                {
                    numAllTiles = value;
                    UpdateProgress();
                }
            }
        }
        int numCreatedTiles = 0;
        int NumCreatedTiles
        {
            get
            {
                return numCreatedTiles;
            }

            set
            {
                if (numCreatedTiles != value)
                {
                    numCreatedTiles = value;
                    UpdateProgress();
                }
            }
        }


        /// <summary>
        /// Transparent black marks a channel with no colour set, and it is replaced by white below.
        /// </summary>
        readonly System.Windows.Media.Color emptyColor = System.Windows.Media.Color.FromArgb(0, 0, 0, 0);    //transparent black

        public ImagePyramidCreator_LargeImage(LargeImageLayer layer, string pyramidLocation, string paramsLocation)
        {
            this.layer = layer;
            this.pyramidLocation = pyramidLocation;
            fullPyramidLocation = Path.GetFullPath(pyramidLocation);
            this.paramsLocation = paramsLocation;
        }


        private void UpdateProgress()
        {
            // Guarded so progress is never divided by zero before the total is known.
            if (NumAllTiles > 0)
                OnProgressChanged(100f * NumCreatedTiles / NumAllTiles);
        }



        private void CopyBits(ILargeImage srcImage, ILargeImage dstImage, Rectangle areaToCopy)
        {
            // Cancellation becomes an exception, so the tile loops stop at once and the catch in
            // RunInternal removes the partial pyramid.
            if (Cancelled)
                throw new Exception("Cancelled by user");
            var rawImage = srcImage.GetImageData(areaToCopy);
            // Recoding happens only when the encoding or bit depth differs. The original buffer is
            // disposed once it has been replaced.
            if (rawImage.Descriptor.Encoding != dstImage.Encoding || rawImage.Descriptor.Bits != dstImage.BitDepth)
            {
                var tempRawImage = ImageUtilities.Recode(rawImage, dstImage.Encoding, dstImage.BitDepth);
                rawImage.Dispose();
                rawImage = tempRawImage;
            }
            dstImage.SetImageData(areaToCopy.X, areaToCopy.Y, rawImage);
            rawImage.Dispose();
        }


        protected override void RunInternal()
        {
            try
            {
                //Use the original image position to get the tiles.
                ILargeImage largeImage = layer.LargeImage;
                System.Drawing.Imaging.PixelFormat pixelFormat;
                // 8, 16 and 32 bits map to the indexed, greyscale and ARGB formats, and any other
                // depth falls back to 32-bit ARGB.
                switch (largeImage.BitDepth)
                {
                    case 8:
                        pixelFormat = System.Drawing.Imaging.PixelFormat.Format8bppIndexed;
                        break;
                    case 16:
                        pixelFormat = System.Drawing.Imaging.PixelFormat.Format16bppGrayScale;
                        break;
                    case 32:
                        pixelFormat = System.Drawing.Imaging.PixelFormat.Format32bppArgb;
                        break;
                    default:
                        pixelFormat = System.Drawing.Imaging.PixelFormat.Format32bppArgb;
                        break;
                }
                using (var largePyramidImage = LargePyramidImage.Create(new Size((int)largeImage.Width, (int)largeImage.Height), pyramidLocation, pixelFormat, 5242880L))
                {
                    var pyramid = (ImagePyramid)largePyramidImage.GetUnderlyingObject();
                    var tileSize = pyramid.TileSize;
                    // These are counts of whole tiles; remainders are handled after each row and
                    // after the last full row. For example, a 2500 by 1100 image with 1024 tiles
                    // gives 2 columns, 1 row and a NumAllTiles of 6.
                    int numRows = (int)largeImage.Height / tileSize.Height;     //index
                    int numCols = (int)largeImage.Width / tileSize.Width;
                    NumAllTiles = (numRows + 1) * (numCols + 1);
                    NumCreatedTiles = 0;

                    int rowStart = 0;
                    int col, colStart;
                    int rowEnd = 0;
                    // rowStart counts rows, while rowEnd is the pixel y of the current row.
                    while (rowStart < numRows)
                    {
                        col = 0;
                        colStart = 0;
                        while (col < numCols)
                        {
                            CopyBits(largeImage, largePyramidImage, new Rectangle(colStart, rowEnd, tileSize.Width, tileSize.Height));
                            NumCreatedTiles++;
                            OnProgressChanged(100f * NumCreatedTiles / NumAllTiles);
                            col++;
                            colStart += tileSize.Width;
                        }

                        //last tile in each row
                        int leftOvers = ((int)largeImage.Width % tileSize.Width);
                        if (leftOvers > 0)
                        {
                            CopyBits(largeImage, largePyramidImage, new Rectangle(colStart, rowEnd, leftOvers, tileSize.Height));
                        }
                        NumCreatedTiles++;
                        OnProgressChanged(100f * NumCreatedTiles / NumAllTiles);
                        rowStart++;
                        rowEnd += tileSize.Height;
                    }

                    //little bit left over at the bottom
                    int bottomLeftOvers = (int)largeImage.Height % tileSize.Height;
                    if (bottomLeftOvers > 0)
                    {
                        col = 0;
                        colStart = 0;
                        //first tile in each row
                        while (col < numCols)
                        {
                            CopyBits(largeImage, largePyramidImage, new Rectangle(colStart, rowEnd, tileSize.Width, bottomLeftOvers));
                            NumCreatedTiles++;
                            OnProgressChanged(100f * NumCreatedTiles / NumAllTiles);
                            col++;
                            colStart += tileSize.Width;
                        }

                        //last tile in the bottom row
                        int leftOvers = ((int)largeImage.Width % tileSize.Width);
                        if (leftOvers > 0)
                        {
                            CopyBits(largeImage, largePyramidImage, new Rectangle(colStart, rowEnd, leftOvers, bottomLeftOvers));
                        }
                        // In the 2500 by 1100 example, this brings NumCreatedTiles to 6, which
                        // matches NumAllTiles.
                        NumCreatedTiles++;
                        OnProgressChanged(100f * NumCreatedTiles / NumAllTiles);
                    }
                    var imagePyramid = (ImagePyramid)largePyramidImage.GetUnderlyingObject();

                    // Pyramid parameters are written to pyramidLocation, while the channel
                    // parameters go to paramsLocation.
                    PerseusImagePyramidManager.WritePyramidParameters(pyramidLocation, imagePyramid);

                    //Create Parameter file
                    MultiChannelPreprocessParameters multiChannelParameters = new MultiChannelPreprocessParameters(1);

                    // Only the first channel definition is used.
                    ChannelDefinition channelDefinition = layer.ChannelDefinitions[0];
                    ChannelParameters channel = (ChannelParameters)multiChannelParameters.Channels[0];
                    channel.Guid = channelDefinition.Guid;
                    channel.Name = channelDefinition.DisplayName;

                    if (channelDefinition.GroupGuid != Guid.Empty) //sanity check
                    {
                        // First throws if no group has that Guid. The exception lands in the catch
                        // below, which deletes the pyramid.
                        ChannelGroup channelGroup = layer.ChannelGroups.First(g => g.Guid == channelDefinition.GroupGuid);
                        // The channel is visible only if both its group and the channel itself are
                        // visible.
                        channel.IsVisible = channelGroup.IsVisible && channelDefinition.IsVisible;
                        // Metadata from channel group
                        foreach (var metadataItem in channelGroup.MetaData)
                        {
                            // Group metadata is copied under keys prefixed with ChannelGroup/.
                            channel.Metadata["ChannelGroup/" + metadataItem.Key] = metadataItem.Value;
                        }
                    }
                    else
                    {
                        channel.IsVisible = channelDefinition.IsVisible;
                    }

                    channel.DisplayOrder = channelDefinition.DisplayOrder;
                    channel.IsAdditive = channelDefinition.IsAdditive;
                    channel.IsInverted = channelDefinition.InvertIntensity;
                    channel.Gamma = channelDefinition.Gamma;
                    channel.ZeroIsTransparent = channelDefinition.ZeroIsTransparent;
                    channel.SaturationWarningEnabled = channelDefinition.SaturationWarningEnabled;

                    // This sets defualt color not set.  This code isn't robust, as a color maap can 
                    // overwrite it, so this funcitonality should probably be done elsewhere.
                    var color = channelDefinition.IntensityColor;
                    if (color == this.emptyColor)
                    {
                        color = System.Windows.Media.Colors.White;
                    }
                    channel.Color = color;

                    channel.Opacity = channelDefinition.Opacity;

                    // Display limits are set to the full normalised range 0 to 1. CameraScale
                    // becomes 65535 for 16-bit pyramids and 255 otherwise.
                    ushort maxValue;
                    if (imagePyramid.PixelFormat.BitsPerPixel == 16)
                    {
                        maxValue = ushort.MaxValue;
                    }
                    else
                    {
                        maxValue = byte.MaxValue;
                    }
                    channel.PixelMax = 1;
                    channel.PixelMin = 0;
                    channel.ComputedPixelMax = 1;
                    channel.ComputedPixelMin = 0;
                    channel.CameraPixelMax = 1;
                    channel.CameraScale = maxValue;

                    multiChannelParameters.WriteToFile(paramsLocation);
                }
            }
            catch (Exception ex)
            {
                Properties.Log.Error("Exception thrown during LargeImage save to HDView", ex);
                Exception = ex;
                try
                {
                    // Cleanup failures are only logged, so Exception keeps the first error.
                    if (Directory.Exists(FullPyramidLocation))
                        Directory.Delete(FullPyramidLocation, true);
                }
                catch (Exception exDelete)
                {
                    Properties.Log.Error("Exception thrown during LargeImage save to HDView", exDelete);
                }
            }
        }
    }
}
