/*
 * Runs the dialog for finding the eucentric position. It records stage states at different tilts
 * and passes them all to the stage calculator. The constructor and Start seed stageStates with the
 * current state. The tilt command moves the stage on a pool thread, and position and lock events
 * keep TiltEnabled and CalculateEnabled current. The calculate command adds one more state,
 * computes the position, stores it in EucentricPosition and calls Close, which detaches the event
 * handlers and raises Closing.
 */
using Rendario.Applications.Perseus.Base.Interfaces;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Plugin.SEM.Interoperability;
using Maps.Logging;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using MessageDialog = Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog;
using Maps.Plugins.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Maps.Plugins.Interfaces.Services.DialogService;

namespace Rendario.Applications.Perseus.Plugin.Cryo.ViewModels
{
    public class FindEucentricPosViewModel : ViewModelBase, IClosing
    {
        #region SEM interfaces
        
        IDialogService dialogService;
        ISystemLockService systemLockService;
        ISemManager semManager;

        #endregion

        #region Private member variables

        /// <summary>
        /// When true, each tilt move made by ChangeTilt is followed by the Y/Z world move computed
        /// in CompensateTiltChange.
        /// </summary>
        bool useTiltCompensation = false;
        Position eucentricPosition;
        bool eucentricPositionSet = false;

        /// <summary>
        /// Recorded stage states; element 0 is the reference tilt for UpdateCalculateEnabled, and
        /// the whole list is handed to CalculateEucentricPosition.
        /// </summary>
        List<ISemStageState> stageStates = new List<ISemStageState>();

        RelayCommand startCommand;
        RelayCommand tiltCommand;
        RelayCommand addPosCommand;
        RelayCommand calculateEucentricCommand;

        /// <summary>
        /// Degrees per unit of the tilt command parameter; the view picks it from
        /// availableTiltSteps.
        /// </summary>
        int tiltStep;
        List<int> availableTiltSteps;
        private bool tiltEnabled;
        private bool calculateEnabled;

        private bool isClosing;

        #endregion

        #region Constructor and private methods

        /// <summary>
        /// The event handlers attached here stay attached until Close removes them.
        /// </summary>
        public FindEucentricPosViewModel(bool useTiltCompensation, ISemManager semManager, IDialogService dialogService, ISystemLockService systemLockService)
        {
            this.dialogService = dialogService;
            this.semManager = semManager;
            this.systemLockService = systemLockService;
            this.useTiltCompensation = useTiltCompensation;

            this.startCommand = new RelayCommand(param => Start());
            // The command parameter is a string parsed as a number and multiplied by TiltStep,
            // e.g. "-1" with TiltStep 5 tilts by -5 degrees.
            this.tiltCommand = new RelayCommand(param => ChangeTilt(double.Parse(param as string) * TiltStep));
            this.addPosCommand = new RelayCommand(param => AddStagePosToCalculation());
            this.calculateEucentricCommand = new RelayCommand(param => CalculateEucentricPosition());

            this.semManager.Stage.CurrentMechanicalPositionChanged += SemManager_CurrentMechanicalPositionChanged;
            this.systemLockService.IsLockedChanged += SystemLockService_IsLockedChanged;

            availableTiltSteps = new List<int>() { 2, 5, 10 };

            tiltStep = 10;
            tiltEnabled = !systemLockService.IsLocked;
            calculateEnabled = false;
            // Seeds the list with the starting state, so the state added by
            // CalculateEucentricPosition makes at least two entries.
            AddStagePosToCalculation();
        }

        private void SemManager_CurrentMechanicalPositionChanged(object sender, StagePositionChangedEventArgs e)
        {
            UpdateCalculateEnabled();
        }

        private void SystemLockService_IsLockedChanged(object sender, EventArgs e)
        {
            TiltEnabled = !systemLockService.IsLocked;
            UpdateCalculateEnabled();
        }

        /// <summary>
        /// Recomputed on every stage position change and lock change. Example: first recorded tilt
        /// 0°, current 0.8° gives 0.8 and keeps it disabled, while current 1.5° enables it; a
        /// missing tilt on either side also keeps it disabled.
        /// </summary>
        private void UpdateCalculateEnabled()
        {
            // if system is locked, disable
            if (systemLockService.IsLocked)
            {
                CalculateEnabled = false;
                return;
            }

            // otherwise, calculate enabled iff current tilt differs from the first added pos by more than one degree
            bool calc = false;
            // Start clears and refills the list on the UI thread, so it is read under its lock.
            lock (stageStates)
            {
                if (stageStates.Count > 0)
                {
                    if (stageStates[0].MechanicalPosition.AT.HasValue)
                    {
                        if (this.semManager.Stage.CurrentMechanicalPosition.AT.HasValue)
                        {
                            double tiltDifference = Math.Abs(semManager.Stage.CurrentMechanicalPosition.AT.Value.Degrees - stageStates[0].MechanicalPosition.AT.Value.Degrees);
                            // The comparison is strict, so a difference of exactly 1.0 degree
                            // leaves calculation disabled.
                            if (tiltDifference > 1.0)
                            {
                                calc = true;
                            }
                        }

                    }
                }
            }
            CalculateEnabled = calc;
        }

        private void Start()
        {
            // Clearing the flag makes the next EucentricPosition assignment store and notify even
            // if the value equals the old one.
            EucentricPositionSet = false;
            lock (stageStates)
            {
                stageStates.Clear();
                // The current state becomes the new reference entry at index 0.
                AddStagePosToCalculation();
            }
        }

        private void AddStagePosToCalculation()
        {
            stageStates.Add(semManager.Stage.StageCalculator.GetStageState());
        }

        /// <summary>
        /// The current state is appended before the calculation. If the calculation fails, that
        /// state stays in the list and the dialog stays open, so the user can tilt and try again
        /// with all states gathered so far.
        /// </summary>
        private void CalculateEucentricPosition()
        {
            AddStagePosToCalculation();
            
            Position position;
            try
            {
                position = semManager.Stage.StageCalculator.CalculateEucentricPosition(stageStates);

            }
            catch (Exception exc)
            {
                Log.WriteException("Exception thrown during eucentric position calculation.", "Developer2", "FindEucentricPosViewModel", exc);
                dialogService.ShowMessage("Error", "Cannot calculate eucentric position. Please try to tilt stage again and move to lamella site.", MessageDialog.ButtonPreset.Ok, MessageDialog.DialogIcon.Error);
                return;
            }
            // The setter also sets EucentricPositionSet; Close then runs only after a successful
            // calculation.
            EucentricPosition = position;
            Close();
        }

        /// <summary>
        /// difference is in degrees, relative to the tilt read when the pool work item runs.
        /// </summary>
        private void ChangeTilt(double difference)
        {
            if (systemLockService.IsLocked)
            {
                return;
            }

            // Tilting stays disabled while the stage moves and is enabled again once the move is
            // done, unless the system got locked meanwhile.
            TiltEnabled = false;
            // The stage move runs on a pool thread so the UI is not blocked; a failed move is
            // logged and shown there.
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    // move the stage to new tilt
                    double previousTilt = semManager.Stage.CurrentMechanicalPosition.AT.Value.Degrees;
                    // The target Position is built with only AT given, from the previous tilt plus
                    // the difference.
                    semManager.Stage.MoveToMechanical(this, new Position(AT: Angle.FromDegrees(previousTilt + difference)));
                    if (useTiltCompensation)
                    {
                        CompensateTiltChange(previousTilt);
                    }
                }
                catch (Exception exc)
                {
                    Log.WriteException("Exception thrown during stage tilt.", "Developer2", "FindEucentricPosViewModel", exc);
                    dialogService.ShowMessage("Error", "Cannot tilt stage.", MessageDialog.ButtonPreset.Ok, MessageDialog.DialogIcon.Error);
                }
                // Reached after both success and failure, so tilting is re-enabled from the pool
                // thread unless the system is locked.
                TiltEnabled = !systemLockService.IsLocked;
            });
        }

        /// <summary>
        /// Uses the measured tilt change, not the requested one. With d = wd − wdEucentric, the
        /// shifts d·sin(Δ) and d·(cos(Δ) − 1) are how far a point at distance d moves when rotated
        /// by Δ. Example: d = 100 µm and Δ = 10° give Y ≈ 17.36 µm and Z ≈ −1.52 µm.
        /// </summary>
        private void CompensateTiltChange(double previousTilt)
        {
            double currentTilt = semManager.Stage.CurrentMechanicalPosition.AT.Value.Degrees;
            double deltaTilt = currentTilt - previousTilt;
            double deltaTiltInRad = deltaTilt * Math.PI / 180.0;

            double wd = semManager.Stage.GetWD(SemBeamType.ELECTRON).Micrometers;
            double wdEucentric = semManager.Stage.EucentricWD.Micrometers;

            double shiftY = Math.Sin(deltaTiltInRad) * (wd - wdEucentric);
            double shiftZ = (Math.Cos(deltaTiltInRad) - 1) * (wd - wdEucentric);

            // A relative move in world coordinates, with X given explicitly as zero.
            semManager.Stage.MoveByInWorld(this, new Position(X: Length.FromMicrometers(0), Y: Length.FromMicrometers(shiftY), Z: Length.FromMicrometers(shiftZ)));
        }

        #endregion

        #region Public properties

        public Position EucentricPosition
        {
            get { return eucentricPosition; }
            private set
            {
                // Stores and notifies on the first assignment after a reset, or whenever the value
                // differs.
                if (!EucentricPositionSet || eucentricPosition != value)
                {
                    eucentricPosition = value;
                    EucentricPositionSet = true;
                    OnPropertyChanged("EucentricPosition");
                }
            }
        }
        public bool EucentricPositionSet
        {
            get { return eucentricPositionSet; }
            private set
            {
                if (eucentricPositionSet != value)
                {
                    eucentricPositionSet = value;
                    OnPropertyChanged("EucentricPositionSet");
                }
            }
        }

        /// <summary>
        /// Returns the backing list itself rather than a copy.
        /// </summary>
        public IList<int> AvailableTiltSteps { get { return availableTiltSteps; } }

        public int TiltStep
        {
            get { return tiltStep; }
            set
            {
                if (tiltStep != value)
                {
                    tiltStep = value;
                    OnPropertyChanged("TiltStep");
                }
            }
        }

        public bool TiltEnabled
        {
            get { return tiltEnabled; }
            private set
            {
                if (tiltEnabled!=value)
                {
                    tiltEnabled = value;
                    OnPropertyChanged("TiltEnabled");
                }
            }
        }

        public bool CalculateEnabled
        {
            get { return calculateEnabled; }
            private set
            {
                if (calculateEnabled!=value)
                {
                    calculateEnabled = value;
                    OnPropertyChanged("CalculateEnabled");
                }
            }
        }

        #region User commands

        public RelayCommand StartCommand { get { return startCommand; } }
        public RelayCommand TiltCommand { get { return tiltCommand; } }
        public RelayCommand AddPosCommand { get { return addPosCommand; } }
        public RelayCommand CalculateEucentricCommand { get { return calculateEucentricCommand; } }

        #endregion
        #endregion
        #region IMapsView implementation

        #region IMapsDialog implementation

        public bool IsClosing
        {
            get { return isClosing; }
            private set
            {
                if(isClosing != value)
                {
                    isClosing = value;
                    OnPropertyChanged("IsClosing");
                }
            }
        }

        public event EventHandler Closing;
        /// <summary>
        /// Guarded by IsClosing, so repeated calls do nothing until SetClosed. The guarded branch
        /// detaches both handlers, so UpdateCalculateEnabled and lock updates stop, and then raises
        /// Closing.
        /// </summary>
        private void Close()
        {
            if (!IsClosing)
            {
                semManager.Stage.CurrentMechanicalPositionChanged -= SemManager_CurrentMechanicalPositionChanged;
                systemLockService.IsLockedChanged -= SystemLockService_IsLockedChanged;
                IsClosing = true;
                Closing?.Invoke(this, EventArgs.Empty);
            }

        }
        /// <summary>
        /// Only resets the flag; the handlers detached by Close are not attached again.
        /// </summary>
        public void SetClosed() { IsClosing = false; }

        #endregion

        #endregion

    }
}
