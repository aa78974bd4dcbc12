/*
 * Builds an UpgradeSchema from a JobConfiguration, reading every referenced file relative to
 * basePath. The key file, unless flagged as absent, is read first. The recovery firmware,
 * bootloader and upgrader text are then read into a recovery segment. Each job list becomes one
 * SequenceSchema: its first entry must be a validation job, and each later job is mapped to a
 * segment by its type. Parameter files are deserialized from XML and firmware files are read as
 * text. Captured text is turned into a stream by delegates calling ToStream each time, so files
 * are opened only during this conversion.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using LittleUpdaterTool.Abstract.Extensions;
using LittleUpdaterTool.Abstract;
using LittleUpdaterTool.Abstract.Core;
using LittleUpdaterTool.Avalonia.Core;

namespace LittleUpdaterTool.Avalonia.Services;

public class JobConfigurationToUpgradeSchema : IJobConfigurationToUpgradeSchema
{
    /// <summary>
    /// Always reads the key file, since it passes false for isKeyFileNotPresent to the
    /// three-argument overload.
    /// </summary>
    public UpgradeSchema JobConfigToUpgradeSchema(JobConfiguration jobConfig, string basePath)
    {
        return JobConfigToUpgradeSchema(jobConfig, basePath, false);
    }

    public UpgradeSchema JobConfigToUpgradeSchema(JobConfiguration jobConfig, string basePath, bool isKeyFileNotPresent = false)
    {
        UpgradeSchema upgradeSchema = new UpgradeSchema()
        {
            SequenceSchemas = new List<SequenceSchema>()
        };

        // When the flag is true, KeyFileContents is not assigned here and no key file is opened.
        if (!isKeyFileNotPresent)
        {
            using (StreamReader reader = File.OpenText(Path.Combine(basePath, jobConfig.KeyFilePath)))
            {
                upgradeSchema.KeyFileContents = reader.ReadToEnd();
            }
        }

        // These empty defaults stay when no recovery bootloader or upgrader path is given. In that
        // case the bootloader delegates below are null rather than returning empty text.
        var recoveryFirmware = "";
        var recoveryBootloader = "";
        var recoveryUpgrader = "";
        var recoveryBtlAvailable = false;

        using (StreamReader reader = File.OpenText(Path.Combine(basePath, jobConfig.RecoveryFirmwareFilePath)))
        {
            recoveryFirmware = reader.ReadToEnd();
        }
        // Setting either path is enough to mark the bootloader as available, and then both files
        // are opened.
        if (!string.IsNullOrEmpty(jobConfig.RecoveryBootloaderFilePath) || !string.IsNullOrEmpty(jobConfig.RecoveryUpgraderFilePath))
        {
            recoveryBtlAvailable = true;
            using (StreamReader reader = File.OpenText(Path.Combine(basePath, jobConfig.RecoveryBootloaderFilePath)))
            {
                recoveryBootloader = reader.ReadToEnd();
            }
            using (StreamReader reader = File.OpenText(Path.Combine(basePath, jobConfig.RecoveryUpgraderFilePath)))
            {
                recoveryUpgrader = reader.ReadToEnd();
            }
        }
        // The delegates capture text already read, so each call builds a stream from the same
        // content without reopening any file.
        var btlFirmData = new BootloaderAndFirmwareRecoveryData()
        {
            BootloaderAvailable = recoveryBtlAvailable,
            FirmwareData = () =>
            {
                return recoveryFirmware.ToStream();
            },
            BootloaderData = !recoveryBtlAvailable ? null : () => { return recoveryBootloader.ToStream(); },
            BootloaderUpgraderData = !recoveryBtlAvailable ? null : () => { return recoveryUpgrader.ToStream(); }
        };

        upgradeSchema.RecoverySchema = new RecoverySegmentSchema()
        {
            BootloaderAndFirmwareRecoveryData = btlFirmData
        };

        // Each entry of Jobs is itself a list, and its order becomes the order of the sequence's
        // segments.
        foreach (var jobList in jobConfig.Jobs)
        {
            SequenceSchema sequenceSchema = new SequenceSchema() { SequenceSegments = new List<SequenceSegmentSchema>() };
            // The validation job goes into ValidationSchema instead of the segment list. A list
            // starting with anything else aborts the whole conversion with
            // InvalidOperationException.
            if (jobList[0] is not ValidationInlineJob validationInlineJob)
            {
                throw new InvalidOperationException("First job in sequence is not a validation sequence");
            }
            sequenceSchema.ValidationSchema = new ValidationSegmentSchema { SerializableParameters = validationInlineJob };

            // start from index 1 to skip validation sequence
            for (var i = 1; i < jobList.Count; i++)
            {
                var job = jobList[i];
                switch (job)
                {
                    case ParameterUpgradeInlineJob paramUpgradeJob:
                        sequenceSchema.SequenceSegments.Add(new ParameterUpgradeSegmentSchema
                        {
                            SerializableParameters = paramUpgradeJob
                        });
                        break;
                    case ParameterUpgradeFileJob paramFileUpgradeJob:
                        // The file must deserialize as XML into an ArrayOfSerializableParameters.
                        using (StreamReader reader = File.OpenText(Path.Combine(basePath, paramFileUpgradeJob.Path)))
                        {
                            var serializer = new XmlSerializer(typeof(ArrayOfSerializableParameters));
                            // A null result, another type or zero parameters all throw, so a
                            // segment built from a file never holds an empty parameter list.
                            if (serializer.Deserialize(reader) is not ArrayOfSerializableParameters parameters || parameters.Count == 0)
                            {
                                throw new InvalidOperationException("Parameter file corrupt or empty");
                            }

                            sequenceSchema.SequenceSegments.Add(new ParameterUpgradeSegmentSchema
                            {
                                SerializableParameters = parameters
                            });
                        }
                        break;
                    case SaveToFlashJob:
                        sequenceSchema.SequenceSegments.Add(new SaveToFashSegmentSchema());
                        break;
                    // Both this job and the clear job below become a one-parameter upgrade segment
                    // writing address 509. This one writes 31920 and the clear job writes 0.
                    case OldParameterAccessLevelFourUnlockJob:
                        sequenceSchema.SequenceSegments.Add(new ParameterUpgradeSegmentSchema
                        {
                            SerializableParameters = new ArrayOfSerializableParameters()
                            {
                                new SerializableParameter() {Address = 509, Value = 31920},
                            }
                        });
                        break;
                    case OldParameterAccessClearJob:
                        sequenceSchema.SequenceSegments.Add(new ParameterUpgradeSegmentSchema
                        {
                            SerializableParameters = new ArrayOfSerializableParameters()
                            {
                                new SerializableParameter() {Address = 509, Value = 0},
                            }
                        });
                        break;
                    case BootloaderAndFirmwareJob btlFirmwareJob:
                        var firmware = "";
                        var bootloader = "";
                        var upgrader = "";
                        var btlAvailable = false;

                        using (StreamReader reader = File.OpenText(Path.Combine(basePath, btlFirmwareJob.FirmwareFilePath)))
                        {
                            firmware = reader.ReadToEnd();
                        }
                        // Unlike the recovery case, a nonzero BootloaderVersion alone also marks
                        // the bootloader available. That then requires both the bootloader and
                        // upgrader files to be opened.
                        if (btlFirmwareJob.BootloaderVersion != 0 || !string.IsNullOrEmpty(btlFirmwareJob.BootloaderFilePath) || !string.IsNullOrEmpty(btlFirmwareJob.UpgraderFilePath))
                        {
                            btlAvailable = true;
                            using (StreamReader reader = File.OpenText(Path.Combine(basePath, btlFirmwareJob.BootloaderFilePath)))
                            {
                                bootloader = reader.ReadToEnd();
                            }
                            using (StreamReader reader = File.OpenText(Path.Combine(basePath, btlFirmwareJob.UpgraderFilePath)))
                            {
                                upgrader = reader.ReadToEnd();
                            }
                        }
                        // The versions and the patch are copied from the job as given; only the
                        // data comes from disk.
                        var btlFirmUpgradeData = new BootloaderAndFirmwareUpgradeData()
                        {
                            BootloaderAvailable = btlAvailable,
                            FirmwareVersion = btlFirmwareJob.FirmwareVersion,
                            FirmwarePatch = btlFirmwareJob.FirmwarePatch,
                            FirmwareData = () =>
                            {
                                return firmware.ToStream();
                            },
                            BootloaderVersion = btlFirmwareJob.BootloaderVersion,
                            BootloaderData = !btlAvailable ? null : () => { return bootloader.ToStream(); },
                            BootloaderUpgraderData = !btlAvailable ? null : () => { return upgrader.ToStream(); }
                        };
                        sequenceSchema.SequenceSegments.Add(new BootloaderAndFirmwareUpgradeSegmentSchema()
                        {
                            BootloaderAndFirmwareUpgradeData = btlFirmUpgradeData
                        });
                        break;
                    // Any job type without a case above stops the conversion with an exception.
                    default:
                        throw new InvalidOperationException("Unknown job detected");
                }
            }

            // A sequence is added only after all its jobs have converted; an exception means no
            // schema is returned at all.
            upgradeSchema.SequenceSchemas.Add(sequenceSchema);
        }

        return upgradeSchema;
    }
}
