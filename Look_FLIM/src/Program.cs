/*
 * Starts the application with a resolver that supplies referenced assemblies from resources
 * embedded in the executable. Main registers the handler and then runs the WPF App. Whenever the
 * runtime cannot find an assembly, OnResolveAssembly maps the assembly's name to a manifest
 * resource name and loads it from the raw bytes.
 */
using System;
using System.IO;
using System.Reflection;


namespace Look_FLIM
{
    static class Program
    {

        [STAThread]
        static void Main()
        {
            // The handler is registered before App.Main, so assemblies that App's code needs can
            // already be resolved.
            AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(OnResolveAssembly);
            App.Main();
        }

        static Assembly OnResolveAssembly(object sender, ResolveEventArgs args)
        {
            Assembly dllAssembly = Assembly.GetExecutingAssembly();
            AssemblyName dllAssemblyName = new AssemblyName(args.Name);

            string dllResourcePath = dllAssemblyName.Name + ".dll";
            // A culture-specific assembly maps to "culture\Name.dll". A neutral one maps to
            // "Look_FLIM.dll.Name.dll", so "ImageTools, Culture=neutral" is looked up as
            // "Look_FLIM.dll.ImageTools.dll".
            if (!dllAssemblyName.CultureInfo.Equals(System.Globalization.CultureInfo.InvariantCulture))
            {
                dllResourcePath = String.Format(@"{0}\{1}",
                   dllAssemblyName.CultureInfo, dllResourcePath);
            }
            else
            {
                dllResourcePath = "Look_FLIM.dll." + dllResourcePath;
            }

            using (Stream resourceStream =
               dllAssembly.GetManifestResourceStream(dllResourcePath))
            {
                // Returning null leaves the assembly unresolved, and the runtime reports its usual
                // load failure.
                if (resourceStream == null) return null;
                byte[] dllRawData = new byte[resourceStream.Length];
                resourceStream.Read(dllRawData, 0, dllRawData.Length);
                return Assembly.Load(dllRawData);
            }
        }
    }
}
