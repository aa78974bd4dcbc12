/*
 * Builds runnable update sequences from a parsed UpgradeSchema through injected factories, one for
 * each segment kind, and keeps them with the recovery sequence for the sequencing model to read.
 * RefreshSequences replaces the sequence list and the recovery sequence, then raises
 * SequenceCollectionChangeEvent. Before the first refresh, the list is empty and the recovery
 * sequence is null.
 */
using LittleUpdaterTool.Abstract.Core;
using LittleUpdaterTool.Abstract.Sequences;

namespace LittleUpdaterTool.Abstract.Models;

/// <summary>
/// One update sequence: the validation that tells whether it fits the controller, then its
/// segments in order.
/// </summary>
public record UpgradeSequence(IValidationSegmentSequence ValidationSequence, IReadOnlyList<IBaseUpgradeSegmentSequence> SegmentSequences);

public interface ISequencesRepositoryModel
{
    IReadOnlyList<UpgradeSequence> UpgradeSequences { get; }
    IBootloaderAndFirmwareRecoverySegmentSequence? RecoverySequence { get; }
    event EventHandler? SequenceCollectionChangeEvent;
    void RefreshSequences(UpgradeSchema schema);
}

/// <summary>
/// Holds the sequences built from the current upgrade schema.
/// </summary>
public class SequencesRepositoryModel : ISequencesRepositoryModel
{
    /// <summary>
    /// Each factory turns one schema's data into a segment object; every refresh calls them again,
    /// once per segment.
    /// </summary>
    private readonly Func<ArrayOfSerializableParameters, IValidationSegmentSequence> _validationFactory;
    private readonly Func<ArrayOfSerializableParameters, IParameterUpgradeSegmentSequence> _parameterUpgradeFactory;
    private readonly Func<ISaveToFlashUpgradeSegmentSequence> _saveToFlashFactory;
    private readonly Func<BootloaderAndFirmwareUpgradeData, IBootloaderAndFirmwareUpgradeSegmentSequence> _bootloaderAndFirmwareUpgradeFactory;
    private readonly Func<BootloaderAndFirmwareRecoveryData, IBootloaderAndFirmwareRecoverySegmentSequence> _recoveryFactory;

    public SequencesRepositoryModel(
        Func<ArrayOfSerializableParameters, IValidationSegmentSequence> validationFactory,
        Func<ArrayOfSerializableParameters, IParameterUpgradeSegmentSequence> parameterUpgradeFactory,
        Func<ISaveToFlashUpgradeSegmentSequence> saveToFlashFactory,
        Func<BootloaderAndFirmwareUpgradeData, IBootloaderAndFirmwareUpgradeSegmentSequence> bootloaderAndFirmwareUpgradeFactory,
        Func<BootloaderAndFirmwareRecoveryData, IBootloaderAndFirmwareRecoverySegmentSequence> recoveryFactory)
    {
        _validationFactory = validationFactory;
        _parameterUpgradeFactory = parameterUpgradeFactory;
        _saveToFlashFactory = saveToFlashFactory;
        _bootloaderAndFirmwareUpgradeFactory = bootloaderAndFirmwareUpgradeFactory;
        _recoveryFactory = recoveryFactory;
    }

    /// <summary>
    /// Starts empty rather than null, so before any schema is loaded the sequencing model simply
    /// finds no match.
    /// </summary>
    public IReadOnlyList<UpgradeSequence> UpgradeSequences { get; private set; } = new List<UpgradeSequence>();

    public IBootloaderAndFirmwareRecoverySegmentSequence? RecoverySequence { get; private set; }

    public event EventHandler? SequenceCollectionChangeEvent;

    public void RefreshSequences(UpgradeSchema schema)
    {
        // Each SequenceSchema becomes one UpgradeSequence. Its validation parameters go to the
        // validation factory, and each segment goes through createSegment in file order. ToList
        // builds everything at once, so an unknown segment throws here, before the assignment, and
        // the previous sequences, recovery sequence and event are left as they were.
        UpgradeSequences = schema.SequenceSchemas.Select(sequenceSchema => new UpgradeSequence(
            _validationFactory(sequenceSchema.ValidationSchema.SerializableParameters),
            sequenceSchema.SequenceSegments.Select(createSegment).ToList())).ToList();

        // A missing recovery schema gives a null RecoverySequence, so no recovery can be offered.
        RecoverySequence = schema.RecoverySchema == null ? null : _recoveryFactory(schema.RecoverySchema.BootloaderAndFirmwareRecoveryData);

        // Raised only after both the sequence list and the recovery sequence are set.
        SequenceCollectionChangeEvent?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Maps each segment schema type to its factory. Validation, recovery and any other schema type
    /// found among the segments throw, because validation and recovery are built separately above.
    /// </summary>
    private IBaseUpgradeSegmentSequence createSegment(SequenceSegmentSchema segmentSchema) => segmentSchema switch
    {
        ParameterUpgradeSegmentSchema parameters => _parameterUpgradeFactory(parameters.SerializableParameters),
        SaveToFashSegmentSchema => _saveToFlashFactory(),
        BootloaderAndFirmwareUpgradeSegmentSchema firmware => _bootloaderAndFirmwareUpgradeFactory(firmware.BootloaderAndFirmwareUpgradeData),
        _ => throw new InvalidOperationException("Unknown segment schema " + segmentSchema.GetType().Name)
    };
}
