using System;
using System.IO;
using System.Windows;

namespace ORSetupRuntime
{
    public static class Program
    {
        /// <summary>
        /// The uninstall record comes from the first argument, else uninstall.json beside the
        /// program; the window itself handles a record that is missing.
        /// </summary>
        [STAThread]
        public static void Main(string[] args)
        {
            var manifestPath = args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "uninstall.json");
            new Application().Run(new UninstallWindow(manifestPath));
        }
    }
}
