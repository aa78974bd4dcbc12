/*
 * Drives a device through a recovery chain that can begin at one of three steps: installing a
 * bootloader upgrader, loading the bootloader, or loading the firmware, with each later step
 * running after the one chosen. Every step streams an image from the shared recovery data into the
 * device through LoadEhxStream and reports progress and status through the UI service. On a link
 * failure a step asks the user whether to retry, and rethrows if they decline. After the firmware
 * load, the device is polled until it answers again. RunRecoverySequence turns Modbus, timeout and
 * link failures into a false result instead of an exception.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using PriviTo.Abstractions.JALRAVODevice;
using PriviTo.Abstractions.Services;
using PriviTo.Abstractions.Enumerations;
using LittleUpdaterTool.Abstract.Core;
using LittleUpdaterTool.Abstract.Extensions;
using LittleUpdaterTool.Abstract.Resources;
using LittleUpdaterTool.Abstract.Services;

using static LittleUpdaterTool.Abstract.Sequences.RecoveryStartPoint;
using static LittleUpdaterTool.Abstract.Enums.ProgressStyle;
using static PriviTo.Abstractions.Enumerations.JALRAVOConnectionState;
using PriviTo.Abstractions.JALRAVO;

namespace LittleUpdaterTool.Abstract.Sequences
{
    public class BootloaderAndFirmwareRecoverySegmentSequence :
        IBootloaderAndFirmwareRecoverySegmentSequence
    {
        /// <summary>
        /// Cache details of the Firmware being installed for use by sequences
        /// </summary>
        private readonly BootloaderAndFirmwareRecoveryData _data;

        /// <summary>
        /// Reference Injected UI Service to it wont have to be supplied every sequence
        /// </summary>
        private readonly IUserInterfaceService _userInterfaceService;

        public BootloaderAndFirmwareRecoverySegmentSequence(BootloaderAndFirmwareRecoveryData data, IUserInterfaceService userInterfaceService)
        {
            this._data = data;
            _userInterfaceService = userInterfaceService;
        }

        /// <summary>
        /// Returns true once every step of the chosen chain has completed. An
        /// OperationCanceledException from the firmware wait, or any exception outside the three
        /// filtered types, propagates to the caller.
        /// </summary>
        public async Task<bool> RunRecoverySequence(IJalravoGenericDevice jalravoDevice, RecoveryStartPoint startpoint)
        {
            /* Entry point for the firmware update sequence */
            try
            {
                // Choose where to start the recovery process
                switch (startpoint)
                {
                    // Upgrader start runs all three steps, each awaited before the next begins; a
                    // step only returns after its load has succeeded.
                    case Upgrader:
                        await installBootloadUpgrader(jalravoDevice);
                        await upgradeBootloader(jalravoDevice);
                        await upgradeFirmware(jalravoDevice);
                        break;

                    case Bootloader:
                        await upgradeBootloader(jalravoDevice);
                        await upgradeFirmware(jalravoDevice);
                        break;

                    case Firmware:
                        await upgradeFirmware(jalravoDevice);
                        break;

                    // An undefined enum value throws InvalidOperationException, which is none of
                    // the filtered types, so it reaches the caller.
                    default:
                        throw new InvalidOperationException("Invalid recovery starting point");
                }

                return true;
            }
            catch (Exception e) when
                (e is ModBusException or TimeoutException or RALinkException)
            {
                // Modbus and timeout errors, and link errors the user chose not to retry, end
                // recovery here with false.
                return false;
            }
        }

        /// <summary>
        /// Used by Controller to determine if this Recovery procedure includes Bootloader Recovery
        /// </summary>
        public bool BootloaderRecoveryAvailable => _data.BootloaderAvailable;

        /// <summary>
        /// Loads the Recovery BootloadUpgrader into the controller
        /// </summary>
        /// <returns></returns>
        /// <exception cref="RALinkException"></exception>
        private async Task installBootloadUpgrader(IJalravoGenericDevice jalravoDevice)
        {
            // Update UI
            _userInterfaceService.ReportProgress(0.0);
            _userInterfaceService.SetProgressStyle(Determinate);
            _userInterfaceService.ReportStatusMessage(() => StringResources.sentence_installingBootloaderUpgrader + "\n\n" + StringResources.sentence_DoNotTurnOffEmphasized);

            // Loops until the load succeeds. Each pass asks the data for the stream again and
            // disposes it at the end of the pass.
            while (true)
            {
                try
                {
                    // The load's progress d is mapped to 0.05 + d * 0.95, so a report of 0 shows
                    // as 0.05, 0.5 as 0.525 and 1 as 1.0.
                    using var stream = _data.BootloaderUpgraderData();

                    // Send Upgrade File to Device
                    await jalravoDevice.LoadEhxStream(
                        stream,
                        null,
                        new Progress<double>(
                            (d) => _userInterfaceService.ReportProgress(0.05 + d * 0.95)
                        )
                    );

                    // Leaving the loop here is the only way out other than rethrowing from the
                    // catch below.
                    break;
                }
                catch (RALinkException e)
                {
                    // Only RALinkException is retried. Declining rethrows it out to
                    // RunRecoverySequence, which returns false; accepting resends the whole image.
                    if (!await _userInterfaceService.ConfirmAsync(StringResources.sentence_problemUpgrader + " " + e.Message + "\n\n" + StringResources.sentence_retry, StringResources.label_Error, StringResources.interact_Yes, StringResources.interact_No))
                        throw;
                }
            }
        }

        /// <summary>
        /// Upgrades the Bootloader
        /// </summary>
        /// <returns></returns>
        /// <exception cref="RALinkException"></exception>
        private async Task upgradeBootloader(IJalravoGenericDevice jalravoDevice)
        {
            // Update UI
            _userInterfaceService.ReportStatusMessage(() => StringResources.sentence_BootloaderUpgraderInstallComplete);
            // Starts indeterminate; the bar switches to determinate only once the load reports
            // progress above zero.
            _userInterfaceService.SetProgressStyle(Indeterminate);
            _userInterfaceService.ReportProgress(0.0);

            // Set inside the progress callback and never reset, so it stays true across retries
            // and the style and status change happen at most once per call.
            bool progressReported = false;

            while (true)
            {
                try
                {
                    using var stream = _data.BootloaderData();

                    // Send Upgrade File to Device
                    await jalravoDevice.LoadEhxStream(
                        stream,
                        null,
                        new Progress<double>((d) =>
                        {
                            // Uses the same 0.05 + d * 0.95 mapping, so the bar never shows below
                            // 0.05 once the load reports.
                            _userInterfaceService.ReportProgress(0.05 + d * 0.95);

                            // The first report with d above zero flips the bar to determinate and
                            // replaces the status text; later reports only move the value.
                            if (!progressReported & d > 0)
                            {
                                // update the UI
                                progressReported = true;
                                _userInterfaceService.SetProgressStyle(Determinate);
                                _userInterfaceService.ReportStatusMessage(() => StringResources.sentence_updatingBootloader + "\n\n" + StringResources.sentence_DoNotTurnOffEmphasized);
                            }
                        })
                    );
                    break;
                }
                catch (RALinkException e)
                {
                    // Before any progress has been seen, a link error is retried at once without
                    // asking the user. Once progress has been seen, the user chooses between
                    // retrying and rethrowing.
                    if (progressReported && !await _userInterfaceService.ConfirmAsync(StringResources.sentence_problemBootloader + " " + e.Message + "\n\n" + StringResources.sentence_retry, StringResources.label_Error, StringResources.interact_Yes, StringResources.interact_No))
                        throw;
                }
            }
        }

        /// <summary>
        /// Upgrades the firmware
        /// </summary>
        /// <returns></returns>
        /// <exception cref="RALinkException"></exception>
        private async Task upgradeFirmware(IJalravoGenericDevice jalravoDevice)
        {
            // Update UI
            _userInterfaceService.ReportStatusMessage(() => StringResources.sentence_updatingFirmware + "\n\n" + StringResources.sentence_DoNotTurnOffEmphasized);
            _userInterfaceService.ReportProgress(0.0);
            _userInterfaceService.SetProgressStyle(Determinate);

            while (true)
            {
                try
                {
                    using var stream = _data.FirmwareData();

                    // Once ready, send Upgrade File to Device
                    await jalravoDevice.LoadEhxStream(
                        stream,
                        null,
                        new Progress<double>(
                            (d) => _userInterfaceService.ReportProgress(0.05 + d * 0.95)
                        )
                    );

                    #region Wait for Platform to Come Back

                    // Once the image is sent, the bar goes indeterminate while the device is
                    // polled until it responds.
                    _userInterfaceService.SetProgressStyle(Indeterminate);

                    bool failedMoreThanOnce = false;
                    // Polls only while the device reports CONNECTED. Modbus and timeout errors
                    // loop straight back with no wait added here. A link error from Read(1)
                    // escapes to the outer catch.
                    while (jalravoDevice.ConnectionState == CONNECTED)
                    {
                        try
                        {
                            // Poll Status Register to test connection
                            await jalravoDevice.Read(1);
                            // The first successful read ends the whole method, which counts as the
                            // firmware step succeeding.
                            return;
                        }
                        catch (Exception e) when
                            (e is ModBusException or TimeoutException)
                        {
                            // The first failed poll is silent; from the second on, each failure
                            // reports the firmware-updated message, so three failures in a row
                            // show it twice.
                            if (failedMoreThanOnce)
                                _userInterfaceService.ReportStatusMessage(() => StringResources.sentence_firmwareUpdated);

                            failedMoreThanOnce = true;
                        }
                    }

                    // Losing the connection while polling throws OperationCanceledException, which
                    // neither the catch below nor RunRecoverySequence's filter handles.
                    throw new OperationCanceledException();
                    #endregion
                }
                catch (RALinkException e)
                {
                    // A link error from either the load or a poll lands here. Accepting restarts
                    // from sending the whole image; declining rethrows.
                    if (!await _userInterfaceService.ConfirmAsync(StringResources.sentence_problemFirmware + " " + e.Message + "\n\n" + StringResources.sentence_retry, StringResources.label_Error, StringResources.interact_Yes, StringResources.interact_No))
                        throw;
                }
            }
        }
    }
}
