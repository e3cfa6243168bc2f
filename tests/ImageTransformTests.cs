using System.Drawing;
using System.Windows.Media;
using Rendario.Applications.Perseus.ImagePyramidManager;
using Rendario.Types;
using Xunit;

namespace ImagePyramidManager.Tests
{
    public class ImageTransformTests
    {
        [Fact]
        public void StageToView_MapsRectangleAndPointThroughTheLayerScaling()
        {
            // As GetTileLayerViewParams builds it: 1 mm tiles of 1000 pixels, the layer's top-left corner at (0.2 mm, 0.3 mm), Y up on the stage and down in the view.
            double factor = 1000 / 0.001;
            // With 1000 pixels per 1 mm tile the factor is 1,000,000 pixels per meter; the offsets
            // move the layer corner (0.2 mm, 0.3 mm) to pixel (0, 0), and the negative Y scale
            // flips stage Y-up to view Y-down.
            var scaling = new Matrix(factor, 0, 0, -factor, -0.0002 * factor, 0.0003 * factor);

            // Corners are rounded, not the size. Left 0.4 gives 0 and right 1899.6 gives 1900, so
            // the width is 1900, although 1899.2 alone would round to 1899. Top 0.4 gives 0 and
            // bottom 1901.2 gives 1901.
            var rect = new RectangleLength(new Length(0.0002004), new Length(0.0002996), new Length(0.0018992), new Length(0.0019008));
            Assert.Equal(new Rectangle(0, 0, 1900, 1901), ImageTransform.StageToView(rect, scaling));

            // X 1.4 gives 1 and Y 1.6 gives 2, so this fails if the code truncates instead of
            // rounding.
            var point = new PointLength(new Length(0.0002014), new Length(0.0002984));
            Assert.Equal(new System.Drawing.Point(1, 2), ImageTransform.StageToView(point, scaling));
        }
    }
}
