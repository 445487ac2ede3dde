using System.Windows.Media;

namespace Rendario.Applications.Perseus.Plugin.Cryo.Manager
{
    /// <summary>
    /// The plug-in's settings, edited through MicroscopeSettingsViewModel.
    /// </summary>
    public class CryoSettings
    {
        public bool Enabled { get; set; } = true;

        public bool WatchActive { get; set; }

        public string WatchedDirectory { get; set; }

        public string LeicaImportDefaultDirectory { get; set; }

        /// <summary>
        /// Colour of new site layers.
        /// </summary>
        public Color DefaultSiteColor { get; set; } = Color.FromArgb(255, 0, 160, 255);
    }
}
