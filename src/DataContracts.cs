/*
 * A serializable value type describing how a source image is split into tiles: the size of one
 * tile, the grid's column and row counts, and the overlap along each axis.
 */
namespace Rendario.Applications.Perseus.ImagePyramidManager
{
    using System.Drawing;
    using System.Runtime.Serialization;

    /// <summary>
    /// Only members marked DataMember take part in data contract serialization.
    /// </summary>
    [DataContract]
    public struct PerseusImageSignature
    {
        [DataMember]
        public Size SourceTileSize { get; set; }
        [DataMember]
        public int SourceTileColumns { get; set; }
        [DataMember]
        public int SourceTileRows { get; set; }
        [DataMember]
        public double OverlapHorizontal { get; set; }
        [DataMember]
        public double OverlapVertical { get; set; }
    }
}
