using System;
using System.Linq;
using LittleUpdaterTool.Abstract.Models;
using LittleUpdaterTool.Abstract.Sequences;
using LittleUpdaterTool.Abstract.ViewModels.Base;
using CommunityToolkit.Mvvm.Input;

namespace LittleUpdaterTool.Abstract.ViewModels
{
    /// <summary>
    /// Replacement for MainWindowController class.  Provides logic to function as the ViewModel for the MainWindow GUI.
    /// </summary>
    public class MainViewModel : BaseViewModel, IMainViewModel
    {

        #region Internal Dependencies
        
        /// <summary>
        /// For starting Update Sequence and Bootloader/Software Recovery sequences.
        /// </summary>
        private readonly IFullUpgradeSequencingModel _fullUpgradeSequencingModel;

        /// <summary>
        /// For checking on the state of the RecoverySequence for presense of bootloader/software Recovery Upgrader.
        /// </summary>
        private readonly ISequencesRepositoryModel _sequencesRepositoryModel;

        private readonly IRefreshSequenceRepositoryModelSequence _refreshSequenceRepositoryModelSequence;
        #endregion

        public MainViewModel(IFullUpgradeSequencingModel fullUpgradeSequencingModel, ISequencesRepositoryModel sequencesRepositoryModel, IRefreshSequenceRepositoryModelSequence refreshSequenceRepositoryModelSequence)
        {
            _fullUpgradeSequencingModel = fullUpgradeSequencingModel;
            _sequencesRepositoryModel = sequencesRepositoryModel;
            _refreshSequenceRepositoryModelSequence = refreshSequenceRepositoryModelSequence;


            // Upgrading is only offered when no sequence is running and the repository holds at
            // least one upgrade sequence; a null or empty list keeps the command disabled.
            BeginUpgradeSequenceCommand = new RelayCommand(beginUpgradeSequenceCommand, () => !IsSequenceRunning && _sequencesRepositoryModel.UpgradeSequences != null && _sequencesRepositoryModel.UpgradeSequences.Any());
            PopulateSequenceRepositoryCommand = new RelayCommand(populateSequenceRepositoryCommand, () => !IsSequenceRunning);
            // Recovery commands are the reverse of the others: they are enabled only while a
            // sequence is running and the model reports that the matching recovery option is
            // available.
            AttemptRecoverWithBootloaderUpgraderInstall = new RelayCommand(attemptRecoverWithBootloadUpgraderInstall, () => IsSequenceRunning && _fullUpgradeSequencingModel.BootloaderRecoveryOptionAvailable);
            AttemptRecoverWithBootloaderUpgrade = new RelayCommand(attemptRecoverWithBootloadUpgrade, () => IsSequenceRunning && _fullUpgradeSequencingModel.BootloaderRecoveryOptionAvailable);
            AttemptRecoverWithFirmwareUpgrade = new RelayCommand(attemptRecoverWithFirmwareUpgrade, () => IsSequenceRunning && _fullUpgradeSequencingModel.FirmwareRecoveryOptionAvailable);

            // The Begin command's CanExecute reads the repository, so it has to be re-queried
            // whenever the sequence collection changes; the two config flags are raised for the
            // same reason.
            _sequencesRepositoryModel.SequenceCollectionChangeEvent +=
                (object? sender, EventArgs args) =>
                {
                    BeginUpgradeSequenceCommand.NotifyCanExecuteChanged();
                    OnPropertyChanged(nameof(IsFirmareRecoveryPartOfConfig));
                    OnPropertyChanged(nameof(IsBootloaderRecoveryPartOfConfig));
                };

            // Recovery availability is owned by the sequencing model, so the three recovery
            // commands re-query their CanExecute when it changes.
            _fullUpgradeSequencingModel.RecoveryOptionAvailableChanged +=
                (object? sender, EventArgs args) =>
                {
                    AttemptRecoverWithBootloaderUpgraderInstall.NotifyCanExecuteChanged();
                    AttemptRecoverWithBootloaderUpgrade.NotifyCanExecuteChanged();
                    AttemptRecoverWithFirmwareUpgrade.NotifyCanExecuteChanged();
                };

        }

        /// <summary>
        /// Used to Invoke the Begin Update Sequence Command
        /// </summary>
        public RelayCommand BeginUpgradeSequenceCommand { get; }
        
        /// <summary>
        /// Used to Invoke the Populate Update Sequences Command
        /// </summary>
        public RelayCommand PopulateSequenceRepositoryCommand { get; }

        /// <summary>
        /// Used to Invoke the Attempt Recover With Bootloader Upgrader Command
        /// </summary>
        public RelayCommand AttemptRecoverWithBootloaderUpgraderInstall { get; }

        /// <summary>
        /// Used to Invoke the Attempt Recover With Bootloader Upgrade Command
        /// </summary>
        public RelayCommand AttemptRecoverWithBootloaderUpgrade { get; }

        /// <summary>
        /// Used to Invoke the Attempt Recover With Firmware Upgrade Command
        /// </summary>
        public RelayCommand AttemptRecoverWithFirmwareUpgrade { get; }

        /// <summary>
        /// Update all commands that use CanExecute based on the IsSequenceRunning state.
        /// </summary>
        public bool IsSequenceRunning
        {
            get => _sequenceRunning;
            // Every command's CanExecute depends on this flag, so all five are notified after each
            // change, including the recovery commands whose state inverts.
            private set
            {
                SetProperty(ref _sequenceRunning, value);
                BeginUpgradeSequenceCommand.NotifyCanExecuteChanged();
                PopulateSequenceRepositoryCommand.NotifyCanExecuteChanged();
                AttemptRecoverWithBootloaderUpgraderInstall.NotifyCanExecuteChanged();
                AttemptRecoverWithBootloaderUpgrade.NotifyCanExecuteChanged();
                AttemptRecoverWithFirmwareUpgrade.NotifyCanExecuteChanged();
            }
        }
        private bool _sequenceRunning;


        /// <summary>
        /// Property signifies that firmware recovery is part of the upgrade session.
        /// </summary>
        public bool IsFirmareRecoveryPartOfConfig => _sequencesRepositoryModel.RecoverySequence != null;

        /// <summary>
        /// Property signifies that bootloader recovery is part of the upgrade session.
        /// </summary>
        public bool IsBootloaderRecoveryPartOfConfig => _sequencesRepositoryModel.RecoverySequence != null && _sequencesRepositoryModel.RecoverySequence.BootloaderRecoveryAvailable;

        /// <summary>
        /// Command bound to the BeginUpdatingCommand
        /// </summary>
        private async void beginUpgradeSequenceCommand()
        {
            // CanExecute may be stale when the command fires, so the running state is checked
            // again here.
            if (IsSequenceRunning)
                return;

            // The flag stays set for the whole awaited sequence, which keeps refresh disabled and
            // recovery enabled while the update runs.
            IsSequenceRunning = true;
            await _fullUpgradeSequencingModel.BeginUpdateSequence();
            IsSequenceRunning = false;
        }

        /// <summary>
        /// Command bound to the ReadUpdateConfig Command
        /// </summary>
        private async void populateSequenceRepositoryCommand()
        {
            // Refreshing is refused while a sequence runs; the flag is not set during the refresh
            // itself.
            if (IsSequenceRunning)
                return;

            await _refreshSequenceRepositoryModelSequence.RefreshRepository();
        }

        /// <summary>
        /// Command bound to the AttemptRecoverWithBootloaderUpgraderInstall
        /// </summary>
        private void attemptRecoverWithBootloadUpgraderInstall()
        {
            // The command guard is repeated here so a stale CanExecute cannot start a recovery
            // request outside a running sequence.
            if (!(IsSequenceRunning && _fullUpgradeSequencingModel.BootloaderRecoveryOptionAvailable))
                return;
            _fullUpgradeSequencingModel.RequestBootloaderUpgraderRecovery();
        }

        /// <summary>
        /// Command bound to the AttemptRecoverWithBootloaderUpgrade
        /// </summary>
        private void attemptRecoverWithBootloadUpgrade()
        {
            if (!(IsSequenceRunning && _fullUpgradeSequencingModel.BootloaderRecoveryOptionAvailable))
                return;
            _fullUpgradeSequencingModel.RequestBootloaderUpdateRecovery();
        }

        /// <summary>
        /// Command bound to the AttemptRecoverWithFirmwareUpgrade
        /// </summary>
        private void attemptRecoverWithFirmwareUpgrade()
        {
            if (!(IsSequenceRunning && _fullUpgradeSequencingModel.FirmwareRecoveryOptionAvailable))
                return;
            _fullUpgradeSequencingModel.RequestFirmwareRecovery();
        }


    }

}
