/*
 * Declares how a parsed job configuration, together with a base path, becomes an UpgradeSchema.
 */
using LittleUpdaterTool.Abstract.Core;
using LittleUpdaterTool.Avalonia.Core;

namespace LittleUpdaterTool.Avalonia.Services;

public interface IJobConfigurationToUpgradeSchema
{
    UpgradeSchema JobConfigToUpgradeSchema(JobConfiguration jobConfig, string basePath);
}
