// Stand-in for the host's services to plug-ins: the current project, and the locks on layers and
// on a layer's tiles. A lock is held until it is disposed; read-only locks are shared, others are
// exclusive, and a lock that cannot be had in time throws TimeoutException.
using System;
using System.Collections.Generic;
using System.Threading;
using Rendario.Applications.Perseus.Project;

namespace Maps.Plugins.Interfaces.Services
{
    public enum LayerPermission
    {
        ReadOnly,
        ReadWrite
    }

    public interface ILookupTableService
    {
    }

    public interface IProjectService
    {
        event EventHandler<CurrentProjectChangedEventArgs> CurrentProjectChanging;
        PerseusProject CurrentProject { get; }
    }

    public class ProjectService : IProjectService
    {
        private PerseusProject currentProject;

        public event EventHandler<CurrentProjectChangedEventArgs> CurrentProjectChanging;

        public PerseusProject CurrentProject
        {
            get { return currentProject; }
            set
            {
                if (CurrentProjectChanging != null) CurrentProjectChanging(this, new CurrentProjectChangedEventArgs());
                currentProject = value;
            }
        }
    }

    public class LayerLock
    {
        private readonly object sync = new object();
        private int readers;
        private bool writer;

        public IDisposable WaitForLock(TimeSpan timeout, LayerPermission permission)
        {
            bool shared = permission == LayerPermission.ReadOnly;
            DateTime deadline = DateTime.UtcNow + timeout;
            lock (sync)
            {
                while (writer || (!shared && readers > 0))
                {
                    TimeSpan left = deadline - DateTime.UtcNow;
                    if (left <= TimeSpan.Zero || !Monitor.Wait(sync, left))
                        throw new TimeoutException("Lock not granted within " + timeout);
                }
                if (shared)
                    readers++;
                else
                    writer = true;
            }
            return new Release(this, shared);
        }

        public IDisposable WaitForExclusiveLock(TimeSpan timeout)
        {
            return WaitForLock(timeout, LayerPermission.ReadWrite);
        }

        private class Release : IDisposable
        {
            private LayerLock owner;
            private readonly bool shared;

            public Release(LayerLock owner, bool shared)
            {
                this.owner = owner;
                this.shared = shared;
            }

            public void Dispose()
            {
                if (owner == null)
                    return;
                lock (owner.sync)
                {
                    if (shared)
                        owner.readers--;
                    else
                        owner.writer = false;
                    Monitor.PulseAll(owner.sync);
                }
                owner = null;
            }
        }
    }

    public interface ILayerLockService
    {
        LayerLock this[Guid layerGuid] { get; }
    }

    public interface ILayerTileLockService
    {
        LayerLock this[Guid layerGuid, System.Drawing.Point tileIndex] { get; }
    }

    public class LayerLockService : ILayerLockService, ILayerTileLockService
    {
        private readonly Dictionary<Tuple<Guid, System.Drawing.Point?>, LayerLock> locks = new Dictionary<Tuple<Guid, System.Drawing.Point?>, LayerLock>();

        public LayerLock this[Guid layerGuid]
        {
            get { return GetLock(layerGuid, null); }
        }

        public LayerLock this[Guid layerGuid, System.Drawing.Point tileIndex]
        {
            get { return GetLock(layerGuid, tileIndex); }
        }

        private LayerLock GetLock(Guid layerGuid, System.Drawing.Point? tileIndex)
        {
            var key = Tuple.Create(layerGuid, tileIndex);
            lock (locks)
            {
                LayerLock layerLock;
                if (!locks.TryGetValue(key, out layerLock))
                {
                    layerLock = new LayerLock();
                    locks[key] = layerLock;
                }
                return layerLock;
            }
        }
    }
}
