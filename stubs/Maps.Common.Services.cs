// Stand-in for the host's service registry and services (MAPS common services): MapsServices hands
// out the services the host registered; the histogram service keeps histograms by Guid; the
// configuration service hands out the settings object registered for a type; the services manager
// starts the pyramid service, which here runs in this process (see Rendario.PyramidService.ServiceClient).
using System;
using System.Collections.Generic;
using Maps.Common.Various;
using Rendario.Applications.Perseus.DispatcherInterfaces;
using Rendario.PyramidService.ServiceClient;

namespace Maps.Common.Services
{
    public static class MapsServices
    {
        private static readonly Dictionary<Type, object> services = new Dictionary<Type, object>();

        public static void RegisterService<T>(T service)
        {
            lock (services)
                services[typeof(T)] = service;
        }

        public static T GetService<T>()
        {
            object service;
            lock (services)
                services.TryGetValue(typeof(T), out service);
            return (T)service;
        }
    }

    public interface IHistogramService
    {
        void RegisterHistogram(Guid guid, Histogram histogram);
        void UnregisterHistogram(Guid guid);
        bool ContainsRegisteredHistogram(Guid guid);
        IHistogram GetOrCreateHistogram(Guid guid);
    }

    public class HistogramService : IHistogramService
    {
        private readonly Dictionary<Guid, IHistogram> histograms = new Dictionary<Guid, IHistogram>();

        public void RegisterHistogram(Guid guid, Histogram histogram)
        {
            lock (histograms)
                histograms[guid] = histogram;
        }

        public void UnregisterHistogram(Guid guid)
        {
            lock (histograms)
                histograms.Remove(guid);
        }

        public bool ContainsRegisteredHistogram(Guid guid)
        {
            lock (histograms)
                return histograms.ContainsKey(guid);
        }

        public IHistogram GetOrCreateHistogram(Guid guid)
        {
            lock (histograms)
            {
                IHistogram histogram;
                if (!histograms.TryGetValue(guid, out histogram))
                {
                    histogram = Histogram.Create8Bit(byte.MaxValue);
                    histograms[guid] = histogram;
                }
                return histogram;
            }
        }
    }

    public interface IConfigurationService
    {
        T GetSettings<T>();
    }

    public class ConfigurationService : IConfigurationService
    {
        private readonly Dictionary<Type, object> settings = new Dictionary<Type, object>();

        public void RegisterSettings<T>(T value)
        {
            settings[typeof(T)] = value;
        }

        public T GetSettings<T>()
        {
            object value;
            settings.TryGetValue(typeof(T), out value);
            return (T)value;
        }
    }

    public interface IMapsServicesManager
    {
        LocalImagePyramidService CreateRendarioService(RendarioService service, string arguments);
    }

    public class MapsServicesManager : IMapsServicesManager
    {
        public LocalImagePyramidService CreateRendarioService(RendarioService service, string arguments)
        {
            return new LocalImagePyramidService();
        }
    }
}
