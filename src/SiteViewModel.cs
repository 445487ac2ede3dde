/*
 * Presents one site's annotation layer and its SiteParameters to a view: mapping, eucentric and
 * lamella stage positions, their working distances, the lamella status, and a timeline of notes
 * and attached files. Events from the system lock, the SEM connection, the parameters and the
 * project settings all lead to UpdateState, which recomputes every visible and enabled flag.
 * Changes to the parameters' timeline lead to UpdateTimeline, which rebuilds the bound list on the
 * dispatcher. Drive commands move the stage on a thread-pool thread, while set-from-tool commands
 * read the current stage synchronously and add a timeline note, which in turn refreshes the
 * timeline through the CollectionChanged subscription.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Input;
using Maps.Licensing;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Interfaces.Services.DialogService;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs;
using Maps.Plugins.ViewModels;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Plugin.Cryo.Manager;
using Rendario.Applications.Perseus.Plugin.SEM.Interoperability;
using Maps.Logging;
using Plugin.Cryo.AutoTemBridge.Interfaces;

namespace Rendario.Applications.Perseus.Plugin.Cryo.ViewModels
{
    /// <summary>
    /// Each public flag has a backing field and raises PropertyChanged only when its value actually
    /// changes, so repeated UpdateState calls do not flood the view. Commands are created lazily on
    /// first access and then reused.
    /// </summary>
    public class SiteViewModel : AnnotationViewModel
    {
        /// <summary>
        /// Its Origin serves as the mapping position, and its Guid is the key under which attached
        /// files are stored and deleted.
        /// </summary>
        private IAnnotationLayer annotationLayer;
        /// <summary>
        /// Holds the persisted site data: eucentric and lamella positions, the three working
        /// distances, the lamella status and the timeline. The view model reads and writes through
        /// it rather than keeping copies.
        /// </summary>
        private SiteParameters cryoParameters;

        /// <summary>
        /// May be null, as the constructor and UpdateState check. When it is null, UpdateState
        /// leaves every stage-related command disabled.
        /// </summary>
        private ISemManager semManager;
        private IApplicationService applicationService;
        private IDialogService dlgService;
        private ISystemLockService systemLockService;
        private IDataStorageService dataStorageService;
        private IDispatcherService dispatcherService;
        private IPluginDescriptor pluginDescriptor;

        private CryoSettings cryoSettings;
        private CryoProjectSettingsHolder cryoProjectSettingsHolder;

        private bool driveToMappingVisible;
        private bool driveToMappingEnabled;
        private RelayCommand driveToMappingCommand;

        private bool setStageAsMappingVisible;
        private bool setStageAsMappingEnabled;
        private RelayCommand setStageAsMappingCommand;

        private bool editingEnabled;

        /// <summary>
        /// The visibility flags initialised to true here have public setters, so the hosting view
        /// can hide whole sections. UpdateState never changes these particular flags.
        /// </summary>
        private bool eucentricPositionVisible = true;
        private bool calculateEucentricRunning;
        private bool calculateEucentricEnabled;
        private RelayCommand calculateEucentricCommand;

        private bool setStageAsEucentricEnabled;
        private RelayCommand setStageAsEucentricCommand;

        private bool driveToEucentricVisible;
        private bool driveToEucentricEnabled;
        private RelayCommand driveToEucentricCommand;

        private bool lamellaPositionVisible = true;

        private bool driveToLamellaVisible;
        private bool driveToLamellaEnabled;
        private RelayCommand driveToLamellaCommand;

        private bool setStageAsLamellaEnabled;
        private RelayCommand setStageAsLamellaCommand;

        private bool statusChangesVisible = true;

        private bool setSuccessEnabled;
        private bool setSuccessVisible = true;
        private RelayCommand setSuccessCommand;

        private bool setFailedEnabled;
        private bool setFailedVisible = true;
        private RelayCommand setFailedCommand;

        private bool resetStatusEnabled;
        private bool resetStatusVisible;
        private RelayCommand resetStatusCommand;

        /// <summary>
        /// The bound, newest-first projection of cryoParameters.TimelineItems. UpdateTimeline
        /// clears and refills this same instance.
        /// </summary>
        private ObservableCollection<SiteTimelineItemViewModel> timelineItems = new ObservableCollection<SiteTimelineItemViewModel>();

        private SiteTimelineItemViewModel selectedTimelineItem;

        private bool addNoteEnabled;
        private ICommand addNoteCommand;

        private bool addFileEnabled;
        private ICommand addFileCommand;

        /// <summary>
        /// The constructor needs non-null layer, parameters, settings holders and services. Only
        /// semManager is checked for null before use.
        /// </summary>
        public SiteViewModel(IAnnotationLayer annotationLayer, SiteParameters cryoParameters, CryoProjectSettingsHolder cryoProjectSettingsHolder, CryoSettings cryoSettings, ISemManager semManager, IApplicationService applicationService, ISystemLockService systemLockService, IDataStorageService dataStorageService, IDispatcherService dispatcherService, IServiceLocator serviceFactory, IPluginDescriptor pluginDescriptor) :
            base(serviceFactory, semManager)
        {
            this.annotationLayer = annotationLayer;
            this.cryoParameters = cryoParameters;
            this.cryoSettings = cryoSettings;
            this.cryoProjectSettingsHolder = cryoProjectSettingsHolder;
            this.semManager = semManager;
            this.applicationService = applicationService;
            this.systemLockService = systemLockService;
            this.dataStorageService = dataStorageService;
            this.dispatcherService = dispatcherService;
            this.pluginDescriptor = pluginDescriptor;

            // The dialog service comes from the locator rather than a parameter. Every
            // confirmation, error message and prompt in this class goes through it.
            this.dlgService = serviceFactory.GetService<IDialogService>();

            systemLockService.IsLockedChanged += SystemLockService_IsLockedChanged;
            // The null check guards only this subscription. The other null checks are in
            // UpdateState and MillingAngleInfo.
            if (this.semManager != null)
            {
                semManager.IsConnectedChanged += SemManager_IsConnectedChanged;
            }

            // Any add or remove on the parameters' timeline, including the notes this class adds
            // itself, triggers a full rebuild of the view list.
            cryoParameters.TimelineItems.CollectionChanged += TimelineItems_CollectionChanged;
            cryoParameters.PropertyChanged += CryoParameters_PropertyChanged;
            cryoProjectSettingsHolder.ProjectSettingsChanged += CryoProjectSettingsHolder_ProjectSettingsChanged;

            this.CurrentLayer = annotationLayer;

            // Fills the timeline and the command flags once, so the view starts consistent before
            // any event has fired.
            UpdateTimeline();
            UpdateState();
        }

        private void CryoProjectSettingsHolder_ProjectSettingsChanged(object sender, EventArgs e)
        {
            UpdateState();
        }

        private void CryoParameters_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            UpdateState();
        }

        private void TimelineItems_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            UpdateTimeline();
        }

        /// <summary>
        /// Raised by a timeline item view model. Only a Yes answer removes the item; No and Cancel
        /// both leave it in place.
        /// </summary>
        private void timelineItem_Delete(object sender, EventArgs e)
        {
            SiteTimelineItemViewModel viewModel = sender as SiteTimelineItemViewModel;
            if (dlgService.ShowMessage("Question", "Do you want to remove selected timeline item?", MessageDialog.ButtonPreset.YesNoCancel, MessageDialog.DialogIcon.Help) == MessageDialog.Result.Yes)
            {
                // Removing the entry raises CollectionChanged, which already queues a rebuild. The
                // explicit UpdateTimeline call below queues a second rebuild.
                cryoParameters.TimelineItems.Remove(viewModel.Item);
                if (viewModel is SiteTimelineFileViewModel)
                {
                    SiteTimelineFileViewModel sitefile = viewModel as SiteTimelineFileViewModel;
                    // The attached file is looked up by the layer Guid and its project-relative
                    // path, the same pair AddFile stored it under. The timeline entry is already
                    // gone when this returns false, so the warning is the only trace of the
                    // leftover file.
                    if (!dataStorageService.DeleteFileFromLayer(annotationLayer.Guid, sitefile.PathInProject))
                    {
                        dlgService.ShowMessage("Warning", "Could not delete the attached file.", MessageDialog.ButtonPreset.OK, MessageDialog.DialogIcon.Warning);
                    }
                }
                UpdateTimeline();
            }
        }

        private void SemManager_IsConnectedChanged(object sender, EventArgs e)
        {
            UpdateState();
        }

        private void SystemLockService_IsLockedChanged(object sender, EventArgs e)
        {
            UpdateState();
        }

        /// <summary>
        /// The rebuild is queued on the dispatcher and runs asynchronously, so it can safely be
        /// called from event handlers on other threads. Iterating from the end reverses the order;
        /// for example, stored items [A, B, C] appear as [C, B, A], newest first.
        /// </summary>
        private void UpdateTimeline()
        {
            dispatcherService.BeginInvoke(() =>
            {
                timelineItems.Clear();
                for (int i = cryoParameters.TimelineItems.Count - 1; i >= 0; i--)
                {
                    SiteTimelineItem item = cryoParameters.TimelineItems[i];
                    // A new view model is created for each item on every rebuild, and the Delete
                    // handler is attached to that new instance.
                    SiteTimelineItemViewModel viewModel = SiteTimelineItemViewModel.Create(item, applicationService.CurrentProject, dlgService);
                    viewModel.Delete += timelineItem_Delete;
                    timelineItems.Add(viewModel);
                }
            });
        }

        /// <summary>
        /// Recomputes all command flags from the current inputs. The checks are ordered so that
        /// semManager is tested for null before IsConnected is read. For example, with the plugin
        /// enabled and the microscope connected but the system locked, the drive and set-from-tool
        /// commands are disabled while CalculateEucentric stays enabled, because its condition does
        /// not include the lock.
        /// </summary>
        private void UpdateState()
        {
            DriveToMappingVisible = true;
            DriveToMappingEnabled = cryoSettings.Enabled && semManager != null && !systemLockService.IsLocked && semManager.IsConnected;
            SetStageAsMappingVisible = true;
            SetStageAsMappingEnabled = cryoSettings.Enabled && semManager != null && !systemLockService.IsLocked && semManager.IsConnected;

            // Drive-to-eucentric only appears once a eucentric position has been stored, and it is
            // only enabled when it is visible.
            DriveToEucentricVisible = EucentricPositionSet;
            DriveToEucentricEnabled = cryoSettings.Enabled && DriveToEucentricVisible && semManager != null && !systemLockService.IsLocked && semManager.IsConnected;
            SetStageAsEucentricEnabled = cryoSettings.Enabled && semManager != null && !systemLockService.IsLocked && semManager.IsConnected;
            CalculateEucentricEnabled = cryoSettings.Enabled && semManager != null && semManager.IsConnected;

            DriveToLamellaVisible = LamellaPositionSet;
            DriveToLamellaEnabled = cryoSettings.Enabled && DriveToLamellaVisible && semManager != null && !systemLockService.IsLocked && semManager.IsConnected;
            SetStageAsLamellaEnabled = cryoSettings.Enabled && semManager != null && !systemLockService.IsLocked && semManager.IsConnected;

            AddNoteEnabled = cryoSettings.Enabled;
            AddFileEnabled = cryoSettings.Enabled;
            // The status commands depend only on the plugin being enabled and the application not
            // being an offline viewer; they ignore the microscope connection.
            SetSuccessEnabled = cryoSettings.Enabled && !applicationService.IsOfflineViewer;
            SetFailedEnabled = cryoSettings.Enabled && !applicationService.IsOfflineViewer;
            ResetStatusEnabled = cryoSettings.Enabled && !applicationService.IsOfflineViewer;
            // Editing is allowed only while the lamella has not been finished (NotExecuted or
            // Inconsistent) and the project settings are not locked.
            EditingEnabled = (cryoParameters.LamellaStatus == ELamellaStatus.NotExecuted ||
                              cryoParameters.LamellaStatus == ELamellaStatus.Inconsistent) &&
                             !cryoProjectSettingsHolder.ProjectSettings.IsLocked;

            SetSuccessVisible = cryoParameters.LamellaStatus == ELamellaStatus.NotExecuted ||
                                cryoParameters.LamellaStatus == ELamellaStatus.InProcess ||
                                cryoParameters.LamellaStatus == ELamellaStatus.Inconsistent;

            SetFailedVisible = cryoParameters.LamellaStatus == ELamellaStatus.NotExecuted ||
                               cryoParameters.LamellaStatus == ELamellaStatus.InProcess ||
                               cryoParameters.LamellaStatus == ELamellaStatus.Inconsistent;

            // Reset is offered only for the two final states, Success and Failed. The Success and
            // Failed commands are offered for NotExecuted, InProcess and Inconsistent.
            ResetStatusVisible = cryoParameters.LamellaStatus == ELamellaStatus.Success ||
                                 cryoParameters.LamellaStatus == ELamellaStatus.Failed;


            // MillingAngleInfo is computed on read from the lamella position and the stage's
            // sample-plane tilt, so it is re-announced on every state update.
            OnPropertyChanged("MillingAngleInfo");
        }

        /// <summary>
        /// The mapping position is the annotation layer's origin itself, so changing it moves the
        /// layer's origin.
        /// </summary>
        public Position MappingPosition
        {
            get
            {
                return annotationLayer.Origin;
            }
            private set
            {
                if (annotationLayer.Origin != value)
                {
                    annotationLayer.Origin = value;
                    OnPropertyChanged("MappingPosition");
                }
            }
        }

        public bool DriveToMappingVisible
        {
            get
            {
                return driveToMappingVisible;
            }
            private set
            {
                if (driveToMappingVisible != value)
                {
                    driveToMappingVisible = value;
                    OnPropertyChanged("DriveToMappingVisible");
                }
            }
        }
        public bool DriveToMappingEnabled
        {
            get
            {
                return driveToMappingEnabled;
            }
            private set
            {
                if (driveToMappingEnabled != value)
                {
                    driveToMappingEnabled = value;
                    OnPropertyChanged("DriveToMappingEnabled");
                }
            }
        }
        public ICommand DriveToMappingCommand
        {
            get
            {
                if (driveToMappingCommand == null)
                {
                    driveToMappingCommand = new RelayCommand((param) => { DriveToMapping(); });
                }
                return driveToMappingCommand;
            }
        }

        /// <summary>
        /// Returns at once; the move and the working-distance change run on a thread-pool thread.
        /// The e-beam working distance is changed only when one has been stored.
        /// </summary>
        private void DriveToMapping()
        {
            System.Threading.ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    semManager.MoveTo(this, annotationLayer.Origin);
                    if (cryoParameters.MappingWD != Length.Empty)
                    {
                        semManager.Stage.SetWD(SemBeamType.EBeam, cryoParameters.MappingWD);
                    }
                }
                catch (Exception ex)
                {
                    // For the error text, the origin is converted to mechanical coordinates, the
                    // same form the other drive commands report.
                    Position pos = semManager.Stage.StageToMechanical(annotationLayer.Origin);
                    Log.WriteException(string.Format("Cannot move stage to {0}", pos), "Developer2", "SiteViewModel", ex);
                    dlgService.ShowMessage("Error", string.Format("Cannot move stage to {0}", pos), MessageDialog.ButtonPreset.OK, MessageDialog.DialogIcon.Critical);
                }
            });
        }

        public bool SetStageAsMappingVisible
        {
            get
            {
                return setStageAsMappingVisible;
            }
            private set
            {
                if (setStageAsMappingVisible != value)
                {
                    setStageAsMappingVisible = value;
                    OnPropertyChanged("SetStageAsMappingVisible");
                }
            }
        }
        public bool SetStageAsMappingEnabled
        {
            get
            {
                return setStageAsMappingEnabled;
            }
            private set
            {
                if (setStageAsMappingEnabled != value)
                {
                    setStageAsMappingEnabled = value;
                    OnPropertyChanged("SetStageAsMappingEnabled");
                }
            }
        }
        public ICommand SetStageAsMappingCommand
        {
            get
            {
                if (setStageAsMappingCommand == null)
                {
                    setStageAsMappingCommand = new RelayCommand((param) => { SetStageAsMapping(); });
                }
                return setStageAsMappingCommand;
            }
        }

        /// <summary>
        /// X, Y, Z and R come from the current stage, but the tilt (AT) of the previous mapping
        /// position is kept. The e-beam working distance is captured along with them. The note then
        /// lands in the timeline, which triggers a rebuild.
        /// </summary>
        private void SetStageAsMapping()
        {
            Position pos = semManager.CurrentStagePosition;
            MappingPosition = new Position(pos.X, pos.Y, pos.Z, pos.R, MappingPosition.AT, null);
            cryoParameters.MappingWD = semManager.Stage.GetWD(SemBeamType.EBeam);
            AddNote("Mapping position has been updated from tool.");
        }

        public bool EditingEnabled
        {
            get
            {
                return editingEnabled;
            }
            private set
            {
                if (editingEnabled != value)
                {
                    editingEnabled = value;
                    OnPropertyChanged("EditingEnabled");
                }
            }
        }

        public bool EucentricPositionVisible
        {
            get
            {
                return eucentricPositionVisible;
            }
            set
            {
                if (eucentricPositionVisible != value)
                {
                    eucentricPositionVisible = value;
                    OnPropertyChanged("EucentricPositionVisible");

                }
            }
        }
        /// <summary>
        /// Besides storing the value, the setter re-announces the two derived properties and runs
        /// UpdateState, because drive-to-eucentric visibility depends on whether a position is set.
        /// </summary>
        public Position EucentricPosition
        {
            get
            {
                return cryoParameters.EucentricPosition;
            }
            set
            {
                if (cryoParameters.EucentricPosition != value)
                {
                    cryoParameters.EucentricPosition = value;
                    OnPropertyChanged("EucentricPosition");
                    OnPropertyChanged("EucentricPositionSet");
                    OnPropertyChanged("EucentricPositionFinal");
                    UpdateState();
                }
            }
        }
        /// <summary>
        /// True as soon as any one of X, Y, Z or R has a value; AT is not considered. For example,
        /// a position with only Z set counts as set.
        /// </summary>
        public bool EucentricPositionSet
        {
            get
            {
                return cryoParameters.EucentricPosition.X.HasValue ||
                    cryoParameters.EucentricPosition.Y.HasValue ||
                    cryoParameters.EucentricPosition.Z.HasValue ||
                    cryoParameters.EucentricPosition.R.HasValue;
            }
        }
        /// <summary>
        /// A position counts as final only while no calculation is running. The flag changes while
        /// CalculateEucentric runs, even though the position itself stays the same.
        /// </summary>
        public bool EucentricPositionFinal
        {
            get
            {
                return EucentricPositionSet && !CalculateEucentricRunning;
            }
        }
        public bool CalculateEucentricRunning
        {
            get
            {
                return calculateEucentricRunning;
            }
            private set
            {
                if (calculateEucentricRunning != value)
                {
                    calculateEucentricRunning = value;
                    OnPropertyChanged("CalculateEucentricRunning");
                    OnPropertyChanged("EucentricPositionFinal");
                }
            }
        }
        public bool CalculateEucentricEnabled
        {
            get
            {
                return calculateEucentricEnabled;
            }
            private set
            {
                if (calculateEucentricEnabled != value)
                {
                    calculateEucentricEnabled = value;
                    OnPropertyChanged("CalculateEucentricEnabled");
                }
            }
        }
        public ICommand CalculateEucentricCommand
        {
            get
            {
                if (calculateEucentricCommand == null)
                {
                    calculateEucentricCommand = new RelayCommand((param) => { CalculateEucentric(); });
                }
                return calculateEucentricCommand;
            }
        }

        /// <summary>
        /// Runs on the calling thread and blocks on dialogs. The starting point is either the
        /// stored eucentric position or the mapping position, and its stage Z is kept in pos for
        /// the working-distance correction below.
        /// </summary>
        private void CalculateEucentric()
        {
            // We want to start eucentric setup in current eucentric position or mapping position
            Position pos;
            Length wd;
            if (EucentricPositionSet)
            {
                // Go to current eucentric position
                pos = semManager.Stage.MechanicalToStage(EucentricPosition);
                wd = cryoParameters.EucentricWD;
                // A stored eucentric working distance of Length.Empty falls back to the stage's
                // nominal eucentric working distance.
                if (wd == Length.Empty)
                {
                    wd = semManager.Stage.EucentricWD;
                }
                // Only queues the move, so the centering prompt below appears while the stage may
                // still be moving.
                DriveToEucentric();
            }
            else
            {
                // Go to mapping position
                pos = MappingPosition;
                // May be Length.Empty. In that case the live e-beam working distance is read after
                // the user confirms centering.
                wd = cryoParameters.MappingWD;
                DriveToMapping();
            }

            // Cancel here leaves the running flag untouched and stores nothing.
            if (dlgService.ShowMessage("Initial feature centering", "Please center your feature under electron beam. Adjust focus if needed. Press OK when done to proceed.", MessageDialog.ButtonPreset.OkCancel, MessageDialog.DialogIcon.None) == MessageDialog.Result.Cancel)
            {
                return;
            }
            try
            {
                CalculateEucentricRunning = true;
                if (wd == Length.Empty)
                {
                    wd = semManager.Stage.GetWD(SemBeamType.EBeam);
                }
                // The first argument is true only when no eucentric position exists yet.
                FindEucentricPosViewModel viewmodel = new FindEucentricPosViewModel(!EucentricPositionSet, semManager, dlgService, systemLockService);
                dlgService.ShowCustomContentDialog("Eucentric Position", viewmodel, true);
                if (viewmodel.EucentricPositionSet)
                {
                    // The note is chosen before EucentricPosition is assigned, because after the
                    // assignment EucentricPositionSet would always be true.
                    if (EucentricPositionSet)
                    {
                        AddNote("Eucentric position has been refined.");
                    }
                    else
                    {
                        AddNote("Eucentric position has been calculated.");
                    }
                    // Only X, Y, Z and R of the found position are kept; the tilt and the last
                    // component are stored as null.
                    EucentricPosition = new Position(viewmodel.EucentricPosition.X, viewmodel.EucentricPosition.Y, viewmodel.EucentricPosition.Z, viewmodel.EucentricPosition.R, null, null);

                    // Converted to stage coordinates so that its Z is compared in the same frame
                    // as pos.
                    Position stagePos = semManager.Stage.MechanicalToStage(EucentricPosition);
                    Length mappingZ;
                    if (pos.Z.HasValue)
                    {
                        mappingZ = pos.Z.Value;
                    }
                    else
                    {
                        // Strange case
                        mappingZ = Length.Empty;
                    }
                    // The start working distance is shifted by the Z difference between the start
                    // position and the new eucentric position. For example, wd 7 mm, start Z 10 mm
                    // and new Z 10.3 mm give 6.7 mm.
                    Length newWd = wd + mappingZ - stagePos.Z.Value;
                    // +-1 mm rationality check
                    if (newWd < semManager.Stage.EucentricWD - Length.FromMicrometers(1000))
                    {
                        newWd = semManager.Stage.EucentricWD - Length.FromMicrometers(1000);
                    }
                    else if (newWd > semManager.Stage.EucentricWD + Length.FromMicrometers(1000))
                    {
                        newWd = semManager.Stage.EucentricWD + Length.FromMicrometers(1000);
                    }
                    cryoParameters.EucentricWD = newWd;
                }
            }
            finally
            {
                // Clears the running flag whether the dialog produced a position, produced nothing
                // or threw an exception.
                CalculateEucentricRunning = false;
            }
        }

        public bool SetStageAsEucentricEnabled
        {
            get
            {
                return setStageAsEucentricEnabled;
            }
            private set
            {
                if (setStageAsEucentricEnabled != value)
                {
                    setStageAsEucentricEnabled = value;
                    OnPropertyChanged("SetStageAsEucentricEnabled");
                }
            }
        }
        public ICommand SetStageAsEucentricCommand
        {
            get
            {
                if (setStageAsEucentricCommand == null)
                {
                    setStageAsEucentricCommand = new RelayCommand((param) => { SetStageAsEucentric(); });
                }
                return setStageAsEucentricCommand;
            }
        }
        /// <summary>
        /// The note is chosen before the position is assigned, for the same reason as in
        /// CalculateEucentric.
        /// </summary>
        private void SetStageAsEucentric()
        {
            if (EucentricPositionSet)
            {
                AddNote("Eucentric position has been updated from tool.");
            }
            else
            {
                AddNote("Eucentric position has been set from tool.");
            }
            Position pos = semManager.Stage.CurrentMechanicalPosition;
            // Tilt and the last component are stored as null, matching what CalculateEucentric
            // stores.
            EucentricPosition = new Position(pos.X, pos.Y, pos.Z, pos.R, null, null);
            // WD should be taken from current position
            cryoParameters.EucentricWD = semManager.Stage.GetWD(SemBeamType.EBeam);
        }

        public bool DriveToEucentricVisible
        {
            get
            {
                return driveToEucentricVisible;
            }
            private set
            {
                if (driveToEucentricVisible != value)
                {
                    driveToEucentricVisible = value;
                    OnPropertyChanged("DriveToEucentricVisible");
                }
            }
        }
        public bool DriveToEucentricEnabled
        {
            get
            {
                return driveToEucentricEnabled;
            }
            private set
            {
                if (driveToEucentricEnabled != value)
                {
                    driveToEucentricEnabled = value;
                    OnPropertyChanged("DriveToEucentricEnabled");
                }
            }
        }
        public ICommand DriveToEucentricCommand
        {
            get
            {
                if (driveToEucentricCommand == null)
                {
                    driveToEucentricCommand = new RelayCommand((param) => { DriveToEucentric(); });
                }
                return driveToEucentricCommand;
            }
        }

        /// <summary>
        /// The move keeps the current stage tilt (AT) and takes only X, Y, Z and R from the stored
        /// eucentric position. It runs on a thread-pool thread and returns immediately.
        /// </summary>
        private void DriveToEucentric()
        {
            System.Threading.ThreadPool.QueueUserWorkItem(delegate
            {
                // Until the current tilt is read, a failure names the stored position.
                Position eucentricPosition = cryoParameters.EucentricPosition;
                try
                {
                    eucentricPosition = new Position(
                        cryoParameters.EucentricPosition.X,
                        cryoParameters.EucentricPosition.Y,
                        cryoParameters.EucentricPosition.Z,
                        cryoParameters.EucentricPosition.R,
                        semManager.Stage.CurrentMechanicalPosition.AT,
                        null);
                    semManager.Stage.MoveToMechanical(this, eucentricPosition);
                    // The e-beam working distance is changed only when one has been stored.
                    if (cryoParameters.EucentricWD != Length.Empty)
                    {
                        semManager.Stage.SetWD(SemBeamType.EBeam, cryoParameters.EucentricWD);
                    }
                }
                catch (Exception ex)
                {
                    Log.WriteException(string.Format("Cannot move stage to {0}", eucentricPosition), "Developer2", "SiteViewModel", ex);
                    dlgService.ShowMessage("Error", string.Format("Cannot move stage to {0}", eucentricPosition), MessageDialog.ButtonPreset.OK, MessageDialog.DialogIcon.Critical);
                }
            });
        }

        public bool LamellaPositionVisible
        {
            get
            {
                return lamellaPositionVisible;
            }
            set
            {
                if (lamellaPositionVisible != value)
                {
                    lamellaPositionVisible = value;
                    OnPropertyChanged("LamellaPositionVisible");
                }
            }
        }
        /// <summary>
        /// The private setter stores the value in the parameters, re-announces LamellaPositionSet
        /// and runs UpdateState, which controls drive-to-lamella visibility.
        /// </summary>
        public Position LamellaPosition
        {
            get
            {
                return cryoParameters.LamellaPosition;
            }
            private set
            {
                if (cryoParameters.LamellaPosition != value)
                {
                    cryoParameters.LamellaPosition = value;
                    OnPropertyChanged("LamellaPosition");
                    OnPropertyChanged("LamellaPositionSet");
                    UpdateState();
                }
            }
        }
        /// <summary>
        /// Uses the position's own IsEmpty, unlike EucentricPositionSet, which checks the
        /// individual axes.
        /// </summary>
        public bool LamellaPositionSet
        {
            get
            {
                return !LamellaPosition.IsEmpty;
            }
        }
        /// <summary>
        /// The milling angle is the stored lamella tilt plus 38 degrees minus the reference tilt,
        /// formatted with one decimal. For example, an AT of 10° with a sample-plane tilt of 20°
        /// gives "28.0°"; with no sample plane set, the reference is 0 and the result is "48.0°".
        /// It shows "Not Set" when there is no lamella position or no tilt.
        /// </summary>
        public string MillingAngleInfo
        {
            get
            {
                if (LamellaPositionSet)
                {
                    if (LamellaPosition.AT.HasValue)
                    {
                        double referenceSPTilt = 0;
                        // Prefer machine reference
                        if (semManager != null && semManager.Stage.IsSamplePlaneSet)
                        {
                            referenceSPTilt = semManager.Stage.SamplePlaneTilt.Degrees;
                        }
                        return (LamellaPosition.AT.Value.Degrees + 38 - referenceSPTilt).ToString("F1") + "°";
                    }
                }
                return "Not Set";
            }
        }
        public bool DriveToLamellaVisible
        {
            get
            {
                return driveToLamellaVisible;
            }
            private set
            {
                if (driveToLamellaVisible != value)
                {
                    driveToLamellaVisible = value;
                    OnPropertyChanged("DriveToLamellaVisible");
                }
            }
        }
        public bool DriveToLamellaEnabled
        {
            get
            {
                return driveToLamellaEnabled;
            }
            private set
            {
                if (driveToLamellaEnabled != value)
                {
                    driveToLamellaEnabled = value;
                    OnPropertyChanged("DriveToLamellaEnabled");
                }
            }
        }
        public ICommand DriveToLamellaCommand
        {
            get
            {
                if (driveToLamellaCommand == null)
                {
                    driveToLamellaCommand = new RelayCommand((param) => { DriveToLamella(); });
                }
                return driveToLamellaCommand;
            }
        }

        /// <summary>
        /// Unlike the eucentric drive, this moves to the full stored position, including its tilt,
        /// and sets the ion-beam working distance rather than the e-beam one.
        /// </summary>
        private void DriveToLamella()
        {
            System.Threading.ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    semManager.Stage.MoveToMechanical(this, cryoParameters.LamellaPosition);
                    if (cryoParameters.LamellaWD != Length.Empty)
                    {
                        semManager.Stage.SetWD(SemBeamType.IBeam, cryoParameters.LamellaWD);
                    }
                }
                catch (Exception ex)
                {
                    Position pos = cryoParameters.LamellaPosition;
                    Log.WriteException(string.Format("Cannot move stage to {0}", pos), "Developer2", "SiteViewModel", ex);
                    dlgService.ShowMessage("Error", string.Format("Cannot move stage to {0}", pos), MessageDialog.ButtonPreset.OK, MessageDialog.DialogIcon.Critical);
                }
            });
        }

        public bool SetStageAsLamellaEnabled
        {
            get
            {
                return setStageAsLamellaEnabled;
            }
            private set
            {
                if (setStageAsLamellaEnabled != value)
                {
                    setStageAsLamellaEnabled = value;
                    OnPropertyChanged("SetStageAsLamellaEnabled");
                }
            }
        }
        public ICommand SetStageAsLamellaCommand
        {
            get
            {
                if (setStageAsLamellaCommand == null)
                {
                    setStageAsLamellaCommand = new RelayCommand((param) => { SetStageAsLamella(); });
                }
                return setStageAsLamellaCommand;
            }
        }

        /// <summary>
        /// The note is chosen before the position is assigned, because afterwards
        /// LamellaPositionSet would report true.
        /// </summary>
        private void SetStageAsLamella()
        {
            if (LamellaPositionSet)
            {
                AddNote("Lamella milling angle has been updated from tool.");
            }
            else
            {
                AddNote("Lamella milling angle has been set from tool.");
            }
            Position pos = semManager.Stage.CurrentMechanicalPosition;
            // We take z position from current position as the sample may be tilted
            LamellaPosition = new Position(pos.X, pos.Y, pos.Z, pos.R, pos.AT, null);
            // The ion-beam working distance is captured here, the same one DriveToLamella
            // restores.
            cryoParameters.LamellaWD = semManager.Stage.GetWD(SemBeamType.IBeam);
        }

        public bool StatusChangesVisible
        {
            get
            {
                return statusChangesVisible;
            }
            set
            {
                if (statusChangesVisible != value)
                {
                    statusChangesVisible = value;
                    OnPropertyChanged("StatusChangesVisible");
                }
            }
        }

        public bool SetSuccessEnabled
        {
            get
            {
                return setSuccessEnabled;
            }
            private set
            {
                if (setSuccessEnabled != value)
                {
                    setSuccessEnabled = value;
                    OnPropertyChanged("SetSuccessEnabled");
                }
            }
        }
        public bool SetSuccessVisible
        {
            get
            {
                return setSuccessVisible;
            }
            set
            {
                if (setSuccessVisible != value)
                {
                    setSuccessVisible = value;
                    OnPropertyChanged("SetSuccessVisible");

                }
            }
        }
        public ICommand SetSuccessCommand
        {
            get
            {
                if (setSuccessCommand == null)
                {
                    setSuccessCommand = new RelayCommand((param) => { SetLamellaStatus(ELamellaStatus.Success); });
                }
                return setSuccessCommand;
            }
        }
        public bool SetFailedEnabled
        {
            get
            {
                return setFailedEnabled;
            }
            set
            {
                if (setFailedEnabled != value)
                {
                    setFailedEnabled = value;
                    OnPropertyChanged("SetFailedEnabled");
                }
            }
        }
        public bool SetFailedVisible
        {
            get
            {
                return setFailedVisible;
            }
            set
            {
                if (setFailedVisible != value)
                {
                    setFailedVisible = value;
                    OnPropertyChanged("SetFailedVisible");

                }
            }
        }
        public ICommand SetFailedCommand
        {
            get
            {
                if (setFailedCommand == null)
                {
                    setFailedCommand = new RelayCommand((param) => { SetLamellaStatus(ELamellaStatus.Failed); });
                }
                return setFailedCommand;
            }
        }
        public bool ResetStatusEnabled
        {
            get
            {
                return resetStatusEnabled;
            }
            private set
            {
                if (resetStatusEnabled != value)
                {
                    resetStatusEnabled = value;
                    OnPropertyChanged("ResetStatusEnabled");
                }
            }
        }
        public bool ResetStatusVisible
        {
            get
            {
                return resetStatusVisible;
            }
            set
            {
                if (resetStatusVisible != value)
                {
                    resetStatusVisible = value;
                    OnPropertyChanged("ResetStatusVisible");
                }
            }
        }
        public ICommand ResetStatusCommand
        {
            get
            {
                if (resetStatusCommand == null)
                {
                    // Resetting sets the status to Inconsistent, one of the two states in which
                    // editing is enabled again.
                    resetStatusCommand = new RelayCommand((param) => { SetLamellaStatus(ELamellaStatus.Inconsistent); });
                }
                return resetStatusCommand;
            }
        }

        /// <summary>
        /// Does nothing when the status is unchanged, so pressing Success twice adds only one note.
        /// The added note refreshes the timeline. The flags are recomputed through
        /// CryoParameters_PropertyChanged only if SiteParameters raises PropertyChanged for the
        /// status.
        /// </summary>
        private void SetLamellaStatus(ELamellaStatus status)
        {
            if (cryoParameters.LamellaStatus != status)
            {
                cryoParameters.LamellaStatus = status;
                cryoParameters.TimelineItems.Add(new SiteTimelineNote(DateTime.Now, string.Format("Status changed to '{0}'", status)));
            }
        }


        /// <summary>
        /// Always returns the same collection instance, so the view binds once and sees the
        /// rebuilds performed by UpdateTimeline.
        /// </summary>
        public ObservableCollection<SiteTimelineItemViewModel> TimelineItems
        {
            get
            {
                return timelineItems;
            }
        }

        public SiteTimelineItemViewModel SelectedTimelineItem
        {
            get
            {
                return selectedTimelineItem;
            }
            set
            {
                if (selectedTimelineItem != value)
                {
                    selectedTimelineItem = value;
                    OnPropertyChanged("SelectedTimelineItem");
                }
            }
        }
        public bool AddNoteEnabled
        {
            get
            {
                return addNoteEnabled;
            }
            private set
            {
                if (addNoteEnabled != value)
                {
                    addNoteEnabled = value;
                    OnPropertyChanged("AddNoteEnabled");
                }
            }
        }
        public ICommand AddNoteCommand
        {
            get
            {
                if (addNoteCommand == null)
                {
                    addNoteCommand = new RelayCommand((param) => { AddNote(); });
                }
                return addNoteCommand;
            }
        }
        public bool AddFileEnabled
        {
            get
            {
                return addFileEnabled;
            }
            private set
            {
                if (addFileEnabled != value)
                {
                    addFileEnabled = value;
                    OnPropertyChanged("AddFileEnabled");
                }
            }
        }
        public ICommand AddFileCommand
        {
            get
            {
                if (addFileCommand == null)
                {
                    addFileCommand = new RelayCommand((param) => { AddFile(); });
                }
                return addFileCommand;
            }
        }

        /// <summary>
        /// Nothing is added unless the prompt reports Success.
        /// </summary>
        private void AddNote()
        {
            StringPromptResults result = dlgService.PromptForString("Note", "Type your note:", "", false, 300, 100, true);
            if (result.Result == MessageDialog.Result.Success)
            {
                AddNote(result.Value);
            }
        }
        /// <summary>
        /// Stamps the note with the local time. Adding it raises CollectionChanged, which rebuilds
        /// the timeline.
        /// </summary>
        private void AddNote(string note)
        {
            cryoParameters.TimelineItems.Add(new SiteTimelineNote(DateTime.Now, note));
        }
        /// <summary>
        /// The file is copied into storage under the annotation layer's Guid. Only the returned
        /// project-relative path is recorded, which is the same path the delete handler later
        /// passes back to the storage service. A null store result adds nothing and shows no
        /// message.
        /// </summary>
        private void AddFile()
        {
            FilePromptResults result = dlgService.PromptForOpenFile("Select file to attach", "", "", "All Files (*.*)|*.*", "");
            if (result.Result == MessageDialog.Result.Success)
            {
                // !!! Attach only files pinned to annotation layer!
                // (c.f. CreateEditAnnotationViewModel _AttachFileCommandMethod)
                IDataStoreResult dataRes = dataStorageService.StoreFileForLayer(result.SelectedFilename, annotationLayer.Guid, pluginDescriptor, false);
                if (dataRes != null)
                {
                    cryoParameters.TimelineItems.Add(new SiteTimelineFile(DateTime.Now, dataRes.PathInProject));
                }
            }
        }
    }
}
