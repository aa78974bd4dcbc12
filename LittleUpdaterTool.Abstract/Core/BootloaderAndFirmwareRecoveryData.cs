namespace LittleUpdaterTool.Abstract.Core;

/// <summary>
/// The files a recovery loads. Each factory gives a fresh stream, so a retry sends the whole file.
/// The bootloader factories are set only when BootloaderAvailable.
/// </summary>
public class BootloaderAndFirmwareRecoveryData
{
    public bool BootloaderAvailable { get; set; }
    public Func<Stream> FirmwareData { get; set; }
    public Func<Stream>? BootloaderData { get; set; }
    public Func<Stream>? BootloaderUpgraderData { get; set; }
}

/// <summary>
/// The recovery files plus the versions that an up-to-date controller reports.
/// </summary>
public class BootloaderAndFirmwareUpgradeData : BootloaderAndFirmwareRecoveryData
{
    public short FirmwareVersion { get; set; }
    public short FirmwarePatch { get; set; }
    public short BootloaderVersion { get; set; }
}
