using System.Windows.Forms;

namespace ObsaVan
{
    internal static class ApplicationConfiguration
    {
        public static void Initialize()
        {
            // This must run before the first window is created.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
#if NET
            Application.SetHighDpiMode(HighDpiMode.SystemAware);
#endif
        }
    }
}
