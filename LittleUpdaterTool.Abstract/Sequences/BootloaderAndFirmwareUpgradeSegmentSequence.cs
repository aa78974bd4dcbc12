/*
 * Brings a device up to the bootloader and firmware versions held in the upgrade data, loading
 * images only where the values read from the device differ. RunUpgradeSequence first checks the
 * bootloader. If it differs, it installs the bootloader upgrader, loads the bootloader, loads the
 * firmware without a further jump to bootloader mode, and then rechecks both. Otherwise it checks
 * the firmware, loads it only when needed, and then rechecks it. Each load streams its image with
 * progress and, on a link error, asks the user whether to retry; declining throws
 * DiscardControllerException.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using PriviTo.Abstractions.JALRAVODevice;
using PriviTo.Abstractions.Enumerations;
using PriviTo.Abstractions.Services;
using LittleUpdaterTool.Abstract.Core;
using LittleUpdaterTool.Abstract.Extensions;
using LittleUpdaterTool.Abstract.Resources;
using LittleUpdaterTool.Abstract.Sequences.Base;
using LittleUpdaterTool.Abstract.Services;

using static LittleUpdaterTool.Abstract.Enums.ProgressStyle;
using static LittleUpdaterTool.Abstract.Sequences.RecoveryStartPoint;
using static PriviTo.Abstractions.Enumerations.JALRAVOConnectionState;
using PriviTo.Abstractions.JALRAVO;

namespace LittleUpdaterTool.Abstract.Sequences
{
    public class BootloaderAndFirmwareUpgradeSegmentSequence :
        BaseUpgradeSegmentSequence,
        IBootloaderAndFirmwareUpgradeSegmentSequence
    {
        /// <summary>
        /// Reference Injected UI Service to it wont have to be supplied every sequence
        /// </summary>
        private readonly IUserInterfaceService _userInterfaceService;

        /// <summary>
        /// Cache details of the Firmware being installed for use by sequences
        /// </summary>
        private readonly BootloaderAndFirmwareUpgradeData _data;

        /// <summary>
        /// Creates a new instance of a Firmware and Bootloader Upgrade Sequence
        /// </summary>
        public BootloaderAndFirmwareUpgradeSegmentSequence(BootloaderAndFirmwareUpgradeData data, IUserInterfaceService userInterfaceService)
        {
            _data = data;
            _userInterfaceService = userInterfaceService;
        }

        /// <summary>
        /// Runs the Upgrade segment for installing the Bootloader and Firmware
        /// </summary>
        /// <returns></returns>
        /// <exception cref="UpgradeFailedException"></exception>
        public override async Task<bool> RunUpgradeSequence(IJalravoGenericDevice jalravoDevice)
        {
            /* Entry point for the firmware update sequence */
            try
            {
                // Check Bootloader Status, update Bootloader if required
                if (await checkIfBootloaderUpgradeRequired(jalravoDevice))
                {
                    // Install Bootloader Upgrader
                    await installBootloadUpgrader(jalravoDevice);

                    // Upgrade Bootloader
                    await upgradeBootloader(jalravoDevice);

                    // Upgrade Firmware
                    await upgradeFirmware(jalravoDevice, false);

                    // Verify both Bootloader and Firmware
                    return !await checkIfBootloaderUpgradeRequired(jalravoDevice)
                        && !await checkIfFirmwareUpdateRequired(jalravoDevice);
                }

                // Check Firmware Version, update Firmware if required
                if (await checkIfFirmwareUpdateRequired(jalravoDevice))
                {
                    // Firmware-only path: the default argument makes upgradeFirmware jump the
                    // device to bootloader mode before loading.
                    await upgradeFirmware(jalravoDevice);

                    // Verify Firmware
                    return !await checkIfFirmwareUpdateRequired(jalravoDevice);
                }

                // Both checks matched, so nothing is loaded and the segment counts as successful.
                return true;
            }
            catch (Exception e) when
                (e is ModBusException or TimeoutException or RALinkException)
            {
                // Modbus, timeout and link errors give false. The OperationCanceledException
                // thrown when the connection drops after a firmware load is not a filtered type,
                // so it propagates.
                return false;
            }
        }

        /// <summary>
        /// Checks the Bootloader Version to see if it requires updating
        /// </summary>
        /// <returns></returns>
        private async Task<bool> checkIfBootloaderUpgradeRequired(IJalravoGenericDevice jalravoDevice)
        {
            // Update UI for Device Check
            _userInterfaceService.SetProgressStyle(Indeterminate);
            _userInterfaceService.ReportStatusMessage(() => StringResources.sentence_checkingBootloader);

            // True only when the data carries a bootloader and the value read at 0x120 differs
            // from its version. When no bootloader is available, the && short-circuit skips the
            // device read.
            return (_data.BootloaderAvailable && _data.BootloaderVersion != await jalravoDevice.Read(0x120));
        }

        /// <summary>
        /// Puts the device into bootloader mode and loads the upgrader image, returning only on
        /// success.
        /// </summary>
        private async Task installBootloadUpgrader(IJalravoGenericDevice jalravoDevice)
        {
            // Update UI
            _userInterfaceService.ReportProgress(0.0);
            _userInterfaceService.SetProgressStyle(Determinate);
            _userInterfaceService.ReportStatusMessage(() => StringResources.sentence_installingBootloaderUpgrader + "\n\n" + StringResources.sentence_DoNotTurnOffEmphasized);

            // Loops until the load succeeds or the user declines a retry.
            while (true)
            {
                try
                {
                    // Each pass opens the upgrader stream, jumps the device to bootloader mode
                    // with fixed arguments, and resends the whole image, so a retry repeats the
                    // jump as well. Progress d is shown as 0.05 + d * 0.95.
                    using var stream = _data.BootloaderUpgraderData();

                    // Set Controller to Bootloader Mode
                    await jalravoDevice.JumpToBootloader(510, 0x7FFF);

                    // Send Upgrade File to Device
                    await jalravoDevice.LoadEhxStream(
                        stream,
                        null,
                        new Progress<double>(
                            (d) => _userInterfaceService.ReportProgress(0.05 + d * 0.95)
                        )
                    );

                    // Success returns directly, skipping the DiscardControllerException after the
                    // loop.
                    return;
                }
                catch (RALinkException e)
                {
                    // Declining leaves the loop by break rather than rethrow, so the link error is
                    // replaced by DiscardControllerException.
                    if (!await _userInterfaceService.ConfirmAsync(StringResources.sentence_problemUpgrader + " " + e.Message + "\n\n" + StringResources.sentence_retry, StringResources.label_Error, StringResources.interact_Yes, StringResources.interact_No))
                        break;
                }
            }

            // Only reached after the user declines a retry.
            throw new DiscardControllerException();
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
            _userInterfaceService.SetProgressStyle(Indeterminate);
            _userInterfaceService.ReportProgress(0.0);

            // Becomes true at the first positive progress report and stays true across retries. It
            // also decides whether a failure prompts the user.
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
                            // For example, a report of 0.2 shows as 0.24 and 1.0 as 1.0.
                            _userInterfaceService.ReportProgress(0.05 + d * 0.95);

                            // The first positive report switches to determinate style and the
                            // bootloader status text; zero reports leave the bar indeterminate, as
                            // set at the start of the method.
                            if (!progressReported & d > 0)
                            {
                                // update the UI
                                progressReported = true;
                                _userInterfaceService.SetProgressStyle(Determinate);
                                _userInterfaceService.ReportStatusMessage(() => StringResources.sentence_updatingBootloader + "\n\n" + StringResources.sentence_DoNotTurnOffEmphasized);
                            }
                        })
                    );
                    return;
                }
                catch (RALinkException e)
                {
                    // Failures before any progress are retried without a prompt. After progress,
                    // declining breaks out to DiscardControllerException.
                    if (progressReported && !await _userInterfaceService.ConfirmAsync(StringResources.sentence_problemBootloader + " " + e.Message + "\n\n" + StringResources.sentence_retry, StringResources.label_Error, StringResources.interact_Yes, StringResources.interact_No))
                        break;
                }
            }

            // Only reached when a retry is declined after progress was seen.
            throw new DiscardControllerException();
        }


        /// <summary>
        /// Checks the Firmware Version to see if it requires updating
        /// </summary>
        /// <returns></returns>
        private async Task<bool> checkIfFirmwareUpdateRequired(IJalravoGenericDevice jalravoDevice)
        {
            // Update UI for Device Check
            _userInterfaceService.ReportStatusMessage(() => StringResources.sentence_checkingFirmware);
            _userInterfaceService.SetProgressStyle(Indeterminate);

            // Get Firmware values and compare to config
            var firmwareMajorMinorVersion = await jalravoDevice.Read(0x100);
            // Both values are read on every call, even when the first already differs.
            var firmwarePatch = await jalravoDevice.Read(0x68f);

            // A mismatch in either value means an update is needed. For example, a matching 0x100
            // value with a different patch still returns true.
            return (
                firmwareMajorMinorVersion != _data.FirmwareVersion
                    ||
                firmwarePatch != _data.FirmwarePatch
            );
        }

        /// <summary>
        /// Upgrades the firmware
        /// </summary>
        /// <returns></returns>
        /// <exception cref="RALinkException"></exception>
        private async Task upgradeFirmware(IJalravoGenericDevice jalravoDevice, bool isJumpToBootloadRequired = true)
        {
            // Update UI
            _userInterfaceService.ReportStatusMessage(() => StringResources.sentence_updatingFirmware + "\n\n" + StringResources.sentence_DoNotTurnOffEmphasized);
            // With the jump required, the bar starts indeterminate until the jump finishes.
            // Without it, loading starts at once, so the bar is determinate from the start.
            _userInterfaceService.SetProgressStyle(isJumpToBootloadRequired ? Indeterminate : Determinate);
            _userInterfaceService.ReportProgress(0.0);

            while (true)
            {
                try
                {
                    using var stream = _data.FirmwareData();

                    // Once ready, send Upgrade File to Device
                    if (isJumpToBootloadRequired)
                    {
                        // Each retry repeats the jump before resending the image. The bar turns
                        // determinate only after the jump completes.
                        await jalravoDevice.JumpToBootloader(510, 0x7FFF);
                        _userInterfaceService.SetProgressStyle(Determinate);
                    }

                    await jalravoDevice.LoadEhxStream(
                        stream,
                        null,
                        new Progress<double>(
                            (d) => _userInterfaceService.ReportProgress(0.05 + d * 0.95)
                        )
                    );

                    #region Wait for Platform to Come Back

                    // After the load, the bar goes indeterminate while the device is polled until
                    // it answers.
                    _userInterfaceService.SetProgressStyle(Indeterminate);

                    bool failedMoreThanOnce = false;
                    // Polling runs only while the connection reports CONNECTED. Modbus and timeout
                    // errors loop back at once. A link error from the read escapes to the outer
                    // catch and prompts a retry.
                    while (jalravoDevice.ConnectionState == CONNECTED)
                    {
                        try
                        {
                            // Poll Status Register to test connection
                            await jalravoDevice.Read(1);
                            // The first successful read ends the method as a completed firmware
                            // load.
                            return;
                        }
                        catch (Exception e) when
                            (e is ModBusException or TimeoutException)
                        {
                            // The first failed poll is silent; each later one reports the
                            // firmware-updated message, so three failures show it twice.
                            if (failedMoreThanOnce)
                                _userInterfaceService.ReportStatusMessage(() => StringResources.sentence_firmwareUpdated);

                            failedMoreThanOnce = true;
                        }
                    }

                    // A dropped connection ends with OperationCanceledException. The outer catch
                    // handles only link errors, so this exception leaves the method.
                    throw new OperationCanceledException();
                    #endregion
                }
                catch (RALinkException e)
                {
                    // Accepting restarts from the jump, when required, and the full image load.
                    // Declining breaks out to DiscardControllerException.
                    if (!await _userInterfaceService.ConfirmAsync(StringResources.sentence_problemFirmware + " " + e.Message + "\n\n" + StringResources.sentence_retry, StringResources.label_Error, StringResources.interact_Yes, StringResources.interact_No))
                        break;
                }
            }

            throw new DiscardControllerException();
        }
    }
}
