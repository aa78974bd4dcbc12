using PriviTo.Abstractions.JALRAVODevice;
using LittleUpdaterTool.Abstract.Core;
using LittleUpdaterTool.Abstract.Enums;
using LittleUpdaterTool.Abstract.Sequences.Base;
using LittleUpdaterTool.Abstract.Services;
using LittleUpdaterTool.Abstract.Resources;

namespace LittleUpdaterTool.Abstract.Sequences;

/// <summary>
/// Writes the stored parameters to the device in bursts, one per run of consecutive addresses,
/// reporting progress per burst.
/// </summary>
public class ParameterUpgradeSegmentSequence : BaseUpgradeSegmentSequence, IParameterUpgradeSegmentSequence
{
    private readonly ArrayOfSerializableParameters _parameters;
    private readonly IUserInterfaceService _userInterfaceService;

    public ParameterUpgradeSegmentSequence(ArrayOfSerializableParameters parameters, IUserInterfaceService userInterfaceService)
    {
        _parameters = parameters;
        _userInterfaceService = userInterfaceService;
    }

    public override async Task<bool> RunUpgradeSequence(IJalravoGenericDevice jalravoDevice)
    {
        _userInterfaceService.ReportStatusMessage(() => $"{StringResources.sentence_updatingParameters}\n" +
                                                 $"\n" +
                                                 $"{StringResources.sentence_DoNotTurnOffEmphasized}");
           
        //we want to try and keep these all in bursts for efficiency but also need to handle gaps where memory was not registered
        //so in this case we'll split the parameters into sets of ascending sequential addresses
        //then we can write each set as a burst and report the progress.
            
        var currentBunch = new List<SerializableParameter>();
        var bunches = new List<List<SerializableParameter>>();
        foreach (var parameter in _parameters)
        {
            // A new bunch starts whenever the address is not exactly one past the previous one,
            // e.g. addresses 10, 11, 12, 20 give bunches [10..12] and [20]. Out-of-order or
            // repeated addresses also start a new bunch. No parameters give no bunch.
            if (currentBunch.Count == 0 || currentBunch.Last().Address != parameter.Address - 1)
            {
                currentBunch = new List<SerializableParameter>();
                bunches.Add(currentBunch);
            }

            currentBunch.Add(parameter);
        }

        _userInterfaceService.ReportProgress(0);
        _userInterfaceService.SetProgressStyle(ProgressStyle.Determinate);
        for(var bunchIndex = 0; bunchIndex < bunches.Count; bunchIndex++)
        {
            // Each burst starts at the first address of its bunch and carries the values in list
            // order, so that order must match the ascending addresses.
            await jalravoDevice.Write(bunches[bunchIndex].First().Address, bunches[bunchIndex].Select(x => x.Value));
            // Progress is reported after each write as writes done over count, e.g. 4 bunches
            // report 0.25, 0.5, 0.75, 1.
            _userInterfaceService.ReportProgress((double)(bunchIndex + 1) / bunches.Count);
        }

        return true;
    }
}
