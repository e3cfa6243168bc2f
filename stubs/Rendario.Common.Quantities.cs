// Stand-in for Rendario.Common.Quantities: the distance and point types in which an image file tells
// its size and origin on the stage. The host's ImageFileHelper stand-in reads files that tell neither.
namespace Rendario.Common.Quantities
{
    public struct Distance
    {
        public double Meters { get; private set; }
    }

    public struct DistancePoint
    {
        public Distance? X { get; private set; }
        public Distance? Y { get; private set; }
    }
}
