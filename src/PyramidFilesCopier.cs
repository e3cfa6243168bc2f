/*
 * Copies a source folder to a destination path through an inner DirectoryCopier, and re-raises its
 * start, finish and progress events as pyramid events that also carry the source path and the
 * target ImagePyramidLayer. The constructor wires the three handlers. Run or RunInBackground start
 * the copy. Dispose unhooks the handlers and disposes the inner copier.
 */
using System;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Project;
using Maps.Common.Various;

namespace Rendario.Applications.Perseus.ImagePyramidManager
{
    public class PyramidFilesCopier : IPyramidFilesCopier, IDisposable
    {
        /// <summary>
        /// Created and owned here; OnDispose(true) sets it to null, so SrcPath, Run and
        /// RunInBackground would dereference null after Dispose.
        /// </summary>
        private DirectoryCopier directoryCopier;
        private ImagePyramidLayer destLayer;

        private bool disposed;

        public event EventHandler<PyramidFilesCopyStartedEventArgs> Started;
        public event EventHandler<PyramidFilesCopyFinishedEventArgs> Finished;
        public event EventHandler<PyramidFilesCopyProgressChangedEventArgs> ProgressChanged;

        public string SrcPath
        {
            get { return directoryCopier.SrcPath; }
        }

        public ImagePyramidLayer DestLayer
        {
            get { return destLayer; }
        }

        public PyramidFilesCopier(string srcPath, string destPath, ImagePyramidLayer destLayer)
        {
            directoryCopier = new DirectoryCopier();
            directoryCopier.SrcPath = srcPath;
            directoryCopier.DestPath = destPath;

            this.destLayer = destLayer;

            // Subscribed in the constructor, before any Run call, so the first Started
            // notification can be relayed.
            directoryCopier.Started += directoryCopier_Started;
            directoryCopier.Finished += directoryCopier_Finished;
            directoryCopier.ProgressChanged += directoryCopier_ProgressChanged;
        }

        public void Run()
        {
            directoryCopier.Run();
        }

        public void RunInBackground()
        {
            directoryCopier.RunInBackground();
        }

        private void directoryCopier_Started(object sender, DirectoryCopyStartedEventArgs e)
        {
            // The inner copier's cancel handler is passed through unchanged to subscribers.
            if (Started != null) Started(this, new PyramidFilesCopyStartedEventArgs(SrcPath, DestLayer, e.CancelHandler));
        }

        private void directoryCopier_Finished(object sender, DirectoryCopyFinishedEventArgs e)
        {
            // The inner exception is forwarded as given.
            if (Finished != null) Finished(this, new PyramidFilesCopyFinishedEventArgs(SrcPath, DestLayer, e.CancelHandler, e.Exception));
        }

        private void directoryCopier_ProgressChanged(object sender, DirectoryCopyProgressChangedEventArgs e)
        {
            if (ProgressChanged != null) ProgressChanged(this, new PyramidFilesCopyProgressChangedEventArgs(SrcPath, DestLayer, e.ProgressPercentage));
        }

        public void Dispose()
        {
            if (!disposed)
            {
                // The flag is set only after OnDispose runs, so a second Dispose call does
                // nothing.
                OnDispose(true);

                disposed = true;
                GC.SuppressFinalize(this);
            }
        }

        protected virtual void OnDispose(bool disposing)
        {
            // Handlers are detached only on explicit disposal; during finalization the inner
            // copier may already have been finalized.
            if (disposing)
            {
                directoryCopier.Started -= directoryCopier_Started;
                directoryCopier.Finished -= directoryCopier_Finished;
                directoryCopier.ProgressChanged -= directoryCopier_ProgressChanged;

                directoryCopier.Dispose();
                directoryCopier = null;
            }
        }

        ~PyramidFilesCopier()
        {
            // Passes false, so the finalizer releases nothing.
            OnDispose(false);
        }
    }
}
