using System;
using System.Configuration;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

namespace PortalPluginsManager
{
    public static class DLLImportHelper
    {
        [DllImport("kernel32.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern bool SetDllDirectory(string lpPathName);

        [DllImport("kernel32.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern IntPtr LoadLibrary(string lpFileName);

        /// <summary>
        /// A device SDK is not shipped beside the program but in its plugin folder under
        /// PortalClientPath, so an assembly that is not found is looked for as name.dll in each of
        /// those folders.
        /// </summary>
        public static Assembly currentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            string fileName = new AssemblyName(args.Name).Name + ".dll";
            foreach (string pluginFolder in Directory.GetDirectories(ConfigurationManager.AppSettings["PortalClientPath"]))
            {
                string path = Path.Combine(pluginFolder, fileName);
                if (File.Exists(path))
                    return Assembly.LoadFrom(path);
            }
            return null;
        }
    }
}
