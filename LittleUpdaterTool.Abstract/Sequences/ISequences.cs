using PriviTo.Abstractions.JALRAVODevice;

namespace LittleUpdaterTool.Abstract.Sequences;

public interface IRefreshSequenceRepositoryModelSequence
{
    Task RefreshRepository(bool createNewPlatformDetails = true);
}

/// <summary>
/// One step of an update; true when the step succeeded.
/// </summary>
public interface IBaseUpgradeSegmentSequence
{
    Task<bool> RunUpgradeSequence(IJalravoGenericDevice jalravoDevice);
}

public interface IValidationSegmentSequence : IBaseUpgradeSegmentSequence { }

public interface IParameterUpgradeSegmentSequence : IBaseUpgradeSegmentSequence { }

public interface ISaveToFlashUpgradeSegmentSequence : IBaseUpgradeSegmentSequence { }

public interface IBootloaderAndFirmwareUpgradeSegmentSequence : IBaseUpgradeSegmentSequence { }

public interface IBootloaderAndFirmwareRecoverySegmentSequence
{
    bool BootloaderRecoveryAvailable { get; }
    Task<bool> RunRecoverySequence(IJalravoGenericDevice jalravoDevice, RecoveryStartPoint startpoint);
}

/// <summary>
/// Where a recovery starts; each start point runs every later stage.
/// </summary>
public enum RecoveryStartPoint
{
    Upgrader,
    Bootloader,
    Firmware
}

/// <summary>
/// The controller could not be brought to a good state and is to be set aside.
/// </summary>
public class DiscardControllerException : Exception { }
