/*
 * Builds the schemas and repository the sequence tests share: small factories turn address and
 * value pairs into parameter lists, wrap them into sequence and upgrade schemas, and wire
 * SequencesRepositoryModel with factories that hand the test's recording user interface to every
 * segment sequence. BootloaderOnlyDevice is the simulation device the recovery tests plug in.
 */
using LittleUpdaterTool.Abstract.Core;
using LittleUpdaterTool.Abstract.Models;
using LittleUpdaterTool.Abstract.Sequences;
using LittleUpdaterTool.Abstract.Extensions;
using PriviTo.Abstractions.JALRAVODevice.Common;

namespace LittleUpdaterTool.Tests.Abstract;

/// <summary>
/// Schemas and a sequences repository whose factories make the sequences as the program's
/// container does, each with the given user interface service.
/// </summary>
internal static class Sequences
{
    public static ArrayOfSerializableParameters Parameters(params (ushort Address, short Value)[] values)
    {
        var parameters = new ArrayOfSerializableParameters();
        // Each tuple becomes one SerializableParameter in the order given; a call with no tuples
        // gives an empty list.
        parameters.AddRange(values.Select(v => new SerializableParameter { Address = v.Address, Value = v.Value }));
        return parameters;
    }

    /// <summary>
    /// The first argument is always the validation; the rest become the segments in the order
    /// passed.
    /// </summary>
    public static SequenceSchema Sequence(ArrayOfSerializableParameters validation, params SequenceSegmentSchema[] segments)
        => new() { ValidationSchema = new ValidationSegmentSchema { SerializableParameters = validation }, SequenceSegments = segments.ToList() };

    /// <summary>
    /// FirmwareData is a factory, so each call yields a new stream read from its start.
    /// </summary>
    public static BootloaderAndFirmwareUpgradeData Firmware(short version, short patch)
        => new() { FirmwareVersion = version, FirmwarePatch = patch, FirmwareData = () => "firmware".ToStream() };

    /// <summary>
    /// Every schema gets the key text "key" and a recovery with firmware data only, so bootloader
    /// recovery is never available.
    /// </summary>
    public static UpgradeSchema Schema(params SequenceSchema[] sequences) => new()
    {
        KeyFileContents = "key",
        SequenceSchemas = sequences.ToList(),
        RecoverySchema = new RecoverySegmentSchema { BootloaderAndFirmwareRecoveryData = new BootloaderAndFirmwareRecoveryData { FirmwareData = () => "recovery".ToStream() } }
    };

    /// <summary>
    /// The five factories follow the constructor's order: validation, parameter upgrade, save to
    /// flash, firmware upgrade, recovery.
    /// </summary>
    public static SequencesRepositoryModel Repository(RecordingUserInterfaceService ui) => new(
        parameters => new ValidationSegmentSequence(parameters, ui),
        parameters => new ParameterUpgradeSegmentSequence(parameters, ui),
        () => new SaveToFlashUpgradeSegmentSequence(ui),
        data => new BootloaderAndFirmwareUpgradeSegmentSequence(data, ui),
        data => new BootloaderAndFirmwareRecoverySegmentSequence(data, ui));
}

/// <summary>
/// A controller that does not answer Modbus but answers the bootloader ping.
/// </summary>
internal class BootloaderOnlyDevice : JalravoSimulationDevice
{
    public BootloaderOnlyDevice()
    {
        SimulationName = "controller in its bootloader";
        // Connection and disconnection times are zero as in SimulatedController, so only reads and
        // the ping differ.
        ConnectionTime = 0;
        DisconnectionTime = 0;
        // Every register read times out, so any Modbus exchange with this device fails while
        // PingBootloader succeeds.
        ReadFunction = (address, range) => throw new TimeoutException();
    }

    public override Task<bool> PingBootloader() => Task.FromResult(true);
}
