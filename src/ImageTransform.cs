/*
 * Maps stage coordinates, which are length values, to integer view pixel coordinates through a WPF
 * affine matrix. It also derives a tile layer's stage rectangle and the scaling matrix that puts
 * that rectangle's location at the view origin, with the Y axis flipped.
 */
using System;
using System.Drawing;
using System.Windows;
using System.Windows.Media;
using Rendario.Applications.Perseus.Project;
using Rendario.Types;
using Maps.Common.TilingMath;
using Rectangle = System.Drawing.Rectangle;
using Point = System.Drawing.Point;
using Size = System.Drawing.Size;

namespace Rendario.Applications.Perseus.ImagePyramidManager
{
    public class ImageTransform
    {
        public static Point StageToView(double x, double y, Matrix imageTransform)
        {
            var stagePoint = new System.Windows.Point(x, y);
            System.Windows.Point[] points = { stagePoint };
            imageTransform.Transform(points);
            // Math.Round with default midpoint rounding sends halves to the even integer, so 2.5
            // becomes 2.
            return new Point((int)Math.Round(points[0].X), (int)Math.Round(points[0].Y));
        }

        public static Point StageToView(PointLength point, Matrix imageTransform)
        {
            return StageToView(point.X.RawValue, point.Y.RawValue, imageTransform);
        }

        public static Rectangle StageToView(RectangleLength rect, Matrix imageTransform)
        {
            var start = StageToView(rect.Location, imageTransform);
            // The far corner is at Y minus height because stage Y grows upward; the flipping
            // matrix turns it into a larger view Y, so the resulting size is positive.
            var end = StageToView((rect.Location.X + rect.Size.Width).RawValue, (rect.Location.Y - rect.Size.Height).RawValue, imageTransform);
            return new Rectangle(start, new Size(end.X - start.X, end.Y - start.Y));
        }

        public static RectangleLength GetTileLayerRect(TileLayer tileLayer, StagePositioning positioning)
        {
            RectangleLength rect = positioning.GetTileArea_IgnoreScanRotation(0, 0);
            // The layer's extent runs from the first tile's area to the area of the tile at the
            // last row and column, with scan rotation ignored.
            RectangleLength bottomRightTileArea = positioning.GetTileArea_IgnoreScanRotation(tileLayer.Rows - 1, tileLayer.Columns - 1);
            rect.Width = bottomRightTileArea.Right - rect.Left;
            rect.Height = rect.Bottom - bottomRightTileArea.Top;
            return rect;
        }
        
        public static void GetTileLayerViewParams(TileLayer tileLayer, ref Rectangle outViewRect, ref Matrix outScaling)
        {
            RectangleLength rect = GetTileLayerRect(tileLayer, tileLayer.CreateStagePositioning());
            Size frameSize = new Size(tileLayer.ScanResolution.Width, tileLayer.ScanResolution.Height);
            // Pixels per stage unit: frame width divided by the tile's horizontal field width,
            // e.g. 1000 / 0.5 = 2000.
            double factor = frameSize.Width / tileLayer.TileHfw.RawValue;
            double offsetX = -rect.X.RawValue * factor;
            double offsetY = rect.Y.RawValue * factor;
            // View x = factor * (x - rect.X) and view y = factor * (rect.Y - y), so the layer
            // rectangle's location maps to (0, 0).
            Matrix scaling = new Matrix(factor, 0, 0, -factor, offsetX, offsetY);
            outScaling = scaling;
            outViewRect = StageToView(rect, scaling);
        }
    }
}
