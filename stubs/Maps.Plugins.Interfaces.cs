// Stand-in for the MAPS plug-in interfaces and the host's plug-in container, which hands out the
// tile layer manager that a plug-in registered for a layer.
using System.Collections.Generic;
using Maps.Plugins.DataTypes;
using Rendario.Applications.Perseus.Project;

namespace Maps.Plugins.Interfaces
{
    public interface ITileLayerManager
    {
        bool ClearOnDisplayPlaneChange(TileLayerAdapter tileLayer);
    }

    public interface IPluginContainer
    {
        ITileLayerManager GetTileLayerManager(TileLayer tileLayer);
    }

    public class PluginContainer : IPluginContainer
    {
        private readonly Dictionary<TileLayer, ITileLayerManager> tileLayerManagers = new Dictionary<TileLayer, ITileLayerManager>();

        public void RegisterTileLayerManager(TileLayer tileLayer, ITileLayerManager tileLayerManager)
        {
            tileLayerManagers[tileLayer] = tileLayerManager;
        }

        public ITileLayerManager GetTileLayerManager(TileLayer tileLayer)
        {
            ITileLayerManager tileLayerManager;
            tileLayerManagers.TryGetValue(tileLayer, out tileLayerManager);
            return tileLayerManager;
        }
    }
}
