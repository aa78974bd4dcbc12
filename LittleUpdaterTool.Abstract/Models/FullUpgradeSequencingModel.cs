/*
 * Waits for one controller, connects, runs the validation of each update sequence in turn until
 * one passes, then runs that sequence's segments in order, and turns each way this can end into an
 * UpgradeStateEnum value and a message for the user. A Modbus, timeout or communication error
 * thrown during validation or segments leads to the recovery offer, if the controller still
 * answers its bootloader. While the offer is open, the choice is held in a TaskCompletionSource
 * field, so the Request methods do nothing at other times. The finally block disconnects the
 * device whenever it is still connected or connecting.
 */
using LittleUpdaterTool.Abstract.Enums;
using LittleUpdaterTool.Abstract.Resources;
using LittleUpdaterTool.Abstract.Sequences;
using LittleUpdaterTool.Abstract.Sequences.Base;
using LittleUpdaterTool.Abstract.Services;
using PriviTo.Abstractions.Enumerations;
using PriviTo.Abstractions.JALRAVO;
using PriviTo.Abstractions.JALRAVODevice;
using PriviTo.Abstractions.JALRAVODeviceRepository;
using static LittleUpdaterTool.Abstract.Sequences.Base.UpgradeStateEnum;

namespace LittleUpdaterTool.Abstract.Models;

public interface IFullUpgradeSequencingModel
{
    bool FirmwareRecoveryOptionAvailable { get; }
    bool BootloaderRecoveryOptionAvailable { get; }
    event EventHandler? RecoveryOptionAvailableChanged;
    Task<UpgradeStateEnum> BeginUpdateSequence();
    void RequestFirmwareRecovery();
    void RequestBootloaderUpdateRecovery();
    void RequestBootloaderUpgraderRecovery();
}

/// <summary>
/// Takes one plugged-in controller through the update sequence that fits it, and offers the
/// recovery when the controller is left waiting in its bootloader.
/// </summary>
public class FullUpgradeSequencingModel : IFullUpgradeSequencingModel
{
    private readonly ISequencesRepositoryModel _sequencesRepositoryModel;
    private readonly IUserInterfaceService _userInterfaceService;
    private readonly IJalravoDeviceRepository _deviceRepository;

    /// <summary>
    /// Set while recovery is offered; completes with the chosen start point, or null when the
    /// controller is unplugged.
    /// </summary>
    private TaskCompletionSource<RecoveryStartPoint?>? _recoveryRequest;

    public FullUpgradeSequencingModel(ISequencesRepositoryModel sequencesRepositoryModel, IUserInterfaceService userInterfaceService, IJalravoDeviceRepository deviceRepository)
    {
        _sequencesRepositoryModel = sequencesRepositoryModel;
        _userInterfaceService = userInterfaceService;
        _deviceRepository = deviceRepository;
    }

    /// <summary>
    /// Set by setRecoveryOptions: true only while offerRecovery is waiting for a choice and the
    /// schema gave a recovery sequence; it goes back to false when the wait ends.
    /// </summary>
    public bool FirmwareRecoveryOptionAvailable { get; private set; }

    /// <summary>
    /// True only while waiting and the recovery sequence reports BootloaderRecoveryAvailable.
    /// </summary>
    public bool BootloaderRecoveryOptionAvailable { get; private set; }

    /// <summary>
    /// Raised after every change of the two option properties, the reset when the wait ends
    /// included.
    /// </summary>
    public event EventHandler? RecoveryOptionAvailableChanged;

    /// <summary>
    /// TrySetResult lets only the first request or the unplug settle the wait; later calls, and
    /// calls made while nothing is offered, are ignored.
    /// </summary>
    public void RequestFirmwareRecovery() => _recoveryRequest?.TrySetResult(RecoveryStartPoint.Firmware);

    public void RequestBootloaderUpdateRecovery() => _recoveryRequest?.TrySetResult(RecoveryStartPoint.Bootloader);

    public void RequestBootloaderUpgraderRecovery() => _recoveryRequest?.TrySetResult(RecoveryStartPoint.Upgrader);

    /// <summary>
    /// Handles one controller from plug-in to outcome. The inner catch sends communication failures
    /// to the recovery offer. The outer catches map a DiscardControllerException, a cancellation or
    /// any other exception to a state, and this includes exceptions thrown by the recovery itself.
    /// Once the device is released, the method hides progress and reports the outcome text. Every
    /// outcome other than Updated or Recovered is also shown in an awaited alert.
    /// </summary>
    public async Task<UpgradeStateEnum> BeginUpdateSequence()
    {
        IJalravoGenericDevice? device = null;
        UpgradeStateEnum state;
        string detail = "";
        try
        {
            try
            {
                device = await waitForDevice();
                // A Connect that fails or throws gives CommErrorRequestRestart and never reaches
                // recovery, because connect catches its own exceptions.
                state = await connect(device) ? await runMatchingSequence(device) : CommErrorRequestRestart;
            }
            catch (Exception e) when (e is ModBusException or TimeoutException or CommunicationErrorException)
            {
                // An exception thrown inside offerRecovery is not caught here and falls to the
                // outer handlers.
                state = await offerRecovery(device!);
            }
        }
        catch (DiscardControllerException)
        {
            state = BootloadFailedDiscard;
        }
        catch (OperationCanceledException)
        {
            state = RequestRestartUpdate;
        }
        catch (Exception e)
        {
            state = UnknownError;
            // The exception message is added only to the alert text, not to the status message.
            detail = "\n\n" + e.Message;
        }
        finally
        {
            if (device?.ConnectionState is JALRAVOConnectionState.CONNECTED or JALRAVOConnectionState.CONNECTING)
                await device.Disconnect();
        }

        _userInterfaceService.SetProgressStyle(ProgressStyle.Hide);
        // The message is passed as a factory, so it can be rebuilt later in another language.
        _userInterfaceService.ReportStatusMessage(() => textOf(state));
        if (state is not (Updated or Recovered))
            await _userInterfaceService.AlertAsync(textOf(state) + detail, StringResources.label_Error, StringResources.interact_Ok);
        return state;
    }

    /// <summary>
    /// The text that tells the user each outcome.
    /// </summary>
    private static string textOf(UpgradeStateEnum state) => state switch
    {
        Updated => StringResources.sentence_plugInNextController,
        Recovered => StringResources.sentence_firmwareUpdated,
        CommErrorRequestRestart => StringResources.sentence_commErrorRequestRestart,
        NoSequenceFoundDiscard => StringResources.sentence_noSequenceFoundDiscard,
        SequenceFailedDiscard => StringResources.sentence_sequenceFailedDiscard,
        BootloadFailedDiscard => StringResources.sentence_bootloadfailedDiscard,
        CouldNotRecoverDiscard => StringResources.sentence_couldNotRecoverDiscard,
        UnplugExitReason => StringResources.sentence_unplugExitReason,
        SequenceFailedCommErrorDiscard => StringResources.sentence_sequenceFailedCommErrorDiscard,
        RequestRestartUpdate => StringResources.sentence_requestRestartUpdate,
        _ => StringResources.sentence_unknownError
    };

    /// <summary>
    /// The first device in the repository, or the first one added after asking for it.
    /// </summary>
    private async Task<IJalravoGenericDevice> waitForDevice()
    {
        // The handler is subscribed before the repository is checked, so a device added between
        // the check and the wait is still caught.
        var added = new TaskCompletionSource<IJalravoGenericDevice>();
        EventHandler<DeviceRepositoryChangeArgs> onChange = (sender, args) =>
        {
            // Only the first added device is taken. An event with no additions leaves the wait
            // open.
            var device = args.DevicesAdded?.FirstOrDefault();
            if (device != null)
                added.TrySetResult(device);
        };
        _deviceRepository.DeviceRepositoryChange += onChange;
        try
        {
            var present = _deviceRepository.JalravoDevices.FirstOrDefault();
            if (present != null)
                return present;

            _userInterfaceService.ReportStatusMessage(() => StringResources.sentence_plugItIn);
            // There is no timeout or cancellation here: this waits until a device is added.
            return await added.Task;
        }
        finally
        {
            // Unsubscribes on every exit, so the handler is not left on the repository after this
            // call.
            _deviceRepository.DeviceRepositoryChange -= onChange;
        }
    }

    /// <summary>
    /// Any exception from Connect counts as a failed connection, just like Connect returning false.
    /// </summary>
    private async Task<bool> connect(IJalravoGenericDevice device)
    {
        _userInterfaceService.ReportStatusMessage(() => StringResources.sentence_establishComm);
        try
        {
            return await device.Connect();
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Sequences are tried in list order, and the first whose validation returns true is run. No
    /// later sequence is tried after that, even if the matched one fails. Example: if A's
    /// validation returns false and B's returns true, B's segments run; if B's second segment
    /// returns false, its third never runs and the result is SequenceFailedDiscard. Exceptions from
    /// validation or segments pass up to BeginUpdateSequence.
    /// </summary>
    private async Task<UpgradeStateEnum> runMatchingSequence(IJalravoGenericDevice device)
    {
        UpgradeSequence? match = null;
        foreach (var sequence in _sequencesRepositoryModel.UpgradeSequences)
        {
            if (await sequence.ValidationSequence.RunUpgradeSequence(device))
            {
                match = sequence;
                break;
            }
        }
        if (match == null)
            return NoSequenceFoundDiscard;

        foreach (var segment in match.SegmentSequences)
        {
            if (!await segment.RunUpgradeSequence(device))
                return SequenceFailedDiscard;
        }
        return Updated;
    }

    /// <summary>
    /// When the controller answers its bootloader, offers the recovery and runs it from the start
    /// point the user asks for, unless the controller is unplugged first.
    /// </summary>
    private async Task<UpgradeStateEnum> offerRecovery(IJalravoGenericDevice device)
    {
        // A controller that does not answer its bootloader is discarded here without any options
        // being offered.
        if (!await device.PingBootloader())
            return SequenceFailedCommErrorDiscard;

        var recoverySequence = _sequencesRepositoryModel.RecoverySequence;
        // The field lets the Request methods complete this wait. The local copy keeps the unplug
        // handler tied to this particular wait.
        var request = _recoveryRequest = new TaskCompletionSource<RecoveryStartPoint?>();
        EventHandler<DeviceRepositoryChangeArgs> onChange = (sender, args) =>
        {
            // When this device is removed, the wait ends with null, which becomes
            // UnplugExitReason.
            if (args.DevicesRemoved?.Contains(device) == true)
                request.TrySetResult(null);
        };
        _deviceRepository.DeviceRepositoryChange += onChange;
        RecoveryStartPoint? startPoint;
        try
        {
            // Firmware recovery is offered whenever a recovery sequence exists; bootloader
            // recovery is offered only if that sequence also reports it as available.
            setRecoveryOptions(recoverySequence != null, recoverySequence?.BootloaderRecoveryAvailable == true);
            _userInterfaceService.ReportStatusMessage(() => StringResources.sentence_ifRecoveryNeeded);
            // Waits with no timeout until a request arrives or the device is removed.
            startPoint = await request.Task;
        }
        finally
        {
            _deviceRepository.DeviceRepositoryChange -= onChange;
            // Cleared before the recovery runs, so Request calls made during or after it are
            // ignored.
            _recoveryRequest = null;
            setRecoveryOptions(false, false);
        }

        if (startPoint == null)
            return UnplugExitReason;
        // The chosen start point is passed to the recovery sequence; a false result gives
        // CouldNotRecoverDiscard.
        return await recoverySequence!.RunRecoverySequence(device, startPoint.Value) ? Recovered : CouldNotRecoverDiscard;
    }

    /// <summary>
    /// Both flags are set before the single event, so handlers read a matching pair.
    /// </summary>
    private void setRecoveryOptions(bool firmware, bool bootloader)
    {
        FirmwareRecoveryOptionAvailable = firmware;
        BootloaderRecoveryOptionAvailable = bootloader;
        RecoveryOptionAvailableChanged?.Invoke(this, EventArgs.Empty);
    }
}
