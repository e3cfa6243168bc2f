// Stand-in for the MAPS plug-in data types: the plug-ins' view of a tile layer.
using Rendario.Applications.Perseus.Project;

namespace Maps.Plugins.DataTypes
{
    public class TileLayerAdapter
    {
        public TileLayerAdapter(TileLayer tileLayer)
        {
            TileLayer = tileLayer;
        }

        public TileLayer TileLayer { get; private set; }
    }
}
