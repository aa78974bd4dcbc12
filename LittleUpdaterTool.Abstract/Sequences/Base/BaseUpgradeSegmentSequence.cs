/*
 * Base for segments that each run one upgrade step on a device.
 */
using PriviTo.Abstractions.JALRAVODevice;

namespace LittleUpdaterTool.Abstract.Sequences.Base;

public abstract class BaseUpgradeSegmentSequence : IBaseUpgradeSegmentSequence
{
    public abstract Task<bool> RunUpgradeSequence(IJalravoGenericDevice jalravoDevice);
}
