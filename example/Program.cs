// Does the Perseus application's part: copies a pyramid folder into an image pyramid layer of a
// project, then has the image pyramid manager import it.
// Run: mono example/bin/Debug/net48/Example.exe SOURCE PROJECT
using System;
using System.IO;
using Maps.Common.PerseusBase.Settings;
using Maps.Common.Pyramid;
using Maps.Common.Services;
using Maps.Common.Services.Logging;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Rendario.Applications.Perseus.ImagePyramidManager;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Project;

namespace Example
{
    public static class Program
    {
        /// <summary>
        /// Returns 2 when there are not exactly two arguments and 1 when the copy fails. Otherwise
        /// it returns 0, including when the import is skipped for lack of PresentationCore or finds
        /// no pyramid.
        /// </summary>
        public static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.WriteLine("Usage: Example.exe SOURCE PROJECT");
                return 2;
            }
            string source = args[0];
            // The project path is made absolute, resolving a relative path against the current
            // directory. The same absolute path serves as the base of the copy destination and as
            // the location of the PerseusProject built during the import.
            string projectLocation = Path.GetFullPath(args[1]);

            // The same layer object goes to the copier and then to the import, so the import works
            // on the layer the copier was given. With PROJECT "proj", the copy lands in <current
            // directory>/proj/pyramid.
            var layer = new ImagePyramidLayer { DisplayName = "Imported pyramid", ProjectFileSystemPath = "pyramid", PyramidAsSource = true };
            if (!CopyPyramid(source, Path.Combine(projectLocation, layer.ProjectFileSystemPath), layer))
                return 1;

            try
            {
                // The filter catches only a FileNotFoundException or TypeLoadException whose
                // message mentions PresentationCore. Any other exception from the import leaves
                // Main unhandled.
                ImportPyramid(projectLocation, layer);
            }
            catch (Exception e) when ((e is FileNotFoundException || e is TypeLoadException) && e.Message.Contains("PresentationCore"))
            {
                Console.WriteLine("Importing the pyramid needs Windows' PresentationCore, which this runtime lacks.");
            }
            return 0;
        }

        /// <summary>
        /// The result comes from the Finished handler, and copied starts false. If Finished is not
        /// raised before Run returns, this reports failure.
        /// </summary>
        private static bool CopyPyramid(string source, string destination, ImagePyramidLayer layer)
        {
            bool copied = false;
            using (var copier = new PyramidFilesCopier(source, destination, layer))
            {
                copier.ProgressChanged += (sender, e) => Console.WriteLine("Copying {0}: {1} %", e.SrcPath, e.ProgressPercentage);
                copier.Finished += (sender, e) =>
                {
                    // A null Exception in the Finished arguments counts as a successful copy.
                    copied = e.Exception == null;
                    Console.WriteLine(copied ? "Copied to " + destination : "Copy failed: " + e.Exception.Message);
                };
                copier.Run();
            }
            return copied;
        }

        /// <summary>
        /// The services are registered in the static MapsServices registry before the project and
        /// the manager are built. The manager itself is registered before Initialize runs.
        /// </summary>
        private static void ImportPyramid(string projectLocation, ImagePyramidLayer layer)
        {
            MapsServices.RegisterService<ILoggingService>(new ConsoleLoggingService());
            MapsServices.RegisterService<IHistogramService>(new HistogramService());
            var configurationService = new ConfigurationService();
            // The histogram settings have to be registered on the configuration service before
            // that service is added to the registry.
            configurationService.RegisterSettings<IHistogramSettings>(new HistogramSettings { BlackTailPercent = 0.1, WhiteTailPercent = 0.1 });
            MapsServices.RegisterService<IConfigurationService>(configurationService);
            // One LayerLockService instance answers both lock interfaces, so both lookups get the
            // same object.
            var lockService = new LayerLockService();
            MapsServices.RegisterService<ILayerLockService>(lockService);
            MapsServices.RegisterService<ILayerTileLockService>(lockService);
            MapsServices.RegisterService<IMapsServicesManager>(new MapsServicesManager());

            // The in-memory project holds a single layer group containing only the copied layer.
            var project = new PerseusProject(projectLocation);
            var layerGroup = new LayerGroup();
            layerGroup.Layers.Add(layer);
            project.LayerGroups.Add(layerGroup);
            var projectService = new ProjectService { CurrentProject = project };
            MapsServices.RegisterService<IProjectService>(projectService);

            using (var manager = new PerseusImagePyramidManager(new ProjectWatcher(), new PerseusApplicationInfo(), true))
            {
                MapsServices.RegisterService<IImagePyramidManager>(manager);
                manager.Initialize(new PluginContainer());

                ImagePyramid pyramid = manager.ImportPyramid(layer);
                if (pyramid == null)
                {
                    // A null result means no pyramid was found. The message shows the location the
                    // manager reports for this layer.
                    Console.WriteLine("No pyramid found in " + manager.GetPyramidLocation(layer));
                    return;
                }
                Console.WriteLine("Pyramid image size: {0} x {1}", pyramid.ImageSize.Width, pyramid.ImageSize.Height);
                foreach (ChannelDefinition channel in layer.ChannelDefinitions)
                {
                    Console.WriteLine("Channel: " + channel.DisplayName);
                }
            }
        }
    }
}
