/*
 * Builds on-disk image pyramids from an ImageFileHelper source, one sub-pyramid per channel, time
 * frame and z plane, and records display parameters for each channel. For each selected series,
 * RunInternal normalises the pixel format and resets the histogram ranges. DrawCurrentSeries then
 * walks channels, time frames and z planes; for each plane it creates a tile provider and an
 * ImagePyramid, draws every image part through the import matrix and feeds the channel's histogram
 * calculator. After each channel it fills that channel's ChannelParameters from the histogram and
 * registers the histogram with the histogram service. The parameters file is written at the end
 * unless the run was cancelled, and on cancellation or any exception the whole pyramid folder is
 * deleted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Project;
using Maps.Common.ImageAnalysis;
using Maps.Common.PerseusBase.Settings;
using Maps.Common.Pyramid;
using Maps.Common.Services;
using Maps.Common.Utils;
using Maps.Common.Various;
using System.Drawing;
using System.Windows.Media.Imaging;
using Rendario.Types;
using Rendario.Common.Quantities;
using Point = System.Drawing.Point;
using Size = System.Drawing.Size;

namespace Rendario.Applications.Perseus.ImagePyramidManager
{
    /// <summary>
    /// ImagePyramidCreator is used to fully create a pyramid from an image
    /// </summary>
    public class ImagePyramidCreator_Image : BackgroundProcess, IImagePyramidCreator
    {
        /// <summary>
        /// Looked up from MapsServices on every access rather than cached.
        /// </summary>
        private IHistogramService histogramService
        {
            get
            {
                return MapsServices.GetService<IHistogramService>();
            }
        }

        private IImagePyramidManager imagePyramidManager
        {
            get
            {
                return MapsServices.GetService<IImagePyramidManager>();
            }
        }

        /// <summary>
        /// Tile size shared by every tile provider and pyramid this creator builds.
        /// </summary>
        private readonly Size tileSize = new Size(1024, 1024);
        ImagePyramidLayer layer;

        private ImageFileHelper imageFileHelper;

        /// <summary>
        /// Applied both to every image part and to the image dimensions when sizing each pyramid.
        /// </summary>
        private Matrix importMatrix;

        string pyramidLocation;
        public string PyramidLocation { get { return pyramidLocation; } }
        string fullPyramidLocation;
        /// <summary>
        /// Null or empty means only the helper's current series is drawn. More than one id,
        /// together with a known physical width, turns on multi-image layer placement.
        /// </summary>
        readonly IList<int> seriesIds;
        public string FullPyramidLocation { get { return fullPyramidLocation; } }

        /// <summary>
        /// Indexed by channel. Each histogram is bound to the calculator at the same index, which
        /// accumulates pixel counts into it across all planes and series.
        /// </summary>
        Histogram[] histograms;
        ImageHistogramCalculator[] histogramCalculators;
        IHistogramSettings histogramSettings;


        /// <summary>
        /// If the caller supplies this, only the computed min/max values are updated. Otherwise
        /// RunInternal creates it and fills it fully for each channel.
        /// </summary>
        MultiChannelPreprocessParameters multiChannelParameters;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="imageFileHelper"></param>
        /// <param name="layer"></param>
        /// <param name="pyramidLocation"></param>
        /// <param name="histogramSettings"></param>
        /// <param name="importMatrix">clockwise rotate transformation</param>
        public ImagePyramidCreator_Image(ImageFileHelper imageFileHelper, ImagePyramidLayer layer, string pyramidLocation, IHistogramSettings histogramSettings, Matrix importMatrix, MultiChannelPreprocessParameters multiChannelParameters, IList<int> seriesIds = null)
        {
            this.layer = layer;
            this.seriesIds = seriesIds;
            this.imageFileHelper = imageFileHelper;
            this.importMatrix = importMatrix;

            this.pyramidLocation = pyramidLocation;
            fullPyramidLocation = Path.GetFullPath(pyramidLocation);

            //one histogram and one histogram calculator per channel
            histograms = new Histogram[imageFileHelper.NumChannels];
            histogramCalculators = new ImageHistogramCalculator[imageFileHelper.NumChannels];
            
            this.histogramSettings = histogramSettings;
            this.multiChannelParameters = multiChannelParameters;

            for (int k = 0; k < imageFileHelper.NumChannels; k++)
            {
                if (imageFileHelper.PixelFormat == PixelFormats.Gray16)
                {
                    // The upper bound follows the camera bit depth when it is known; for example,
                    // 12 bits gives 2^12 - 1 = 4095. Without a known depth the bound is 65535.
                    histograms[k] = Histogram.Create16Bit(
                        imageFileHelper.CameraRangeBits.HasValue ? 
                            (ushort) (Math.Pow(2, imageFileHelper.CameraRangeBits.Value) - 1) 
                            : ushort.MaxValue); 
                }
                else
                {
                    histograms[k] = Histogram.Create8Bit(byte.MaxValue);
                }
                histogramCalculators[k] = new ImageHistogramCalculator();
                // Binds the calculator to its histogram, so AddBitmapBuffer in DrawCurrentSeries
                // updates histograms[k].
                histogramCalculators[k].Initialize(histograms[k]);
            }
        }


        #region Utility Methods

        /// <summary>
        /// Transforms a rect into a bounding rect after a transformation
        /// </summary>
        /// <param name="matrix"></param>
        /// <param name="rect"></param>
        /// <param name="size"></param>
        /// <returns></returns>
        private Rectangle Transform(Matrix matrix, Rectangle rect, Size size)
        {

            // Only the top-left and bottom-right corners are mapped, and the result is the
            // axis-aligned box between them.
            System.Windows.Point[] points = new System.Windows.Point[] { new System.Windows.Point(rect.Left, rect.Top), new System.Windows.Point(rect.Right, rect.Bottom) };
            matrix.Transform(points);

            //Min x,y, Max x,y
            int x1, y1, x2, y2;

            // Each axis is sorted so x1,y1 hold the minimum and x2,y2 the maximum, because a
            // rotation can swap or mirror the corners.
            if (points[0].X < points[1].X)
            {
                x1 = (int)Math.Round(points[0].X);
                x2 = (int)Math.Round(points[1].X);
            }
            else
            {
                x2 = (int)Math.Round(points[0].X);
                x1 = (int)Math.Round(points[1].X);
            }
            if (points[0].Y < points[1].Y)
            {
                y1 = (int)Math.Round(points[0].Y);
                y2 = (int)Math.Round(points[1].Y);
            }
            else
            {
                y2 = (int)Math.Round(points[0].Y);
                y1 = (int)Math.Round(points[1].Y);
            }

            // These should handle the rotation/transformation correctly, not sure this is the
            // case when one of the dimensions is much larger than the other. ------------------
            int width = x2 - x1;
            int height = y2 - y1;

            // Negative minimums are shifted by the image size so the rectangle falls inside the
            // transformed image. For example, x from -50 to 0 with size.Width 50 gives x1 = 0 and
            // width 50.
            if (x1 < 0)
                x1 += size.Width;
            if (y1 < 0)
                y1 += size.Height;
            // ----------------------------------------------------------------------------------

            return new Rectangle(x1, y1, width, height);
        }

        /// <summary>
        /// Draws the given bitmap into the pyramid, while applying transformations
        /// </summary>
        /// <param name="bitmapSource">The image to draw</param>
        /// <param name="areaToCopy">The subsection of the image to draw in the source image coordinates</param>
        /// <param name="offset">An offset translation specifying where the corresponding image should be drawn in the pyramid, in source coordinates</param>
        /// <param name="sourceImageSize">The original size of the source image it may have come from, before splitting</param>
        private void DrawToPyramid(ImagePyramid pyramid, BitmapSource bitmapSource, Rectangle areaToCopy, Point offset, Size sourceImageSize)
        {
            // The whole bitmap is transformed by the import matrix, while areaToCopy is mapped
            // separately to find its destination.
            TransformedBitmap srcRgbImage = new TransformedBitmap(bitmapSource, new MatrixTransform(importMatrix));
            Rectangle transformedRect = Transform(importMatrix, areaToCopy, sourceImageSize);
            // Moves the part into pyramid coordinates. The offset is non-zero only for multi-image
            // layers.
            transformedRect.Offset(offset);
            // If the destination overruns the pyramid, width and height are clipped to the pyramid
            // edge and the bitmap is cropped from its top-left to match. For example, pyramid
            // width 1000, X 900 and width 101 give Right 1001 and a clipped width of 100.
            if (transformedRect.Right > pyramid.ImageSize.Width || transformedRect.Bottom > pyramid.ImageSize.Height)
            {
                // Some images are slightly off in width/height and this will cause the acquisition to fail.
                // Make the source image 1 pixel smaller on the offending edge.
                //
                // I really dont understand why these are different, is it because the image portion is in camera coords?
                int width = transformedRect.Right > pyramid.ImageSize.Width ? pyramid.ImageSize.Width - transformedRect.X : transformedRect.Width;
                int height = transformedRect.Bottom > pyramid.ImageSize.Height ? pyramid.ImageSize.Height - transformedRect.Y : transformedRect.Height;

                var cropped = new CroppedBitmap(srcRgbImage, new Int32Rect(0, 0, width, height));
                pyramid.DrawImage(cropped, new Rectangle(transformedRect.X, transformedRect.Y, width, height));
            }
            else
            {
                //it's quite possible to optimize this if the rectangle is exactly on a tile boundary (and the transform is simple scaling)
                //because then the dest pyramid tiles can be wrapped around the bitmaps instead of copying the data
                pyramid.DrawImage(srcRgbImage, new Rectangle(transformedRect.X, transformedRect.Y, transformedRect.Width, transformedRect.Height));

            }
        }

        # endregion

        /// <summary>
        /// Main implementation for creating all the image pyramids
        /// </summary>
        protected override void RunInternal()
        {
            // Declared here so the progress lambda captures them and DrawCurrentSeries updates
            // them by ref. The helper's ProgressChanged events then report the plane currently
            // being read.
            int channel = 0;
            int zPlane = 0;
            int timeFrame = 0;

            EventHandler imageFileHelperProgressChanged = (o, e) => UpdateProgress(channel, zPlane, timeFrame);

            try
            {
                imageFileHelper.ProgressChanged += imageFileHelperProgressChanged;
                // An empty location skips all drawing, but the cancellation check below still
                // runs.
                if (FullPyramidLocation.Length > 0)
                {
                    using (var tileImageProviderCache = new PerseusBitmapCache(16777216))
                    {
                        var histogramsPath = Path.Combine(FullPyramidLocation, "histograms");
                        try
                        {
                            if (!Directory.Exists(histogramsPath))
                                Directory.CreateDirectory(histogramsPath);
                        }
                        catch (Exception e)
                        {
                            Properties.Log.Error("Error creating directory for histograms", e);
                            // Rethrown into the outer catch, which stores the exception and
                            // deletes the pyramid folder.
                            throw;
                        }
                        bool fillMultiChannelParameters = false;
                        // A caller-supplied parameter set is kept and only its computed range is
                        // refreshed. A newly created set is filled completely for each channel.
                        if (multiChannelParameters == null)
                        {
                            multiChannelParameters = new MultiChannelPreprocessParameters(imageFileHelper.NumChannels);
                            fillMultiChannelParameters = true;
                        }
                        if (seriesIds == null || seriesIds.Count == 0)
                        {
                            PixelFormat pixelFormat = GetPixelFormatAndVerifyHistogramRange(imageFileHelper);
                            DrawCurrentSeries(ref channel, ref zPlane, ref timeFrame, pixelFormat, tileImageProviderCache, histogramsPath, fillMultiChannelParameters);
                        }
                        else
                        {
                            // Every series draws into the same sub-pyramid folders, because folder
                            // names depend only on time frame, z plane and channel. Every series
                            // also adds to the same histograms.
                            foreach (var seriesId in seriesIds)
                            {
                                imageFileHelper.CurrentSeries = seriesId;
                                PixelFormat pixelFormat = GetPixelFormatAndVerifyHistogramRange(imageFileHelper);
                                DrawCurrentSeries(ref channel, ref zPlane, ref timeFrame, pixelFormat, tileImageProviderCache, histogramsPath, fillMultiChannelParameters);
                            }
                        }
                        // The parameters file is written only for a run that was not cancelled.
                        if (!Cancelled)
                        {
                            multiChannelParameters.WriteToFile(FullPyramidLocation);
                        }
                    }
                }

                //cancelled...clean up
                if (Cancelled)
                {
                    DeletePyramidFolder();
                }
            }
            catch (Exception e)
            {
                Properties.Log.Error("Exception thrown during image save to HDView", e);
                // Stored instead of rethrown, so callers learn of the failure through Exception.
                Exception = e;
                //1) "Data on the disk is not recognized" error if we don't delete the folder!!!!
                //2) No need to add time detection as it won't be solved since the whole folder is deleted.
                DeletePyramidFolder();
            }
            finally
            {
                // Runs on success, cancellation and failure, so the lambda never stays attached to
                // the helper.
                imageFileHelper.ProgressChanged -= imageFileHelperProgressChanged;
            }
        }

        private void DeletePyramidFolder()
        {
            try
            {
                if (Directory.Exists(FullPyramidLocation))
                {
                    // The recursive delete removes every sub-pyramid, the histograms folder and
                    // the parameters file. Failures are only logged, so the error that triggered
                    // the cleanup stays visible.
                    Directory.Delete(FullPyramidLocation, true);
                }
            }
            catch (Exception exDelete)
            {
                Properties.Log.Error("Exception thrown while trying to delete pyramid", exDelete);
            }

        }

        private PixelFormat GetPixelFormatAndVerifyHistogramRange(ImageFileHelper imageFileHelper)
        {
            PixelFormat pixelFormat = imageFileHelper.PixelFormat;

            //Unsupported formats are stored as Bgra32
            if (pixelFormat != PixelFormats.Gray16 && pixelFormat != PixelFormats.Gray8 && pixelFormat != PixelFormats.Indexed8)
            {
                pixelFormat = PixelFormats.Bgra32;
            }

            // Reset for each series because each series may have its own format. Gray16 uses the
            // camera range, as the constructor does; every other format uses 0 to 255.
            ushort minValue, maxValue;
            if (pixelFormat == PixelFormats.Gray16)
            {
                minValue = 0;
                maxValue = imageFileHelper.CameraRangeBits.HasValue ?
                    (ushort)(Math.Pow(2, imageFileHelper.CameraRangeBits.Value) - 1)
                    : ushort.MaxValue;
            }
            else
            {
                minValue = 0;
                maxValue = byte.MaxValue;
            }
            for (int k = 0; k < imageFileHelper.NumChannels; k++)
            {
                histograms[k].MinPixelIntensity = minValue;
                histograms[k].MaxPixelIntensity = maxValue;
            }
            return pixelFormat;
        }

        private void DrawCurrentSeries(ref int channel, ref int zPlane, ref int timeFrame, PixelFormat pixelFormat, PerseusBitmapCache tileImageProviderCache, string histogramsPath, bool fillMultiChannelParameters)
        {
            // Overwritten by the bit depth of each pyramid drawn. It stays at 8, or keeps the
            // previous channel's value, when no plane is drawn.
            int cameraBitsPerPixel = 8;
            // Multi-image placement needs the image's physical width and more than one series id.
            // When both are present, the pyramid is sized to the layer and each series is offset
            // within it.
            bool isMultiImageLayer = imageFileHelper.Width.HasValue && (seriesIds != null && seriesIds.Count > 1); 
            for (channel = 0; channel < imageFileHelper.NumChannels; channel++)
            { 
                if (Cancelled)
                    break;
                imageFileHelper.CurrentChannel = channel;
                for (timeFrame = 0; timeFrame < imageFileHelper.NumTimeFrames; timeFrame++)
                {
                    if (Cancelled)
                        break;
                    for (zPlane = 0; zPlane < imageFileHelper.NumZPlanes; zPlane++)
                    {
                        if (Cancelled)
                            break;
                        // The helper's position must be set before GetImageParts so that the parts
                        // come from this plane.
                        imageFileHelper.CurrentZPlane = zPlane;
                        imageFileHelper.CurrentTimeFrame = timeFrame;
                        string subPyramidFolderName = imagePyramidManager.GetPyramidFolderName(timeFrame, zPlane, channel);
                        string subPyramidFullPath = Path.Combine(FullPyramidLocation, subPyramidFolderName);
                        
                        using (var tileImageProvider = CreateTileImageProvider(pixelFormat, tileImageProviderCache, subPyramidFullPath, isMultiImageLayer))
                        {
                            // The imported image size is the absolute transformed extent. For
                            // example, a 90 degree rotation of 2000 by 1000 gives 1000 by 2000.
                            Vector srcVector = new Vector(imageFileHelper.PixelWidth, imageFileHelper.PixelHeight);
                            Vector dstVector = importMatrix.Transform(srcVector);
                            Size imageSize = new Size((int)Math.Round(Math.Abs(dstVector.X)), (int)Math.Round(Math.Abs(dstVector.Y)));
                            Point offset = new Point();

                            Size pyramidSize = imageSize;
                            if (isMultiImageLayer)
                            {
                                // Scale is physical width per pixel, and the pyramid then covers
                                // the layer's whole field at that scale.
                                double scale = imageFileHelper.Width.Value.Meters / imageFileHelper.PixelWidth;
                                pyramidSize = new Size((int)Math.Round(Math.Abs(layer.HorizontalFieldWidth.RawValue / scale)), (int)Math.Round(Math.Abs(layer.VerticalFieldWidth.RawValue / scale)));
                                // The offset is the image's left edge minus the layer's left edge,
                                // converted to pixels. For example, scale 0.001, image origin X 2
                                // and width 1, against stage X 0 and field width 10, gives (1.5 -
                                // (-5)) / 0.001 = 6500.
                                offset.X = (int)Math.Round((imageFileHelper.Origin.Value.X.Value.Meters - imageFileHelper.Width.Value.Meters / 2 - (layer.StagePosition.X.Value - layer.HorizontalFieldWidth.RawValue / 2)) / scale);
                                // Y compares top edges, taken as origin plus half the height. The
                                // sign is flipped, so a higher stage Y gives a smaller row offset.
                                offset.Y = -(int)Math.Round((imageFileHelper.Origin.Value.Y.Value.Meters + imageFileHelper.Height.Value.Meters / 2 - (layer.StagePosition.Y.Value + layer.VerticalFieldWidth.RawValue / 2)) / scale);
                            }
                            using (ImagePyramid pyramid = new ImagePyramid(tileSize, Point.Empty, pyramidSize, tileImageProvider))
                            {
                                // Parameters are written before drawing, and again after all parts
                                // have been drawn if the run was not cancelled.
                                PerseusImagePyramidManager.WritePyramidParameters(subPyramidFullPath, pyramid);

                                foreach (ImageFileHelper.ImagePart imagePart in imageFileHelper.GetImageParts())
                                {
                                    if (Cancelled)
                                        break;
                                    // imageSize rather than pyramidSize is passed, so Transform
                                    // wraps negative coordinates within the single image.
                                    DrawToPyramid(pyramid, imagePart.ImageBuffer.ToBitmapSource(), imagePart.Rect, offset, imageSize);

                                    // Only non-null buffers feed the histogram.
                                    if (imagePart.ImageBuffer != null)
                                    {
                                        histogramCalculators[channel].AddBitmapBuffer(imagePart.ImageBuffer);
                                    }
                                }
                                if (!Cancelled)
                                {
                                    PerseusImagePyramidManager.WritePyramidParameters(subPyramidFullPath, pyramid);
                                }
                                // Read from the pyramid, whose format comes from the tile
                                // provider. A value of 16 selects the camera scale below.
                                cameraBitsPerPixel = pyramid.PixelFormat.BitsPerPixel;
                            }
                        }
                        
                        UpdateProgress(channel, zPlane, timeFrame);
                    } //zPlane
                } //timeFrame

                // Leaving here avoids recording parameters for a partly drawn channel.
                if (Cancelled)
                    break;

                // Runs once per channel for each series, so with several series, later passes
                // update the same entry from the accumulated histogram.
                ChannelParameters channelParams = (ChannelParameters)multiChannelParameters.Channels[channel];

                if (fillMultiChannelParameters)
                {
                    channelParams.Guid = Guid.NewGuid();
                    if (imageFileHelper.ChannelNames != null)
                    {
                        channelParams.Name = imageFileHelper.ChannelNames[channel];
                    }
                    channelParams.IsVisible = true;
                    channelParams.IsInverted = false;
                    channelParams.Gamma = 1;
                    channelParams.Opacity = 1;
                    ushort cameraScale;
                    bool isCameraBits = true;
                    // 16-bit pyramids normalise by the camera range; for example, 12 bits gives
                    // 4095, and a histogram max of 2048 gives a ComputedPixelMax of about 0.5.
                    // Other depths use 255.
                    if (cameraBitsPerPixel == 16)
                    {
                        cameraScale = (imageFileHelper.CameraRangeBits != null ? (ushort)(Math.Pow(2, imageFileHelper.CameraRangeBits.Value) - 1) : ushort.MaxValue);
                    }
                    else
                    {
                        cameraScale = byte.MaxValue;
                        isCameraBits = false;
                    }
                    channelParams.ComputedPixelMax = ((double)histograms[channel].PixelMax) / cameraScale;
                    channelParams.ComputedPixelMin = ((double)histograms[channel].PixelMin) / cameraScale;
                    // For camera-range data, the display limits drop the configured black and
                    // white tail percentages. 8-bit data uses the plain min and max.
                    if (isCameraBits)
                    {
                        channelParams.PixelMin = ((double)histograms[channel].GetPixelMin(histogramSettings.BlackTailPercent)) / cameraScale;
                        channelParams.PixelMax = ((double)histograms[channel].GetPixelMax(histogramSettings.WhiteTailPercent, histogramSettings.BlackTailPercent)) / cameraScale;
                    }
                    else
                    {
                        channelParams.PixelMin = ((double)histograms[channel].PixelMin) / cameraScale;
                        channelParams.PixelMax = ((double)histograms[channel].PixelMax) / cameraScale;
                    }
                    channelParams.CameraPixelMax = 1.0;
                    channelParams.CameraScale = cameraScale;
                    // Zero pixels are marked transparent only for multi-image layers, which
                    // matches the transparent tile providers chosen for them.
                    channelParams.ZeroIsTransparent = isMultiImageLayer;
                }
                else
                {
                    // Caller-supplied parameters keep their own scale and display limits; only the
                    // computed range is refreshed.
                    channelParams.ComputedPixelMax = histograms[channel].PixelMax / channelParams.CameraScale;
                    channelParams.ComputedPixelMin = histograms[channel].PixelMin / channelParams.CameraScale;
                }

                // The colour is taken from the source on both paths, replacing any value the
                // caller supplied.
                channelParams.Color = imageFileHelper.ChannelColors[channel];

                //Additive if not White.
                channelParams.IsAdditive = channelParams.Color != Colors.White;

                // Registered under the channel Guid, which is newly generated on the fill path and
                // taken from the supplied parameters otherwise.
                histogramService.RegisterHistogram(channelParams.Guid, histograms[channel]);
            } //channel
        }

        private PerseusTileImageProvider CreateTileImageProvider(PixelFormat pixelFormat, PerseusBitmapCache tileImageProviderCache, string subPyramidFullPath, bool isMultiImageLayer)
        {
            // Multi-image layers use transparent providers for Gray16 and Gray8. Other formats,
            // and single images, use the plain provider. Every provider stores its tiles under a
            // data subfolder.
            if (isMultiImageLayer && pixelFormat == PixelFormats.Gray16)
            {
                return new TransparentGray16TileImageProvider(Path.Combine(subPyramidFullPath, "data"), tileSize, ImagePyramid.DefaultTilePathTemplate, tileImageProviderCache, false) { Format = pixelFormat };
            }
            if (isMultiImageLayer && pixelFormat == PixelFormats.Gray8)
            {
                return new TransparentGrayscaleTileImageProvider(Path.Combine(subPyramidFullPath, "data"), tileSize, ImagePyramid.DefaultTilePathTemplate, tileImageProviderCache, false) { Format = pixelFormat };
            }

            return new PerseusTileImageProvider(Path.Combine(subPyramidFullPath, "data"), tileSize, ImagePyramid.DefaultTilePathTemplate, tileImageProviderCache, false) { Format = pixelFormat };
        }

        /// <summary>
        /// Progress is nested: each level adds its own index and divides by its count. For example,
        /// helper progress 0.5, z plane 1 of 2, time frame 0 of 1 and channel 1 of 3 gives
        /// (0.5+1)/2 = 0.75, then 0.75, then (0.75+1)/3 ≈ 0.58, reported as about 58 percent.
        /// </summary>
        private void UpdateProgress(int channel, int zPlane, int timeFrame)
        {
            //progress over all z planes, time frames and channels
            double progress = (imageFileHelper.Progress + zPlane) / imageFileHelper.NumZPlanes;
            progress = (progress + timeFrame) / imageFileHelper.NumTimeFrames;
            progress = (progress + channel) / imageFileHelper.NumChannels;
            OnProgressChanged((float)(100 * progress));
        }

        /// <summary>
        /// The creator owns the helper passed to its constructor and disposes it here.
        /// </summary>
        protected override void OnDisposeManaged() 
        {
            if (this.imageFileHelper != null)
            {
                this.imageFileHelper.Dispose();
            }
            base.OnDisposeManaged();
        }
    }
}
