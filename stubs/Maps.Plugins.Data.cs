// Stand-in for the MAPS plug-in data helpers: wraps a Perseus tile layer for the plug-ins.
using Maps.Plugins.DataTypes;
using Rendario.Applications.Perseus.Project;

namespace Maps.Plugins.Data
{
    public static class Adapters
    {
        public static TileLayerAdapter CreateAdapter(TileLayer tileLayer)
        {
            return new TileLayerAdapter(tileLayer);
        }
    }
}
