/*
 * Turns YAML text into a JobConfiguration through YamlDotNet, with underscored property names and
 * a custom converter for every IJob value. The deserializer hands each IJob entry to ReadYaml,
 * which reads the job name either as a bare scalar or as the single key of a mapping. For a
 * mapping it calls itself again with the concrete job type to read the value that follows the key.
 * Each concrete branch consumes exactly the events of its own value, so the parser is left at the
 * next key, item or mapping end. Writing YAML back is not supported.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using LittleUpdaterTool.Abstract.Core;
using LittleUpdaterTool.Avalonia.Core;
using YamlDotNet.Core;
using YamlDotNet.Core.Events;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

namespace LittleUpdaterTool.Avalonia.Services;

public class TextReaderToJobConfiguration : ITextReaderToJobConfiguration
{
    /// <summary>
    /// Builds IJob instances from either a bare scalar or a single-key mapping whose key names the
    /// job type.
    /// </summary>
    class JobTypeConverter : IYamlTypeConverter
    {
        /// <summary>
        /// These are the job names as written in YAML; the switches below compare them exactly, so
        /// case and underscores must match.
        /// </summary>
        const string VALIDATION_JOB_NAME = "validation_inline";
        const string PARAMETER_UPGRADE_INLINE_JOB_NAME = "parameters_upgrade_inline";
        const string PARAMETER_UPGRADE_FILE_JOB_NAME = "parameters_upgrade_file";
        const string SAVE_TO_FLASH_JOB_NAME = "save_to_flash";
        const string FIRMWARE_UPGRADE_JOB_NAME = "firmware_upgrade";
        const string BOOTLOADER_FIRMWARE_UPGRADE_JOB_NAME = "bootloader_firmware_upgrade";
        const string OLD_LEVEL_4_UNLOCK_JOB_NAME = "old_level_4_unlock";
        const string OLD_PARAMETER_ACCESS_CLEAR_JOB_NAME = "old_parameter_access_clear";
        /// <summary>
        /// Only IJob is accepted, so the concrete job types below reach ReadYaml only through its
        /// own recursive calls, never from the deserializer directly.
        /// </summary>
        public bool Accepts(Type type)
        {
            return type == typeof(IJob);
        }

        public object ReadYaml(IParser parser, Type type)
        {
            if (type == typeof(IJob))
            {
                // Every branch that follows either assigns a job or throws, so null is never
                // returned from the IJob path.
                object job = null;
                // Only jobs that need no arguments may be written as a bare name; other names
                // throw here.
                if (parser.TryConsume<Scalar>(out var scalar))
                {
                    switch (scalar.Value)
                    {

                        case SAVE_TO_FLASH_JOB_NAME:
                            job = new SaveToFlashJob();
                            break;
                        case OLD_LEVEL_4_UNLOCK_JOB_NAME:
                            job = new OldParameterAccessLevelFourUnlockJob();
                            break;
                        case OLD_PARAMETER_ACCESS_CLEAR_JOB_NAME:
                            job = new OldParameterAccessClearJob();
                            break;
                        default:
                            throw new InvalidOperationException("could not parse Job Type");
                    }
                }
                else if (parser.TryConsume<MappingStart>(out var mappingStart))
                {
                    // The first scalar inside the mapping is the key naming the job, for example
                    // firmware_upgrade in "- firmware_upgrade: {firmware_file: a.bin}"; the
                    // recursive call then reads only the value after it.
                    switch (parser.Consume<Scalar>().Value)
                    {
                        case VALIDATION_JOB_NAME:
                            job = ReadYaml(parser, typeof(ValidationInlineJob));
                            break;
                        case PARAMETER_UPGRADE_INLINE_JOB_NAME:
                            job = ReadYaml(parser, typeof(ParameterUpgradeInlineJob));
                            break;
                        case SAVE_TO_FLASH_JOB_NAME:
                            job = ReadYaml(parser, typeof(SaveToFlashJob));
                            break;
                        case PARAMETER_UPGRADE_FILE_JOB_NAME:
                            job = ReadYaml(parser, typeof(ParameterUpgradeFileJob));
                            break;
                        case FIRMWARE_UPGRADE_JOB_NAME:
                        // Both names map to the same job; the upgrade treats the bootloader as
                        // present only when its fields are given.
                        case BOOTLOADER_FIRMWARE_UPGRADE_JOB_NAME:
                            job = ReadYaml(parser, typeof(BootloaderAndFirmwareJob));
                            break;
                        case OLD_LEVEL_4_UNLOCK_JOB_NAME:
                            job = ReadYaml(parser, typeof(OldParameterAccessLevelFourUnlockJob));
                            break;
                        case OLD_PARAMETER_ACCESS_CLEAR_JOB_NAME:
                            job = ReadYaml(parser, typeof(OldParameterAccessClearJob));
                            break;
                        default:
                            throw new InvalidOperationException("could not parse Job Type");
                    }

                    // Closes the single-key mapping; a second key in the same entry makes this
                    // consume fail.
                    parser.Consume<MappingEnd>();
                }
                else
                {
                    throw new InvalidOperationException("could not start parse");
                }

                return job;
            }

            // Each key/value pair is an address and a value; address must fit ushort and value
            // short or parsing throws.
            if (type == typeof(ValidationInlineJob))
            {
                var validationInline = new ValidationInlineJob();
                // A value that is not a mapping, such as a bare scalar, skips this block and
                // throws below. For the pair "100: -5" the result is Address 100 and Value -5,
                // while "70000: 1" fails in ushort.Parse.
                if (parser.TryConsume<MappingStart>(out var mappingStart))
                {
                    // Loop reads pairs until the mapping ends; a non-scalar value makes Consume
                    // throw.
                    while (!parser.Accept<MappingEnd>(out var _))
                    {
                        var scalar1 = parser.Consume<Scalar>();
                        var scalar2 = parser.Consume<Scalar>();

                        validationInline.Add(new SerializableParameter
                        {
                            Address = ushort.Parse(scalar1.Value),
                            Value = short.Parse(scalar2.Value)
                        });

                    }
                    // Accept only peeks, so the end event must be consumed here; otherwise the
                    // caller's Consume<MappingEnd> would take this inner end and leave the outer
                    // one unread.
                    parser.Consume<MappingEnd>();
                    return validationInline;
                }

                throw new InvalidOperationException("could not parse Validation Inline");
            }

            // Reads the same address/value layout as the validation job, into a
            // ParameterUpgradeInlineJob; an empty mapping gives a job with no parameters.
            if (type == typeof(ParameterUpgradeInlineJob))
            {
                var paramUpgradeInline = new ParameterUpgradeInlineJob();
                if (parser.TryConsume<MappingStart>(out var mappingStart))
                {
                    while (!parser.Accept<MappingEnd>(out var _))
                    {
                        var scalar1 = parser.Consume<Scalar>();
                        var scalar2 = parser.Consume<Scalar>();

                        paramUpgradeInline.Add(new SerializableParameter
                        {
                            Address = ushort.Parse(scalar1.Value),
                            Value = short.Parse(scalar2.Value)
                        });

                    }
                    parser.Consume<MappingEnd>();
                    return paramUpgradeInline;
                }

                throw new InvalidOperationException("could not parse Parameters Upgrade Inline");
            }

            if (type == typeof(ParameterUpgradeFileJob))
            {
                // The value must be a single scalar holding the path, which is stored as written;
                // a mapping or sequence here makes Consume throw.
                var paramUpgradeFile = parser.Consume<Scalar>();

                return new ParameterUpgradeFileJob()
                {
                    Path = paramUpgradeFile.Value
                };
            }

            // The value after these names is consumed and ignored, so any scalar works but a
            // mapping or sequence fails.
            if (type == typeof(SaveToFlashJob))
            {
                parser.Consume<Scalar>();
                return new SaveToFlashJob();
            }

            if (type == typeof(OldParameterAccessLevelFourUnlockJob))
            {

                parser.Consume<Scalar>();
                return new OldParameterAccessLevelFourUnlockJob();
            }

            if (type == typeof(OldParameterAccessClearJob))
            {

                parser.Consume<Scalar>();
                return new OldParameterAccessClearJob();
            }

            // Collects every key/value pair first and builds the job afterwards, so the keys may
            // come in any order and keys it does not know are ignored.
            if (type == typeof(BootloaderAndFirmwareJob))
            {
                var values = new Dictionary<string, string>();
                if (parser.TryConsume<MappingStart>(out var mappingStart))
                {
                    while (!parser.Accept<MappingEnd>(out var _))
                    {
                        var scalar1 = parser.Consume<Scalar>();
                        var scalar2 = parser.Consume<Scalar>();

                        // A repeated key overwrites the earlier value.
                        values[scalar1.Value] = scalar2.Value;

                    }
                    parser.Consume<MappingEnd>();
                    // A missing key gives "" for paths and 0 for numbers. A version that parses as
                    // a short is kept as is, so "2150" stays 2150. Otherwise it is read as an
                    // invariant-culture decimal, with a dot as the separator, and multiplied by
                    // 1000: "2.15" becomes 2150, and "2.1555" becomes 2155 because the fraction is
                    // truncated. A scaled result beyond the short range, such as "40.5", makes the
                    // cast throw. The patch has no decimal form and must parse as a short.
                    return new BootloaderAndFirmwareJob()
                    {
                        FirmwareFilePath = values.TryGetValue("firmware_file", out var fwFile) ? fwFile : "",
                        FirmwareVersion = !values.TryGetValue("firmware_version", out var fwVersion) ? (short)0 : short.TryParse(fwVersion, out var fwShortVersion) ? fwShortVersion : (short)(decimal.Parse(fwVersion, CultureInfo.InvariantCulture) * 1000),
                        FirmwarePatch = values.TryGetValue("firmware_patch", out var fwPatch) ? short.Parse(fwPatch) : (short)0,
                        BootloaderFilePath = values.TryGetValue("bootloader_file", out var btlFile) ? btlFile : "",
                        BootloaderVersion = !values.TryGetValue("bootloader_version", out var btlVersion) ? (short)0 : short.TryParse(btlVersion, out var btlShortVersion) ? btlShortVersion : (short)(decimal.Parse(btlVersion, CultureInfo.InvariantCulture) * 1000),
                        UpgraderFilePath = values.TryGetValue("upgrader_file", out var upgraderFile) ? upgraderFile : "",
                    };
                }

                // This message is shared with the inline parameter branch, so a firmware value
                // that is not a mapping reports the same text.
                throw new InvalidOperationException("could not parse Parameters Upgrade Inline");
            }

            throw new InvalidOperationException("could not parse Job Type");
        }

        /// <summary>
        /// Conversion is read-only; writing job files is not supported.
        /// </summary>
        public void WriteYaml(IEmitter emitter, object? value, Type type)
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// A new deserializer and converter are built on each call; the converter has only constants,
    /// so nothing carries over between calls.
    /// </summary>
    public JobConfiguration ConvertStringToJobConfiguraton(TextReader raw)
    {
        // Property names map to underscored YAML keys, for example KeyFilePath to key_file_path.
        var deserializer = new DeserializerBuilder().WithNamingConvention(UnderscoredNamingConvention.Instance).WithTypeConverter(new JobTypeConverter()).Build();
        return deserializer.Deserialize<JobConfiguration>(raw);
    }
}
