/*
 * Checks how the program's own container reads a YAML job file into an UpgradeSchema, and how the
 * refresh sequence reloads the last good job file at start. Each test instance gets a new
 * temporary folder holding the key, firmware and parameter files the job names, and deletes it in
 * Dispose. Build resolves the reader and the converter from a new App's container and gives the
 * converter the folder, against which the job's file names are found. The tests compare segments,
 * versions and file contents, and the exceptions and alerts for broken input.
 */
using System.Globalization;
using Autofac;
using LittleUpdaterTool.Abstract.Core;
using LittleUpdaterTool.Abstract.Models;
using LittleUpdaterTool.Abstract.Resources;
using LittleUpdaterTool.Abstract.Sequences;
using LittleUpdaterTool.Abstract.Services;
using LittleUpdaterTool.Avalonia;
using LittleUpdaterTool.Avalonia.Model;
using LittleUpdaterTool.Avalonia.Services;

namespace LittleUpdaterTool.Tests.Avalonia;

/// <summary>
/// A job file the test writes, read and built into the upgrade schema by the classes the
/// program's container hands out.
/// </summary>
public class JobFileTests : IDisposable
{
    /// <summary>
    /// Whole and decimal versions sit side by side here: firmware_version 1.5 and 1600,
    /// bootloader_version 2.
    /// </summary>
    public const string JobFile = """
        key_file: key.txt
        recovery_firmware_file: recovery.ehx
        jobs:
          - - validation_inline: {1: 42}
            - parameters_upgrade_inline: {10: 1, 11: -2}
            - parameters_upgrade_file: parameters.xml
            - save_to_flash
            - save_to_flash: yes
            - firmware_upgrade: {firmware_file: firmware.ehx, firmware_version: 1.5, firmware_patch: 2}
            - firmware_upgrade: {firmware_file: firmware.ehx, firmware_version: 1600, bootloader_file: bootloader.ehx, bootloader_version: 2, upgrader_file: upgrader.ehx}
            - old_level_4_unlock
            - old_parameter_access_clear
        """;

    /// <summary>
    /// xUnit makes a new instance for each test, so each test writes into its own folder.
    /// </summary>
    public string Folder { get; } = Directory.CreateTempSubdirectory().FullName;
    private readonly App _app = new();

    public JobFileTests()
    {
        // Each file holds "contents of " plus its name, which read compares below.
        foreach (var name in new[] { "key.txt", "recovery.ehx", "firmware.ehx", "bootloader.ehx", "upgrader.ehx" })
            File.WriteAllText(Path.Combine(Folder, name), "contents of " + name);
        // parameters.xml holds one parameter, address 30 with value 3, which becomes the second
        // parameter segment.
        File.WriteAllText(Path.Combine(Folder, "parameters.xml"),
            "<ArrayOfSerializableParameters><SerializableParameter><Address>30</Address><Value>3</Value></SerializableParameter></ArrayOfSerializableParameters>");
    }

    public void Dispose() => Directory.Delete(Folder, true);

    public UpgradeSchema Build(string jobFile)
    {
        var configuration = _app.Container.Resolve<ITextReaderToJobConfiguration>().ConvertStringToJobConfiguraton(new StringReader(jobFile));
        return _app.Container.Resolve<IJobConfigurationToUpgradeSchema>().JobConfigToUpgradeSchema(configuration, Folder);
    }

    /// <summary>
    /// Calls the data factory and reads the whole stream as text.
    /// </summary>
    private static string read(Func<Stream>? data) => new StreamReader(data!()).ReadToEnd();

    /// <summary>
    /// Formats a parameter segment as address=value pairs joined by commas, for example
    /// "10=1,11=-2".
    /// </summary>
    private static string parameters(SequenceSegmentSchema segment)
        => string.Join(",", ((ParameterUpgradeSegmentSchema)segment).SerializableParameters.Select(p => $"{p.Address}={p.Value}"));

    [Fact]
    public void A_job_file_becomes_an_upgrade_schema()
    {
        var schema = Build(JobFile);

        Assert.True(schema.IsLegit);
        Assert.Equal("contents of key.txt", schema.KeyFileContents);
        Assert.Equal("contents of recovery.ehx", read(schema.RecoverySchema!.BootloaderAndFirmwareRecoveryData.FirmwareData));
        // The job names no bootloader for the recovery, so none is available.
        Assert.False(schema.RecoverySchema.BootloaderAndFirmwareRecoveryData.BootloaderAvailable);
        var sequence = schema.SequenceSchemas.Single();
        Assert.Equal((1, 42), (sequence.ValidationSchema.SerializableParameters.Single().Address, sequence.ValidationSchema.SerializableParameters.Single().Value));

        var segments = sequence.SequenceSegments;
        // Nine job entries, the first taken as the validation, leave eight segments.
        Assert.Equal(8, segments.Count);
        Assert.Equal("10=1,11=-2", parameters(segments[0]));
        Assert.Equal("30=3", parameters(segments[1]));
        Assert.IsType<SaveToFashSegmentSchema>(segments[2]);
        Assert.IsType<SaveToFashSegmentSchema>(segments[3]);
        var firmware = ((BootloaderAndFirmwareUpgradeSegmentSchema)segments[4]).BootloaderAndFirmwareUpgradeData;
        // 1.5 is read as 1500; without bootloader_file the segment has no bootloader.
        Assert.Equal((1500, 2, false), (firmware.FirmwareVersion, firmware.FirmwarePatch, firmware.BootloaderAvailable));
        Assert.Equal("contents of firmware.ehx", read(firmware.FirmwareData));
        var withBootloader = ((BootloaderAndFirmwareUpgradeSegmentSchema)segments[5]).BootloaderAndFirmwareUpgradeData;
        // Whole numbers are kept as they are: 1600 stays 1600 and bootloader_version 2 stays 2.
        Assert.Equal((1600, 2, true), (withBootloader.FirmwareVersion, withBootloader.BootloaderVersion, withBootloader.BootloaderAvailable));
        Assert.Equal("contents of bootloader.ehx", read(withBootloader.BootloaderData));
        Assert.Equal("contents of upgrader.ehx", read(withBootloader.BootloaderUpgraderData));
        // The two old_ jobs become writes to register 509, with 31920 and 0.
        Assert.Equal("509=31920", parameters(segments[6]));
        Assert.Equal("509=0", parameters(segments[7]));

        // Decimal versions count thousandths exactly, whatever the machine's culture.
        var culture = CultureInfo.CurrentCulture;
        // Under de-DE 1.015 must still give 1015 and 1.001 give 1001, which a parse using the
        // German comma separator would not.
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        try
        {
            var decimals = Build(JobFile.Replace("1.5", "1.015").Replace("bootloader_version: 2", "bootloader_version: 1.001")).SequenceSchemas.Single().SequenceSegments;
            Assert.Equal(1015, ((BootloaderAndFirmwareUpgradeSegmentSchema)decimals[4]).BootloaderAndFirmwareUpgradeData.FirmwareVersion);
            Assert.Equal(1001, ((BootloaderAndFirmwareUpgradeSegmentSchema)decimals[5]).BootloaderAndFirmwareUpgradeData.BootloaderVersion);
        }
        finally
        {
            // The culture is process-wide and tests run one at a time, so it is put back even when
            // an assertion fails.
            CultureInfo.CurrentCulture = culture;
        }
    }

    [Fact]
    public void Faulty_job_files_are_refused()
    {
        // An unknown job name fails inside YAML deserialization, with the parser's message in the
        // inner exception.
        var unknown = Assert.Throws<YamlDotNet.Core.YamlException>(() => Build(JobFile.Replace("- old_level_4_unlock", "- unknown_job")));
        Assert.Equal("could not parse Job Type", unknown.InnerException!.Message);
        // Turning the first entry into a parameter upgrade leaves the sequence without a
        // validation.
        var notValidation = Assert.Throws<InvalidOperationException>(() => Build(JobFile.Replace("validation_inline", "parameters_upgrade_inline")));
        Assert.Contains("not a validation", notValidation.Message);

        // The later steps change the shared folder, so they come last: first an empty parameter
        // file, then a missing recovery file.
        File.WriteAllText(Path.Combine(Folder, "parameters.xml"), "<ArrayOfSerializableParameters />");
        Assert.Contains("empty", Assert.Throws<InvalidOperationException>(() => Build(JobFile)).Message);

        File.Delete(Path.Combine(Folder, "recovery.ehx"));
        Assert.Throws<FileNotFoundException>(() => Build(JobFile));
    }

    [Fact]
    public async Task The_last_good_job_file_is_reloaded_at_start()
    {
        var ui = new RecordingUserInterfaceService();
        // The scope swaps in the recording user interface so the refresh sequence reports into ui,
        // while preferences and the repository are resolved from the root container.
        using var scope = _app.Container.BeginLifetimeScope(builder => builder.RegisterInstance(ui).As<IUserInterfaceService>());
        var refresh = scope.Resolve<IRefreshSequenceRepositoryModelSequence>();
        var preferences = _app.Container.Resolve<IAvaloniaPreferencesModel>();

        // An empty path means no configuration yet: the refresh asks for one with a status, not an
        // alert.
        preferences.LastGoodConfigurationPath = "";
        await refresh.RefreshRepository(false);
        Assert.Empty(ui.Alerts);
        Assert.Equal(StringResources.sentence_ConfigSelectionNeeded, ui.Statuses.Last());

        var jobPath = Path.Combine(Folder, "job.yml");
        File.WriteAllText(jobPath, JobFile);
        preferences.LastGoodConfigurationPath = jobPath;
        await refresh.RefreshRepository(false);
        Assert.Single(_app.Container.Resolve<ISequencesRepositoryModel>().UpgradeSequences);
        Assert.Equal(StringResources.sentence_BeginUpdateReady, ui.Statuses.Last());

        // A broken file gives an alert and leaves LastGoodConfigurationPath pointing at the same
        // file.
        File.WriteAllText(jobPath, "jobs: [[unknown_job]]");
        await refresh.RefreshRepository(false);
        Assert.StartsWith(StringResources.sentence_ErrorGettingSchema, ui.Alerts.Single());
        Assert.Equal(jobPath, preferences.LastGoodConfigurationPath);
    }
}
