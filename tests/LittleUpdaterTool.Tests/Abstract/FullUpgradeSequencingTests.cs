/*
 * Drives FullUpgradeSequencingModel end to end against a recording user interface, a device
 * repository the test plugs devices into by hand, and a simulated controller whose register 1
 * holds 42. Each test fills the repository through RefreshSequences, then plugs in, unplugs or
 * reconfigures a device before or after starting BeginUpdateSequence, so the awaited task resolves
 * only once the model has seen the device. Outcomes are read from the returned UpgradeStateEnum,
 * the recorded statuses, alerts and progress style, the controller's recorded writes and, in the
 * last test, which MainViewModel commands can execute.
 */
using LittleUpdaterTool.Abstract.Core;
using LittleUpdaterTool.Abstract.Enums;
using LittleUpdaterTool.Abstract.Models;
using LittleUpdaterTool.Abstract.Resources;
using LittleUpdaterTool.Abstract.Sequences.Base;
using LittleUpdaterTool.Abstract.ViewModels;
using PriviTo.Abstractions.Enumerations;
using static LittleUpdaterTool.Tests.Abstract.Sequences;

namespace LittleUpdaterTool.Tests.Abstract;

public class FullUpgradeSequencingTests
{
    private readonly RecordingUserInterfaceService _ui = new();
    private readonly TestDeviceRepository _devices = new();
    private readonly SequencesRepositoryModel _repository;
    private readonly FullUpgradeSequencingModel _model;
    private readonly SimulatedController _controller = new();

    public FullUpgradeSequencingTests()
    {
        _repository = Repository(_ui);
        _model = new FullUpgradeSequencingModel(_repository, _ui, _devices);
        // Register 1 is what every validation built with Parameters((1, ...)) compares, so only a
        // sequence validating (1, 42) fits this controller.
        _controller.Registers[1] = 42;
    }

    [Fact]
    public async Task The_plugged_in_controller_runs_the_sequence_that_matches_it()
    {
        _repository.RefreshSequences(Schema(
            Sequence(Parameters((1, 41)), new ParameterUpgradeSegmentSchema { SerializableParameters = Parameters((5, 1)) }),
            Sequence(Parameters((1, 42)), new ParameterUpgradeSegmentSchema { SerializableParameters = Parameters((6, 2), (7, 3)) })));

        // The task is not awaited yet: the model is waiting for a device, and the plug-it-in
        // status must already be showing before one is added.
        var update = _model.BeginUpdateSequence();
        Assert.Equal(StringResources.sentence_plugItIn, _ui.Statuses.Last());
        _devices.PlugIn(_controller.Device);

        Assert.Equal(UpgradeStateEnum.Updated, await update);
        // Parameters (6, 2) and (7, 3) sit at consecutive addresses, so they arrive as one write
        // at 6 carrying 2 and 3; the write to 5 never happens because that sequence validates
        // against 41.
        Assert.Equal((6, 2, 3), (_controller.Writes.Single().Address, _controller.Writes.Single().Values[0], _controller.Writes.Single().Values[1]));
        Assert.Equal(StringResources.sentence_plugInNextController, _ui.Statuses.Last());
        Assert.Equal(ProgressStyle.Hide, _ui.Progress);
        Assert.Empty(_ui.Alerts);
        // After the sequence the model leaves the controller disconnected, ready for the next one.
        Assert.Equal(JALRAVOConnectionState.DISCONNECTED, _controller.Device.ConnectionState);
    }

    [Fact]
    public async Task A_controller_no_sequence_fits_or_whose_segment_fails_is_discarded()
    {
        // Here the device is already present when the update starts, so no plug-in event follows
        // the start.
        _devices.PlugIn(_controller.Device);
        _repository.RefreshSequences(Schema(Sequence(Parameters((1, 41)))));
        Assert.Equal(UpgradeStateEnum.NoSequenceFoundDiscard, await _model.BeginUpdateSequence());

        _repository.RefreshSequences(Schema(Sequence(Parameters((1, 42)),
            new BootloaderAndFirmwareUpgradeSegmentSchema { BootloaderAndFirmwareUpgradeData = Firmware(1500, 0) })));
        // Reads of 0x100 time out while every other read returns 42, so validation passes and the
        // firmware segment fails; the same model and device serve both runs.
        _controller.Device.ReadFunction = (address, range) => address == 0x100 ? throw new TimeoutException() : Task.FromResult<IEnumerable<short>>(new short[] { 42 });
        Assert.Equal(UpgradeStateEnum.SequenceFailedDiscard, await _model.BeginUpdateSequence());

        // Each discard raises its own alert, in the order the runs happened.
        Assert.Equal(new[] { StringResources.sentence_noSequenceFoundDiscard, StringResources.sentence_sequenceFailedDiscard }, _ui.Alerts);
        Assert.Equal(StringResources.sentence_sequenceFailedDiscard, _ui.Statuses.Last());
        Assert.Equal(ProgressStyle.Hide, _ui.Progress);
    }

    [Fact]
    public async Task Recovery_is_offered_and_run_on_request_and_the_unlicensed_library_refuses_the_firmware_load()
    {
        _repository.RefreshSequences(Schema(Sequence(Parameters((1, 42)))));
        // A bootloader-only device times out on every read but answers the bootloader ping, and
        // with it plugged in the model offers recovery.
        _devices.PlugIn(new BootloaderOnlyDevice());
        var offered = new List<bool>();
        // The handler sees the offer become true and later false; accepting it from inside the
        // handler starts the firmware recovery.
        _model.RecoveryOptionAvailableChanged += (sender, args) =>
        {
            offered.Add(_model.FirmwareRecoveryOptionAvailable);
            if (_model.FirmwareRecoveryOptionAvailable) _model.RequestFirmwareRecovery();
        };

        // The recovery loads the firmware, which the unlicensed library refuses.
        Assert.Equal(UpgradeStateEnum.UnknownError, await _model.BeginUpdateSequence());

        Assert.Equal(new[] { true, false }, offered);
        Assert.Contains(StringResources.sentence_ifRecoveryNeeded, _ui.Statuses);
        Assert.Contains(_ui.Statuses, status => status.StartsWith(StringResources.sentence_updatingFirmware));
        // The single alert begins with the unknown-error sentence and carries the library's
        // message, which mentions the licence.
        Assert.StartsWith(StringResources.sentence_unknownError, _ui.Alerts.Single());
        Assert.Contains("license", _ui.Alerts.Single());
    }

    [Fact]
    public async Task Recovery_ends_when_the_controller_is_unplugged()
    {
        _repository.RefreshSequences(Schema(Sequence(Parameters((1, 42)))));
        var device = new BootloaderOnlyDevice();
        _devices.PlugIn(device);
        _model.RecoveryOptionAvailableChanged += (sender, args) =>
        {
            // Unplugging as soon as recovery is offered ends the wait with UnplugExitReason.
            if (_model.FirmwareRecoveryOptionAvailable) _devices.Unplug(device);
        };

        Assert.Equal(UpgradeStateEnum.UnplugExitReason, await _model.BeginUpdateSequence());
        Assert.Equal(StringResources.sentence_unplugExitReason, _ui.Alerts.Single());
    }

    [Fact]
    public async Task The_main_view_model_enables_commands_by_the_running_state_and_the_recovery_offered()
    {
        var viewModel = new MainViewModel(_model, _repository, null!);
        // Before any sequences load the begin command is disabled; refreshing enables it and
        // reports recovery as part of the configuration, since Schema always supplies a
        // RecoverySchema.
        Assert.False(viewModel.BeginUpgradeSequenceCommand.CanExecute(null));
        _repository.RefreshSequences(Schema(Sequence(Parameters((1, 42)))));
        Assert.True(viewModel.BeginUpgradeSequenceCommand.CanExecute(null));
        Assert.True(viewModel.IsFirmareRecoveryPartOfConfig);

        // Execute returns while the sequence still waits for a device, so IsSequenceRunning is
        // true and the begin, repository and recovery commands are disabled.
        viewModel.BeginUpgradeSequenceCommand.Execute(null);
        Assert.True(viewModel.IsSequenceRunning);
        Assert.False(viewModel.BeginUpgradeSequenceCommand.CanExecute(null));
        Assert.False(viewModel.PopulateSequenceRepositoryCommand.CanExecute(null));
        Assert.False(viewModel.AttemptRecoverWithFirmwareUpgrade.CanExecute(null));

        var recoveryOffered = new TaskCompletionSource();
        // The handler only completes the source when the offer turns true; the 10 second WaitAsync
        // keeps a missing offer from hanging the test.
        _model.RecoveryOptionAvailableChanged += (sender, args) => { if (_model.FirmwareRecoveryOptionAvailable) recoveryOffered.TrySetResult(); };
        _devices.PlugIn(new BootloaderOnlyDevice());
        await recoveryOffered.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.True(viewModel.AttemptRecoverWithFirmwareUpgrade.CanExecute(null));
        // Only firmware recovery is enabled, because Schema's recovery data carries no bootloader.
        Assert.False(viewModel.AttemptRecoverWithBootloaderUpgrade.CanExecute(null));

        viewModel.AttemptRecoverWithFirmwareUpgrade.Execute(null);
        // Polls up to 500 times at 10 ms, about five seconds, for the recovery run to finish
        // before checking the idle command states.
        for (int i = 0; i < 500 && viewModel.IsSequenceRunning; i++) await Task.Delay(10);
        Assert.False(viewModel.AttemptRecoverWithFirmwareUpgrade.CanExecute(null));
        Assert.True(viewModel.BeginUpgradeSequenceCommand.CanExecute(null));
    }
}
