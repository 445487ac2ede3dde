using System;

namespace Rendario.Applications.Perseus.Plugin.Cryo.Manager
{
    /// <summary>
    /// Settings of the current project; a locked project allows no new sites and no position edits.
    /// </summary>
    public class CryoProjectSettings
    {
        public bool IsLocked { get; set; }
    }

    /// <summary>
    /// Holds the settings of the current project, which are replaced when the project changes.
    /// </summary>
    public class CryoProjectSettingsHolder
    {
        private CryoProjectSettings projectSettings;

        public event EventHandler ProjectSettingsChanged;

        public CryoProjectSettings ProjectSettings
        {
            get
            {
                return projectSettings;
            }
            set
            {
                projectSettings = value;
                ProjectSettingsChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }
}
