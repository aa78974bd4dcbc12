/*
 * Plain data classes that YAML configuration text is converted into. The YamlMember aliases map
 * snake_case keys such as key_file onto the four optional file-path properties. Jobs holds groups
 * of IJob steps. Each concrete job class says which step to run by its type alone. Only
 * ParameterUpgradeFileJob and BootloaderAndFirmwareJob carry their own settings.
 */
using LittleUpdaterTool.Abstract.Core;
using System.Collections.Generic;

namespace LittleUpdaterTool.Avalonia.Core;

public class JobConfiguration
{
    [YamlDotNet.Serialization.YamlMember(Alias = "key_file")]
    public string? KeyFilePath { get; set; }
    [YamlDotNet.Serialization.YamlMember(Alias = "recovery_firmware_file")]
    public string? RecoveryFirmwareFilePath { get; set; }
    [YamlDotNet.Serialization.YamlMember(Alias = "recovery_bootloader_file")]
    public string? RecoveryBootloaderFilePath { get; set; }
    [YamlDotNet.Serialization.YamlMember(Alias = "recovery_upgrader_file")]
    public string? RecoveryUpgraderFilePath { get; set; }
    /// <summary>
    /// A list of groups, each an inner list of jobs. It stays null when the configuration gives no
    /// jobs.
    /// </summary>
    public List<List<IJob>>? Jobs { get; set; } = null;
}

/// <summary>
/// The empty body is intended: the type name selects the step, and any data comes from the base
/// class.
/// </summary>
public class ValidationInlineJob : ArrayOfSerializableParameters, IJob { }

public class ParameterUpgradeInlineJob : ArrayOfSerializableParameters, IJob { }

public class ParameterUpgradeFileJob : IJob
{
    public string Path { get; set; }
}
public class SaveToFlashJob : IJob { }

public class OldParameterAccessLevelFourUnlockJob : IJob { }

public class OldParameterAccessClearJob : IJob { }

public class BootloaderAndFirmwareJob : IJob
{
    public string FirmwareFilePath { get; set; }
    /// <summary>
    /// These are shorts, so version and patch numbers must fit in -32768..32767.
    /// </summary>
    public short FirmwareVersion { get; set; }
    public short FirmwarePatch { get; set; }
    public string BootloaderFilePath { get; set; }
    public short BootloaderVersion { get; set; }
    public string UpgraderFilePath { get; set; }
}
