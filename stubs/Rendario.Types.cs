// Stand-in for Rendario.Types, the quantity types of Rendario's common libraries: a length in meters,
// a percentage, and the points, sizes and rectangles of lengths that the stage geometry is made of.
// Rectangles are in stage coordinates with Y pointing up: Location is the top-left corner.
using System;

namespace Rendario.Types
{
    public struct Length
    {
        public Length(double meters)
            : this()
        {
            RawValue = meters;
        }

        public double RawValue { get; private set; }

        public double Value
        {
            get { return RawValue; }
        }

        public static Length operator +(Length a, Length b)
        {
            return new Length(a.RawValue + b.RawValue);
        }

        public static Length operator -(Length a, Length b)
        {
            return new Length(a.RawValue - b.RawValue);
        }

        public static Length operator /(Length a, double divisor)
        {
            return new Length(a.RawValue / divisor);
        }
    }

    public struct Percentage
    {
        public Percentage(double percent)
            : this()
        {
            RawValue = percent;
        }

        public double RawValue { get; private set; }
    }

    public struct PointLength
    {
        public PointLength(Length x, Length y)
            : this()
        {
            X = x;
            Y = y;
        }

        public Length X { get; private set; }
        public Length Y { get; private set; }
    }

    public class SizeLength
    {
        public SizeLength(Length width, Length height)
        {
            Width = width;
            Height = height;
        }

        public Length Width { get; private set; }
        public Length Height { get; private set; }
    }

    public struct RectangleLength
    {
        public RectangleLength(Length x, Length y, Length width, Length height)
            : this()
        {
            X = x;
            Y = y;
            Width = width;
            Height = height;
        }

        public Length X { get; private set; }
        public Length Y { get; private set; }
        public Length Width { get; set; }
        public Length Height { get; set; }

        public PointLength Location
        {
            get { return new PointLength(X, Y); }
        }

        public SizeLength Size
        {
            get { return new SizeLength(Width, Height); }
        }

        public Length Left
        {
            get { return X; }
        }

        public Length Right
        {
            get { return X + Width; }
        }

        public Length Top
        {
            get { return Y - Height; }
        }

        public Length Bottom
        {
            get { return Y; }
        }
    }
}
