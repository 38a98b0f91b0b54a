// Does MAPS's part in starting the Amira-Avizo2D plug-in: finds it through MEF in its DLL, hands it the stand-in
// host services, starts it, prints what it learned from Amira-Avizo2D and the job managers it serves, and ends it.
// Usage: HostExample.exe [avizo2d-port]   (with the Amira-Avizo2D stand-in listening on that port of this machine)
using System;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.ComponentModel.Composition.Primitives;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Maps.Avizo.Common.Locator;
using Maps.Avizo2D.Plugin.Interoperability;
using Maps.Avizo2D.Plugin.Service.Interfaces;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Services.JobEngine;
using Maps.Sdk.StandIn.Host;

namespace HostExample
{
    /// <summary>
    /// Saves the connection settings before the plug-in is found and initialized, so they are
    /// already in the host's settings file when Initialize runs. After that it reports what the
    /// plug-in exposes and closes it, returning 0 on every path that does not throw.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // With no argument the port is 5100. A non-numeric argument makes int.Parse throw
            // before anything else happens.
            var avizoPort = args.Length > 0 ? int.Parse(args[0]) : 5100;
            var folder = Path.Combine(Path.GetTempPath(), "avizo2d-host-example");
            var host = new MapsHost(folder);
            StoreConnectionSettings(host, avizoPort);

            var plugin = FindPlugin(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Maps.Avizo2D.Plugin.dll"));
            Console.WriteLine($"Found plug-in {plugin.DisplayName} ({plugin.PluginGuid}).");
            try
            {
                // Only file-not-found and type-load failures are caught here; any other exception
                // from Initialize ends Main.
                plugin.Initialize(host);
            }
            catch (Exception e) when (e is FileNotFoundException || e is TypeLoadException)
            {
                // Only the first line of a multi-line exception message is printed.
                Console.WriteLine($"WPF is missing here ({e.Message.Split('\n')[0]}): the views were not created.");
            }

            Console.WriteLine($"Active: {plugin.Active}");
            // Instance stays null when no IAvizo2DConnectionService factory is registered, because
            // GetService then returns null, and the settings block is skipped.
            var instance = FactoryLocator.Current.GetService<IAvizo2DConnectionService>()?.Connection.InstanceSettings;
            if (instance != null)
            {
                Console.WriteLine($"Feature options: {instance.FeatureOptions}");
                // A null measure list prints as an empty list.
                Console.WriteLine($"Measure groups: {string.Join(", ", instance.MeasuresList ?? new string[0])}");
                Console.WriteLine($"Maximum resolution: {instance.MaxResolution} pixels");
                Console.WriteLine($"Unit: {instance.DefaultUnit?.Abbreviation}");
            }

            foreach (var manager in plugin.GetServices<IJobManager>())
            {
                // Prints the runtime type name followed by its first generic type argument in
                // angle brackets.
                Console.WriteLine($"Job manager: {manager.GetType().Name}<{manager.GetType().GetGenericArguments()[0].Name}>");
            }

            // Close runs first; Dispose is called only when the plug-in object implements
            // IDisposable.
            plugin.Close();
            (plugin as IDisposable)?.Dispose();
            Console.WriteLine("Closed.");
            return 0;
        }

        private static IPluginFactory FindPlugin(string pluginFile)
        {
            ComposablePartCatalog catalog;
            try
            {
                var assemblyCatalog = new AssemblyCatalog(pluginFile);
                // Enumerating the parts makes the catalog read the assembly's types now, so a
                // ReflectionTypeLoadException is caught by the handler below rather than thrown
                // later during composition.
                _ = assemblyCatalog.Parts.ToList();
                catalog = assemblyCatalog;
            }
            catch (ReflectionTypeLoadException e)
            {
                // Mono cannot load the WPF views: compose from the exported types that loaded
                catalog = new TypeCatalog(e.Types.Where(t => t != null && t.GetCustomAttributes(false).OfType<ExportAttribute>().Any()));
            }

            // Single throws unless exactly one IPluginFactory export is found in the catalog.
            return new CompositionContainer(catalog).GetExportedValues<IPluginFactory>().Single();
        }

        /// <summary>Stores the connection settings MAPS keeps for the plug-in: Amira-Avizo2D on this machine, sharing the project folder.</summary>
        private static void StoreConnectionSettings(MapsHost host, int avizoPort)
        {
            // The element names, the z serialization namespace and the z:Id attribute follow the
            // XML layout written by DataContractSerializer.
            XNamespace ns = "http://schemas.datacontract.org/2004/07/Maps.Avizo2D.Plugin.Settings";
            // Both shared paths get the same project folder, so ConvertForAvizoSharedFolder
            // replaces the root with itself and only the slash and space formatting of a path
            // changes.
            var shared = host.Application.CurrentProject.FileSystemLocation;
            // Only avizoPort comes from the command line; the other values are fixed. The file is
            // written to the path the host configuration gives for the plug-in's GUID.
            new XElement(ns + "Avizo2DConnectionSettings",
                new XAttribute(XNamespace.Xmlns + "z", "http://schemas.microsoft.com/2003/10/Serialization/"),
                new XAttribute(XName.Get("Id", "http://schemas.microsoft.com/2003/10/Serialization/"), "i1"),
                new XElement(ns + "avizoHost", "localhost"),
                new XElement(ns + "avizoHostSharedPath", shared),
                new XElement(ns + "avizoPort", avizoPort),
                new XElement(ns + "connectivity", "Direct"),
                new XElement(ns + "mapsHost", "localhost"),
                new XElement(ns + "mapsHostSharedPath", shared),
                new XElement(ns + "mapsPort", 5101),
                new XElement(ns + "timeout", 10)).Save(host.Configuration.GetSettingsFile(PluginGuidHolder.Guid));
        }
    }
}
