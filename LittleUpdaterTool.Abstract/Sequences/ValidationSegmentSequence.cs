using PriviTo.Abstractions.JALRAVODevice;
using LittleUpdaterTool.Abstract.Core;
using LittleUpdaterTool.Abstract.Enums;
using LittleUpdaterTool.Abstract.Sequences.Base;
using LittleUpdaterTool.Abstract.Services;
using LittleUpdaterTool.Abstract.Resources;

namespace LittleUpdaterTool.Abstract.Sequences;

/// <summary>
/// Reads the parameters back in the same address bunches as the write and checks them against the
/// stored values.
/// </summary>
public class ValidationSegmentSequence : BaseUpgradeSegmentSequence, IValidationSegmentSequence
{
    private readonly ArrayOfSerializableParameters _parameters;
    private readonly IUserInterfaceService _userInterfaceService;

    public ValidationSegmentSequence(ArrayOfSerializableParameters parameters, IUserInterfaceService userInterfaceService)
    {
        _parameters = parameters;
        _userInterfaceService = userInterfaceService;
    }

    public override async Task<bool> RunUpgradeSequence(IJalravoGenericDevice jalravoDevice)
    {
        _userInterfaceService.SetProgressStyle(ProgressStyle.Indeterminate);
        _userInterfaceService.ReportStatusMessage(() => $"{StringResources.sentence_checkingParameters}\n" +
                                                        $"\n" +
                                                        $"{StringResources.sentence_DoNotTurnOffEmphasized}");

        //we want to try and read these all in bursts for efficiency but also need to handle gaps where memory was not registered
        //so in this case we'll split the parameters into sets of ascending sequential addresses
        //then we can read each set as a burst and compare it.

        var currentBunch = new List<SerializableParameter>();
        var bunches = new List<List<SerializableParameter>> { currentBunch };
        foreach (var parameter in _parameters)
        {
            // Same grouping rule as the write: a break in consecutive addresses, e.g. 10, 11, 20,
            // starts a new bunch.
            if (currentBunch.Count != 0 && currentBunch.Last().Address != parameter.Address - 1)
            {
                currentBunch = new List<SerializableParameter>();
                bunches.Add(currentBunch);
            }

            currentBunch.Add(parameter);
        }

        foreach (var bunch in bunches)
        {
            // One read per bunch, starting at its first address, for as many values as the bunch
            // holds.
            var response = (await jalravoDevice.Read(bunch.First().Address, (uint)bunch.Count)).ToArray();

            // Only the values actually returned are compared, indexed against the bunch in the
            // same order.
            for (var i = 0; i < response.Length; i++)
            {
                if (response[i] != bunch[i].Value)
                {
                    // The first mismatch ends the check, and later bunches are not read.
                    return false;
                }
            }
        }

        return true;
    }
}
