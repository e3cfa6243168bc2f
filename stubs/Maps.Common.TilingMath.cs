// Stand-in for Maps.Common.TilingMath: where the tiles of a tile layer lie on the stage, in stage
// coordinates with Y pointing up. Tile (0, 0) is at the stage origin; neighbours lie one tile size,
// less the overlap, to the right and downwards.
using Rendario.Types;

namespace Maps.Common.TilingMath
{
    public class StagePositioning
    {
        private readonly Length tileHfw;
        private readonly Length tileVfw;
        private readonly double stepX;
        private readonly double stepY;

        public StagePositioning(Length tileHfw, Length tileVfw, Percentage overlapHorizontal, Percentage overlapVertical)
        {
            this.tileHfw = tileHfw;
            this.tileVfw = tileVfw;
            stepX = tileHfw.RawValue * (1 - overlapHorizontal.RawValue / 100.0);
            stepY = tileVfw.RawValue * (1 - overlapVertical.RawValue / 100.0);
        }

        public RectangleLength GetTileArea_IgnoreScanRotation(uint row, uint column)
        {
            return new RectangleLength(new Length(column * stepX), new Length(-(row * stepY)), tileHfw, tileVfw);
        }
    }
}
