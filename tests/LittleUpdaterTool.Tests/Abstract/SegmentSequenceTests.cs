/*
 * Runs each segment sequence type on its own against a simulated controller that is connected
 * first, checking the result of RunUpgradeSequence and the writes the controller records; the last
 * test checks how SequencesRepositoryModel turns a schema into those segment sequences.
 */
using LittleUpdaterTool.Abstract.Core;
using LittleUpdaterTool.Abstract.Resources;
using LittleUpdaterTool.Abstract.Sequences;
using static LittleUpdaterTool.Tests.Abstract.Sequences;

namespace LittleUpdaterTool.Tests.Abstract;

public class SegmentSequenceTests
{
    private readonly RecordingUserInterfaceService _ui = new();
    private readonly SimulatedController _controller = new();

    [Fact]
    public async Task A_parameter_upgrade_writes_each_run_of_consecutive_addresses_at_once()
    {
        await _controller.Device.Connect();
        // Addresses 10, 11 and 12 form one run and 20 starts another, so two writes are expected:
        // 10 with 1, 2, 3 and 20 with 4.
        var sequence = new ParameterUpgradeSegmentSequence(Parameters((10, 1), (11, 2), (12, 3), (20, 4)), _ui);

        Assert.True(await sequence.RunUpgradeSequence(_controller.Device));

        Assert.Equal(new[] { (10, "1,2,3"), (20, "4") }, _controller.Writes.Select(w => ((int)w.Address, string.Join(",", w.Values))));
    }

    [Fact]
    public async Task A_validation_passes_only_when_the_registers_match()
    {
        await _controller.Device.Connect();
        // Registers not set here read as 0 in SimulatedController.
        _controller.Registers[1] = 7;
        _controller.Registers[2] = 8;
        _controller.Registers[9] = 5;

        Assert.True(await new ValidationSegmentSequence(Parameters((1, 7), (2, 8), (9, 5)), _ui).RunUpgradeSequence(_controller.Device));
        // Register 9 holds 5, so expecting 6 fails the whole validation although the first two
        // pairs match.
        Assert.False(await new ValidationSegmentSequence(Parameters((1, 7), (2, 8), (9, 6)), _ui).RunUpgradeSequence(_controller.Device));
    }

    [Fact]
    public async Task Save_to_flash_sends_again_until_the_controller_acknowledges()
    {
        await _controller.Device.Connect();
        int attempts = 0;
        // The first write throws TimeoutException and every later one succeeds, so exactly one
        // resend is needed.
        _controller.Device.WriteFunction = (address, values) =>
            ++attempts == 1 ? throw new TimeoutException() : Task.CompletedTask;

        Assert.True(await new SaveToFlashUpgradeSegmentSequence(_ui).RunUpgradeSequence(_controller.Device));

        Assert.Equal(2, attempts);
        Assert.Contains(_ui.Statuses, s => s.StartsWith(StringResources.sentence_saveToFlashStopEngagingMotorNumbnuts));
    }

    [Fact]
    public async Task A_firmware_upgrade_loads_only_when_the_versions_differ()
    {
        await _controller.Device.Connect();
        // These registers hold the values Firmware(1500, 3) carries, so the first run finds
        // nothing to load and writes nothing.
        _controller.Registers[0x100] = 1500;
        _controller.Registers[0x68f] = 3;

        Assert.True(await new BootloaderAndFirmwareUpgradeSegmentSequence(Firmware(1500, 3), _ui).RunUpgradeSequence(_controller.Device));
        Assert.Empty(_controller.Writes);

        // The controller is sent to its bootloader; the unlicensed library then refuses the load.
        await Assert.ThrowsAsync<ArgumentException>(() => new BootloaderAndFirmwareUpgradeSegmentSequence(Firmware(1600, 3), _ui).RunUpgradeSequence(_controller.Device));
        Assert.Equal((510, (short)0x7FFF), (_controller.Writes.Single().Address, _controller.Writes.Single().Values.Single()));
    }

    [Fact]
    public void Refreshing_the_repository_builds_a_sequence_for_each_schema_and_the_recovery()
    {
        var repository = Repository(_ui);
        int changes = 0;
        repository.SequenceCollectionChangeEvent += (sender, args) => changes++;

        // The first schema yields a parameter and a save-to-flash segment, the second a firmware
        // segment; validation schemas are not counted among SegmentSequences.
        repository.RefreshSequences(Schema(
            Sequence(Parameters((1, 1)), new ParameterUpgradeSegmentSchema { SerializableParameters = Parameters((2, 2)) }, new SaveToFashSegmentSchema()),
            Sequence(Parameters((1, 2)), new BootloaderAndFirmwareUpgradeSegmentSchema { BootloaderAndFirmwareUpgradeData = Firmware(1, 0) })));

        // One refresh raises SequenceCollectionChangeEvent once, not once per sequence.
        Assert.Equal(1, changes);
        Assert.Equal(2, repository.UpgradeSequences.Count);
        Assert.Collection(repository.UpgradeSequences[0].SegmentSequences,
            s => Assert.IsType<ParameterUpgradeSegmentSequence>(s),
            s => Assert.IsType<SaveToFlashUpgradeSegmentSequence>(s));
        Assert.IsType<BootloaderAndFirmwareUpgradeSegmentSequence>(repository.UpgradeSequences[1].SegmentSequences.Single());
        Assert.IsType<BootloaderAndFirmwareRecoverySegmentSequence>(repository.RecoverySequence);
        // Schema's recovery data has only firmware, so bootloader recovery is not available.
        Assert.False(repository.RecoverySequence!.BootloaderRecoveryAvailable);
    }
}
