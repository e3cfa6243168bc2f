/*
 * Estimates how much disk space an image pyramid will need for a tile layer, both for the scan
 * tiles already acquired and for those acquired plus queued. The constructor copies the layer's
 * geometry, channel count and relevant tiles into fields, so the layer is not read again later.
 * RunInternal, run as a background process, marks the base-level pyramid cells that each scan tile
 * covers in a bit grid. It then shrinks that grid level by level down to 1x1, counting occupied
 * cells at every level. Those counts are turned into bytes and multiplied by the channel count,
 * and the results are exposed through the space properties.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Media;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.ImagePyramidManager.Properties;
using Rendario.Applications.Perseus.Project;
using Maps.Common.Pyramid;
using Maps.Common.Various;

namespace Rendario.Applications.Perseus.ImagePyramidManager
{
    public class ImagePyramidSpaceCalculator : BackgroundProcess, IImagePyramidSpaceCalculator
    {
        /// <summary>
        /// Divisor applied to the per-tile byte size; with a value of 1 the whole tile counts as
        /// one fragment.
        /// </summary>
        private const int NumFragments = 1;
        private const int PyramidOverhead = 19951;   // This is the OverheadSize of the ImagePyramid used for the base layer, which is always a PhysicalLevel
        private const double OverheadCoefFilledArea = 1.314; // this coefficient reflects the fact that ImagePyramid files are not compressed for partially filled tiles, so we always allocate (TileWidth+2)x(TileHeight+2)
        private const double OverheadCoefEmptyArea = 0.026;  // this is for basically  an empty tile, we need  30 for file system overhead (obviously rough estimation), and the normal size of our XML image that we write there
        /// <summary>
        /// Bytes added once for every scan tile counted in a pass, whether or not its pyramid cells
        /// overlap another tile's.
        /// </summary>
        private const int LogsOverheadPerTile = 8000;

        #region Fields

        private IImagePyramidManager imagePyramidManager;
        private int pyramidTileSize;
        private int pyramidStep;
        private int imageFormatBpp = 1;
        /// <summary>
        /// Estimated bytes for one occupied pyramid cell; for a 256 pixel tile at 1 byte per pixel
        /// this is (long)(65536 * 1.314) = 86114.
        /// </summary>
        private long averageTileFilledFragmentSize;
        private long averageTileEmptyFragmentSize;
        private Size baseLevelSize;
        /// <summary>
        /// Width and height of the base level in pyramid cells; RunInternal temporarily overwrites
        /// it while walking up the levels and restores it at the end of each pass.
        /// </summary>
        private Size sizeInTiles;
        /// <summary>
        /// Pixel offset of the image inside the base level, added to every scan tile position when
        /// it is mapped to cells.
        /// </summary>
        private Point imagePos;
        private int scanResolutionWidth;
        private int scanResolutionHeight;
        private double tileOverlapHorizontal;
        private double tileOverlapVertical;
        private int numChannels;

        /// <summary>
        /// Snapshot of only the acquired or queued tiles of the layer; tiles in neither state never
        /// add to any estimate.
        /// </summary>
        private IList<Tile> tiles;
        #endregion // Fields

        #region Properties
        public long TotalSpace { get; private set; }
        public long AcquiredSpace { get; private set; }
        public long SpacePerChannel { get; private set; }
        #endregion // Properties

        #region Constructor/Destructor

        /// <param name="channelsToProcess">
        /// If this parameter is set to 'null' or not provided, all channels will be processed.
        /// </param>
        public ImagePyramidSpaceCalculator(IImagePyramidManager manager, TileLayer tileLayer, int pyramidTileSize, int pyramidStep, int? channelsToProcess)
        {
            // Bytes per pixel: 2 for 16-bit formats, 1 for everything else.
            imageFormatBpp = (tileLayer.PixelFormat.BitsPerPixel == 16) ? 2 : 1;
            imagePyramidManager = manager;
            TotalSpace = 0;
            AcquiredSpace = 0;
            this.pyramidTileSize = pyramidTileSize;
            this.pyramidStep = pyramidStep;
            averageTileFilledFragmentSize = (long)(pyramidTileSize * pyramidTileSize * imageFormatBpp / NumFragments * OverheadCoefFilledArea);
            // Integer pixel-byte count first, then scaled by the empty-area coefficient; 65536
            // bytes gives (long)(65536 * 0.026) = 1703.
            averageTileEmptyFragmentSize = (long)((pyramidTileSize * pyramidTileSize * imageFormatBpp / NumFragments) * OverheadCoefEmptyArea);

            scanResolutionWidth = tileLayer.ScanResolution.Width;
            scanResolutionHeight = tileLayer.ScanResolution.Height;
            // Overlap raw values are percentages; a raw value of 10 becomes 0.1 here.
            tileOverlapHorizontal = tileLayer.OverlapHorizontal.RawValue / 100.0;
            tileOverlapVertical = tileLayer.OverlapVertical.RawValue / 100.0;

            ImagePyramid imagePyramid = null;
            if (tileLayer.ChannelDefinitions.Count > 0)
            {
                // Only the first channel's existing pyramid is used to size the grid, on the
                // assumption that all channels share its geometry.
                imagePyramid = imagePyramidManager.Get(tileLayer.ChannelDefinitions[0].Guid);
            }

            if (imagePyramid != null)
            {
                // The base level spans from the origin to the far edge of the image, so the image
                // offset is included in the size.
                baseLevelSize = new Size(imagePyramid.ImagePos.X + imagePyramid.ImageSize.Width, imagePyramid.ImagePos.Y + imagePyramid.ImageSize.Height);
                sizeInTiles = new Size((int)Math.Ceiling(baseLevelSize.Width / (double)imagePyramid.TileSize.Width), (int)Math.Ceiling(baseLevelSize.Height / (double)imagePyramid.TileSize.Height));
                imagePos = imagePyramid.ImagePos;
            }
            else
            {
                // With no existing pyramid, the size is taken from the scan grid, e.g. 3 columns
                // of 1000 pixels give 3000.
                baseLevelSize = new Size((int)tileLayer.Columns * scanResolutionWidth, (int)tileLayer.Rows * scanResolutionHeight);

                if (tileOverlapHorizontal > 0 && tileLayer.Columns > 1)
                {
                    // Each of the Columns - 1 overlaps removes a share of a frame, e.g. 3000 - 2 *
                    // 1000 * 0.1 = 2800 pixels.
                    baseLevelSize.Width -= (int)((tileLayer.Columns - 1) * scanResolutionWidth * tileOverlapHorizontal);
                }
                if (tileOverlapVertical > 0 && tileLayer.Rows > 1)
                {
                    baseLevelSize.Height -= (int)((tileLayer.Rows - 1) * scanResolutionHeight * tileOverlapVertical);
                }

                // Rounded up so partial cells count, e.g. 2800 / 256 = 10.94 becomes 11 cells.
                sizeInTiles = new Size((int)Math.Ceiling((double)baseLevelSize.Width / pyramidTileSize), (int)Math.Ceiling((double)baseLevelSize.Height / pyramidTileSize));
                imagePos = Point.Empty;
            }

            // An explicit channel count overrides the layer's channel definitions, including a
            // value of 0, which makes the run produce nothing.
            numChannels = (channelsToProcess != null) ? channelsToProcess.GetValueOrDefault() : tileLayer.ChannelDefinitions.Count;

            tiles = new List<Tile>();
            foreach (var tile in tileLayer.Tiles)
            {
                if (tile.Acquired || tile.Queued)
                {
                    var newTile = new Tile(tile.Column, tile.Row, tile.Acquired);
                    tiles.Add(newTile);
                }
            }
        }
        #endregion // Constructor/Destructor

        /// <summary>
        /// Immutable copy of a layer tile's grid position and acquisition state, so the estimate
        /// does not depend on later changes to the layer.
        /// </summary>
        private class Tile
        {
            public Tile(int column, int row, bool acquired)
            {
                Column = column;
                Row = row;
                Acquired = acquired;
            }

            public int Column { get; private set; }
            public int Row { get; private set; }
            public bool Acquired { get; private set; }
        }

        protected override void RunInternal()
        {
            try
            {
                // With no channels the properties keep their initial zero values.
                if (numChannels == 0)
                {
                    return;
                }

                // One bit array per base-level row; the same arrays are reused for every coarser
                // level.
                bitRows = new BitArray[sizeInTiles.Height];    // array of bit arrays, one for each tile in y direction

                for (int i = 0; i < sizeInTiles.Height; i++)
                {
                    bitRows[i] = new BitArray(sizeInTiles.Width);
                }

                // Both passes rebuild the grid from scratch, so pass 0 yields AcquiredSpace and
                // pass 1 yields TotalSpace.
                for (int pass = 0; pass < 2; ++pass)    // two passes: 1st with only acquired tiles, 2nd with acquired and queued tiles
                {
                    long space = 0;

                    // prepare bit array marking filled squares in tile grid
                    for (int i = 0; i < sizeInTiles.Height; i++)
                    {
                        // Clears marks left by the previous pass, including any coarser-level bits
                        // written into the top-left cells.
                        bitRows[i].SetAll(false);
                    }

                    foreach (var tile in tiles)
                    {
                        if (!tile.Acquired && pass == 0)        // we are not running 2nd pass yet and this tile is not acquired - ignore it
                        {
                            continue;
                        }

                        space += LogsOverheadPerTile;        // we assume that each tile will have 1 (and only 1) corresponding log

                        // fill out bit array in tile area, which is marked filled
                        int startX = imagePos.X + tile.Column * scanResolutionWidth;
                        // Matches the overlap subtraction used for the base size; e.g. column 2
                        // with 1000 pixel frames and 0.1 overlap starts at 2000 - 200 = 1800.
                        if (tile.Column > 0)
                            startX -= (int)(tile.Column * scanResolutionWidth * tileOverlapHorizontal);
                        int endX = startX + scanResolutionWidth;

                        int startY = imagePos.Y + tile.Row * scanResolutionHeight;
                        if (tile.Row > 0)
                            startY -= (int)(tile.Row * scanResolutionHeight * tileOverlapVertical);
                        int endY = startY + scanResolutionHeight;

                        // The pixel span becomes a half-open range of cells; 1800 to 2800 with 256
                        // pixel cells gives floor(7.03) = 7 to ceil(10.94) = 11, so cells 7 to 10.
                        startX = (int)Math.Floor(startX / (double)pyramidTileSize);
                        endX = (int)Math.Min(Math.Ceiling(endX / (double)pyramidTileSize), sizeInTiles.Width);

                        startY = (int)Math.Floor(startY / (double)pyramidTileSize);
                        endY = (int)Math.Min(Math.Ceiling(endY / (double)pyramidTileSize), sizeInTiles.Height);

                        for (int i = startY; i < endY; i++)
                        {
                            // Guards against negative or out-of-grid indices that an image offset
                            // or rounding can produce.
                            if (i >= 0 && i < sizeInTiles.Height)
                            {
                                BitArray bitArray = bitRows[i];
                                for (int j = startX; j < endX; j++)
                                {
                                    if (j >= 0 && j < sizeInTiles.Width)
                                        bitArray.Set(j, true);
                                }
                            }
                        }
                    }

                    // count volume inside bit array for base level
                    int fullTilesCount = 0;
                    int emptyTilesCount = 0;
                    for (int ty = 0; ty < sizeInTiles.Height; ty++)
                    {
                        for (int tx = 0; tx < sizeInTiles.Width; tx++)
                        {
                            int sy = ty;
                            int sx = tx;
                            int ey = sy + 1;
                            int ex = sx + 1;
                            int num = 0;
                            // The window here is a single cell, so num is 0 or 1 and
                            // fullTilesCount counts occupied base cells.
                            for (int y = sy; y < ey; ++y)
                                for (int x = sx; x < ex; ++x)
                                    if (bitRows[y].Get(x))
                                        ++num;
                            fullTilesCount += num;
                            if (num > 0)
                                emptyTilesCount += 1 - num;
                        }
                    }

                    // create simple pyramid
                    Size prevSizeInTiles = sizeInTiles;

                    // Every level divides the size by pyramidStep, rounding up, until 1x1 remains;
                    // with a step of 2, 11x5 becomes 6x3, then 3x2, 2x1 and 1x1.
                    while (sizeInTiles.Width > 1 || sizeInTiles.Height > 1)
                    {
                        Size prev = sizeInTiles;

                        sizeInTiles = new Size((int)Math.Ceiling((double)sizeInTiles.Width / pyramidStep),
                            (int)Math.Ceiling((double)sizeInTiles.Height / pyramidStep));

                        for (int ty = 0; ty < sizeInTiles.Height; ty++)
                        {
                            for (int tx = 0; tx < sizeInTiles.Width; tx++)
                            {
                                int sy = ty * pyramidStep;
                                int sx = tx * pyramidStep;
                                // Edge blocks are clipped to the previous level's size, since a
                                // rounded-up level can cover fewer than pyramidStep source cells.
                                int ey = Math.Min(sy + pyramidStep, prev.Height);
                                int ex = Math.Min(sx + pyramidStep, prev.Width);

                                bool value = false;

                                // A coarse cell is occupied if any cell in its block is; the inner
                                // break and the outer !value check stop the scan at the first hit.
                                for (int y = sy; y < ey && !value; ++y)
                                    for (int x = sx; x < ex; ++x)
                                        if (bitRows[y].Get(x))
                                        {
                                            value = true;
                                            break;
                                        }

                                // Written in place: in row-major order with a step of 2 or more,
                                // every source cell is read before any later write can overwrite
                                // it.
                                bitRows[ty].Set(tx, value);
                            }
                        }

                        // count volume inside bit array
                        for (int ty = 0; ty < sizeInTiles.Height; ty++)
                        {
                            for (int tx = 0; tx < sizeInTiles.Width; tx++)
                            {
                                int sy = ty;
                                int sx = tx;
                                int ey = sy + 1;
                                int ex = sx + 1;
                                int num = 0;
                                for (int y = sy; y < ey; ++y)
                                    for (int x = sx; x < ex; ++x)
                                        if (bitRows[y].Get(x))
                                            ++num;
                                fullTilesCount += num;
                                if (num > 0)
                                    emptyTilesCount += 1 - num;
                            }
                        }
                    }
                    // Bits beyond this size in the reused arrays are ignored because all loops are
                    // bounded by sizeInTiles.
                    sizeInTiles = prevSizeInTiles;

                    // calculate ImagePyramid overhead on the disk
                    space += fullTilesCount * averageTileFilledFragmentSize + emptyTilesCount * averageTileEmptyFragmentSize;
                    // The fixed pyramid overhead is added only when at least one cell was counted,
                    // so an empty pass costs only its log overhead.
                    if (fullTilesCount > 0 || emptyTilesCount > 0) // if at least one tile exists
                    {
                        space += PyramidOverhead;
                    }

                    // calculate space needed for one channel
                    SpacePerChannel = space;

                    // calculate space needed for all channels
                    space *= numChannels;

                    switch (pass)
                    {
                        case 0:
                            AcquiredSpace = space;
                            break;

                        case 1:
                            TotalSpace = space;
                            break;
                    }
                }
            }
            catch (Exception e)
            {
                // On failure the properties keep whatever values earlier passes had already set.
                Log.Error("Exception thrown during ImagePyramid space calculation", e);
            }
        }

        /// <summary>
        /// Occupancy grid rows indexed [row][column], allocated per run by RunInternal.
        /// </summary>
        BitArray[] bitRows;
    }
}
