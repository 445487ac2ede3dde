/*
 * Places "Lamella" annotation layers from the viewer's context menu, either at a clicked location
 * or at the microscope's current stage position. Both commands feed a position into
 * SiteOnPosition, which picks the parent layer group, creates the layer with the site manager,
 * colours it and selects it. UpdateState decides whether each command can execute from the project
 * lock, the system lock and the SEM connection. Four service events re-run it through the
 * dispatcher service.
 */
using System;
using System.Linq;
using Rendario.Applications.Perseus.Plugin.Cryo.Manager;
using Rendario.Applications.Perseus.Plugin.SEM.Interoperability;
using Maps.Common.VectorGraphics;
using Maps.Logging;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using static Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog;
using Maps.Plugins.ViewModels;
using Maps.Plugins.Interfaces.Services.DialogService;


using BaseAngle = Rendario.Applications.Perseus.Base.Types.Angle;
using BasePosition = Rendario.Applications.Perseus.Base.Types.Position;
using DrawingColor = System.Drawing.Color;
using MediaColor = System.Windows.Media.Color;

namespace Rendario.Applications.Perseus.Plugin.Cryo.ViewModels
{
    public class ViewerContextMenuViewModel : ViewModelBase
    {

        private readonly IApplicationService applicationService;
        private readonly SiteManager siteManager;
        private readonly CryoSettings cryoSettings;
        private readonly ILayersManagerService layersManagerService;
        private readonly ISelectionService selectionService;
        private readonly IDialogService dialogService;
        private readonly ISemManager semManager;
        private readonly ISystemLockService systemLockService;
        private readonly IDispatcherService dispatcherService;
        private readonly CryoProjectSettingsHolder cryoProjectSettingsHolder;

        /// <summary>
        /// Created lazily by their properties. The constructor's call to UpdateState reads both
        /// properties, so both commands exist once construction finishes.
        /// </summary>
        private RelayCommand siteHereCommand;
        private RelayCommand siteOnFOVCommand;



        public ViewerContextMenuViewModel(IApplicationService applicationService, SiteManager siteManager, CryoSettings cryoSettings, ILayersManagerService layersManagerService,
            ISelectionService selectionService, IDialogService dialogService, ISystemLockService systemLockService, IDispatcherService dispatcherService, ISemManager semManager,
            CryoProjectSettingsHolder cryoProjectSettingsHolder)
        {
            this.applicationService = applicationService;
            this.siteManager = siteManager;
            this.cryoSettings = cryoSettings;

            this.layersManagerService = layersManagerService;
            this.selectionService = selectionService;

            this.dialogService = dialogService;
            this.systemLockService = systemLockService;
            this.dispatcherService = dispatcherService;
            this.semManager = semManager;
            this.cryoProjectSettingsHolder = cryoProjectSettingsHolder;

            // These subscriptions are never removed, so the services keep this
            // instance reachable for as long as they live.
            systemLockService.IsLockedChanged += SystemLockService_IsLockedChanged;
            applicationService.CurrentProjectChanged += ApplicationService_CurrentProjectChanged;
            cryoProjectSettingsHolder.ProjectSettingsChanged += CryoProjectSettingsHolder_ProjectSettingsChanged;

            // Without a SEM manager, placing a site at the stage position can never be enabled;
            // UpdateState checks for it.
            if (semManager != null)
            {
                semManager.IsConnectedChanged += SemManager_IsConnectedChanged;
            }
            // The initial state, project lock included, follows the same rule as after every event.
            UpdateState();
        }

        /// <summary>
        /// The event handlers do not call UpdateState directly. They hand it to the dispatcher
        /// service's BeginInvoke, so the command state changes there.
        /// </summary>
        private void CryoProjectSettingsHolder_ProjectSettingsChanged(object sender, EventArgs e)
        {
            dispatcherService.BeginInvoke(new Action(() =>
            {
                UpdateState();
            }));
        }



        private void ApplicationService_CurrentProjectChanged(object sender, EventArgs e)
        {
            dispatcherService.BeginInvoke(new Action(() =>
            {
                UpdateState();
            }));
        }

        private void SystemLockService_IsLockedChanged(object sender, EventArgs e)
        {
            dispatcherService.BeginInvoke(new Action(() =>
            {
                UpdateState();
            }));
        }

        private void SemManager_IsConnectedChanged(object sender, EventArgs e)
        {
            dispatcherService.BeginInvoke(new Action(() =>
            {
                UpdateState();
            }));
        }



        /// <summary>
        /// Updates the state of the commands.
        /// </summary>
        private void UpdateState()
        {
            // Missing project settings count as unlocked, so a project with no settings still
            // allows placing sites.
            var isProjectLocked = cryoProjectSettingsHolder.ProjectSettings?.IsLocked ?? false;
            SiteHereCommand.SetCanExecute(!isProjectLocked);

            // Placing at the stage position needs all four conditions: a SEM manager, a live
            // connection, no system lock and no project lock. Placing at a click checks only the
            // project lock.
            SiteOnFOVCommand.SetCanExecute(
                semManager != null
                && semManager.IsConnected
                && !systemLockService.IsLocked
                && !isProjectLocked
            );
        }


        /// <summary>
        /// Expects the command parameter to be an "X;Y" string. A null parameter fails to parse and
        /// leads to the error dialog.
        /// </summary>
        private void SiteHere(string param)
        {
            var parameters = SiteCommandParameters.Parse(param);

            if (parameters != null)
            {
                BasePosition position;

                // The rotation defaults to 0 degrees. It takes the stage's R angle only when the
                // SEM is connected and R has a value.
                var angle = BaseAngle.FromDegrees(0.0);
                if (semManager != null && semManager.IsConnected)
                {
                    var stagePosition = semManager.CurrentStagePosition;
                    var r = stagePosition.R;
                    if (r != null)
                    {
                        angle = r.Value;
                    }
                }

                // The clicked coordinates are read as metres, so "0.001;0.002" gives x = 1 mm and
                // y = 2 mm, with the stage rotation from above.
                position = new BasePosition(x: Base.Types.Length.FromMeters(parameters.MouseClickLocation.X),
                                            y: Base.Types.Length.FromMeters(parameters.MouseClickLocation.Y),
                                            r: angle);
                SiteOnPosition(position);
            }
            else
            {
                // Shown when Parse returns null: for a null string, fewer than two parts, an empty
                // part or unparseable numbers.
                dialogService.ShowUnexpectedError("Cannot calculate stage coordinates for given position.");
            }
        }



        /// <summary>
        /// Reaches semManager without a null check. Its command is enabled only when UpdateState
        /// found the manager present and connected.
        /// </summary>
        private void SiteOnFOV()
        {
            BasePosition position;

            #region GETTING CURRENT STAGE POSITION
            try
            {
                position = semManager.CurrentStagePosition;
            }
            catch (Exception ex)
            {
                // A failed read is logged and shown to the user, and no layer is created.
                Log.WriteException("Cannot read stage coordinates from microscope.", "Developer2", "Cryo.ViewerContextMenuViewModel", ex);

                dialogService.ShowMessage("Error", "Cannot read stage coordinates from microscope.", ButtonPreset.Ok, DialogIcon.Error);
                return;
            }
            #endregion GETTING CURRENT STAGE POSITION

            SiteOnPosition(position);
        }


        /// <summary>
        /// Creates the site as a sibling of the selected layer, or in the first root group when
        /// nothing is selected.
        /// </summary>
        private void SiteOnPosition(BasePosition position)
        {
            ILayerGroup parentLayerGroup;

            if (selectionService.CurrentLayer != null)
            {
                parentLayerGroup = layersManagerService.FindParent(selectionService.CurrentLayer.Guid);
            }
            else
            {
                // Enumerable.First throws InvalidOperationException if there are no root layer
                // groups.
                parentLayerGroup = layersManagerService.GetRootLayerGroups().First();
            }


            // The position carries the rotation, while the layer's own rotation, width and height
            // are left empty. The site manager is passed as the annotation manager for the new
            // layer.
            var layer = layersManagerService.CreateAnnotationLayer(name: "Lamella",
                parentGroup: parentLayerGroup,
                position: position,
                rotation: BaseAngle.Empty,
                width: Base.Types.Length.Empty,
                height: Base.Types.Length.Empty,
                annotationManager: siteManager);

            layer.Color = ToDrawingColor(cryoSettings.DefaultSiteColor);

            // The new layer becomes the current one, so the next site lands in that same parent
            // group.
            selectionService.SelectLayer(layer);
        }


        public RelayCommand SiteHereCommand
        {
            get
            {
                if (siteHereCommand == null)
                {
                    // The cast throws InvalidCastException if the command parameter is not a
                    // string or null.
                    siteHereCommand = new RelayCommand(param =>
                    {
                        SiteHere((string)param);
                    }
                    );
                }
                return siteHereCommand;
            }
        }


        public RelayCommand SiteOnFOVCommand
        {
            get
            {
                if (siteOnFOVCommand == null)
                {
                    siteOnFOVCommand = new RelayCommand(param =>
                {
                    SiteOnFOV();
                });
                }
                return siteOnFOVCommand;
            }
        }



        /// <summary>
        /// Copies the four 8-bit channels unchanged. For example, WPF A=255, R=0, G=128, B=255
        /// becomes the same ARGB System.Drawing colour.
        /// </summary>
        public DrawingColor ToDrawingColor(MediaColor color)
        {
            return DrawingColor.FromArgb(alpha: color.A, red: color.R, green: color.G, blue: color.B);
        }

    }


    /// <summary>
    /// Carries the click location for SiteHere and converts it to and from the "X;Y" text form.
    /// </summary>
    internal class SiteCommandParameters
    {
        public Types.PointD MouseClickLocation { get; set; }


        /// <summary>
        /// Returns a parseable string representation of this instance.
        /// </summary>
        public new string ToString()
        {
            // Because this method hides Object.ToString instead of overriding it, only calls made
            // through a SiteCommandParameters reference produce this format. Interpolation uses
            // the current culture, the same culture float.Parse uses in Parse.
            return $"{MouseClickLocation.X};{MouseClickLocation.Y}";
        }


        /// <summary>
        /// Parses given <paramref name="value"/> to an instance of <see cref="SiteCommandParameters" />.
        /// </summary>
        public static SiteCommandParameters Parse(string value)
        {
            if (value != null)
            {
                try
                {
                    var result = new SiteCommandParameters();

                    // Only the first two parts are used, so "1;2;3" parses as (1, 2).
                    var chunks = value.Split(';');

                    // Inputs with a missing or empty coordinate, such as "1" or ";2", fall through
                    // to the null return.
                    if (chunks.Length >= 2
                        && !string.IsNullOrEmpty(chunks[0]) && !string.IsNullOrEmpty(chunks[1])
                    )
                    {
                        // Values are parsed as float with the current culture. For example,
                        // "1.5;2" gives (1.5, 2) under a culture that uses a dot as its decimal
                        // separator.
                        result.MouseClickLocation = new Types.PointD(float.Parse(chunks[0]), float.Parse(chunks[1]));
                        return result;
                    }
                }
                catch (FormatException)
                {
                    // Only FormatException is caught, so text such as "a;2" returns null and does
                    // not throw.
                    return null;
                }
            }
            // This null return covers both a null input and input that failed the part checks.
            return null;
        }

    }

}
