using System;
using System.IO;
using System.Reflection;
using System.Windows;
using Flasher.UI;

namespace Flasher
{
    public class Program
    {
        [STAThread]
        public static void Main(string[] args)
        {
            AppDomain.CurrentDomain.AssemblyResolve += OnResolveAssembly;

            try
            {
                // Startup params must be set before anything touches Factory.Instance, since the
                // instance is built once from whatever params are present at that moment.
                Factory.SetStartupParams(StartupParams.FromCommandLineArgs(ExecutablePath, args));
                App.Main();
            }
            catch (Exception ex)
            {
                // Any exception escaping the application run ends here, so the crash dialog is the
                // last thing shown before exit code 1.
                ShowCrashMessage(ex);
            }
        }

        private static string ExecutablePath => Assembly.GetExecutingAssembly().CodeBase;

        private static void ShowCrashMessage(Exception ex)
        {
            new CrashDialog(ex).ShowDialog();
            Application.Current?.Shutdown(1);
            Environment.ExitCode = 1;
        }

        /// <summary>
        /// Only runs for assemblies the loader cannot find next to the executable; returning null
        /// lets normal resolution failure proceed.
        /// </summary>
        private static Assembly OnResolveAssembly(object sender, ResolveEventArgs args)
        {
            Assembly thisAssembly = Assembly.GetExecutingAssembly();

            //Get the Name of the AssemblyFile
            var assemblyName = new AssemblyName(args.Name);
            var dllName = assemblyName.Name + ".dll";

            //Load from Embedded Resources - This function is not called if the Assembly is in the Application Folder
            if (assemblyName.CultureInfo != null && !assemblyName.CultureInfo.Equals(System.Globalization.CultureInfo.InvariantCulture))
            {
                // Satellite assemblies for a non-invariant culture are looked up under a
                // culture-prefixed resource name.
                dllName = $"{assemblyName.CultureInfo}\\{dllName}";
            }

            using (Stream stream = thisAssembly.GetManifestResourceStream(dllName))
            {
                if (stream == null) return null;
                // The whole resource is read into one buffer because Assembly.Load takes a byte
                // array, not a stream.
                var block = new byte[stream.Length];

                //Read the binary data from the embedded resource and place it into a byte array
                stream.Read(block, 0, block.Length);

                //Load the binary data into the CLR.
                return Assembly.Load(block);
            }
        }
    }
}
