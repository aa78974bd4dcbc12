namespace LittleUpdaterTool.Abstract.Core;

/// <summary>
/// Everything a job file describes: the key file, the update sequences and the recovery.
/// </summary>
public class UpgradeSchema
{
    public string? KeyFileContents { get; set; }
    public List<SequenceSchema> SequenceSchemas { get; set; } = new();
    public RecoverySegmentSchema? RecoverySchema { get; set; }

    /// <summary>
    /// True when the key file gave text, there is at least one sequence and the recovery is set.
    /// </summary>
    public bool IsLegit => !string.IsNullOrEmpty(KeyFileContents) && SequenceSchemas?.Count > 0 && RecoverySchema != null;
}

/// <summary>
/// One sequence: the validation that picks the controller, then its segments in order.
/// </summary>
public class SequenceSchema
{
    public ValidationSegmentSchema ValidationSchema { get; set; }
    public List<SequenceSegmentSchema> SequenceSegments { get; set; } = new();
}

public abstract class SequenceSegmentSchema { }

public class ValidationSegmentSchema : SequenceSegmentSchema
{
    public ArrayOfSerializableParameters SerializableParameters { get; set; }
}

public class ParameterUpgradeSegmentSchema : SequenceSegmentSchema
{
    public ArrayOfSerializableParameters SerializableParameters { get; set; }
}

public class SaveToFashSegmentSchema : SequenceSegmentSchema { }

public class BootloaderAndFirmwareUpgradeSegmentSchema : SequenceSegmentSchema
{
    public BootloaderAndFirmwareUpgradeData BootloaderAndFirmwareUpgradeData { get; set; }
}

public class RecoverySegmentSchema : SequenceSegmentSchema
{
    public BootloaderAndFirmwareRecoveryData BootloaderAndFirmwareRecoveryData { get; set; }
}
