/*
 * Asks the device to save to flash while showing a status message and an indeterminate progress
 * bar, and repeats the save call until it reports success.
 */
using PriviTo.Abstractions.JALRAVODevice;
using LittleUpdaterTool.Abstract.Enums;
using LittleUpdaterTool.Abstract.Extensions;
using LittleUpdaterTool.Abstract.Sequences.Base;
using LittleUpdaterTool.Abstract.Services;
using LittleUpdaterTool.Abstract.Resources;

namespace LittleUpdaterTool.Abstract.Sequences;

public class SaveToFlashUpgradeSegmentSequence : BaseUpgradeSegmentSequence, ISaveToFlashUpgradeSegmentSequence
{
    //the save to flash command can time out sometimes without actually seizing up, so this sequence just handles that.

    private readonly IUserInterfaceService _userInterfaceService;

    public SaveToFlashUpgradeSegmentSequence(IUserInterfaceService userInterfaceService)
    {
        _userInterfaceService = userInterfaceService;
    }

    public override async Task<bool> RunUpgradeSequence(IJalravoGenericDevice jalravoDevice)
    {
        _userInterfaceService.ReportStatusMessage(() => $"{StringResources.sentence_savingToFlash}\n" +
                                                        $"\n" +
                                                        $"{StringResources.sentence_DoNotTurnOffEmphasized}");
        // Indeterminate because the number of save attempts is not known in advance.
        _userInterfaceService.SetProgressStyle(ProgressStyle.Indeterminate);

        // Retries with the same arguments and no attempt limit, so the method returns only once a
        // save succeeds.
        while (!await jalravoDevice.SaveToFlash(511, 32767, 4096))
        {
            // After each failed attempt the status switches to a different warning message, which
            // stays shown for later retries.
            _userInterfaceService.ReportStatusMessage(() => $"{StringResources.sentence_saveToFlashStopEngagingMotorNumbnuts}\n" +
                                                            $"\n" +
                                                            $"{StringResources.sentence_DoNotTurnOffEmphasized}");
        }
        // Always true, since a failed save is retried rather than reported.
        return true;
    }
}
