using System;
using System.Threading.Tasks;
using LittleUpdaterTool.Abstract.Core;
using LittleUpdaterTool.Abstract.Models;
using LittleUpdaterTool.Abstract.Resources;
using LittleUpdaterTool.Abstract.Sequences.Base;
using LittleUpdaterTool.Abstract.Services;
using static LittleUpdaterTool.Abstract.Sequences.Base.UpgradeStateEnum;

namespace LittleUpdaterTool.Abstract.Sequences;

/// <summary>
/// Template for loading an upgrade schema: subclasses supply the platform-specific steps for
/// creating or loading details and fetching the schema.
/// </summary>
public abstract class AbstractRefreshSequenceRepositoryModelSequence : IRefreshSequenceRepositoryModelSequence
{
    private readonly ISequencesRepositoryModel _sequencesRepositoryModel;
    private readonly IUserInterfaceService _userInterfaceService;

    protected abstract Task CreateNewPlatformDetails();
    protected abstract Task LoadPlatformDetails();
    protected abstract Task SaveCurrentPlatformDetails();
    protected abstract Task<UpgradeSchema> FetchUpgradeSchemaFromPlatformDetails();

    protected AbstractRefreshSequenceRepositoryModelSequence(
        ISequencesRepositoryModel sequencesRepositoryModel,
        IUserInterfaceService userInterfaceService)
    {
        _sequencesRepositoryModel = sequencesRepositoryModel;
        _userInterfaceService = userInterfaceService;
    }

    /// <summary>
    /// Passing false reloads the saved platform details instead of creating new ones.
    /// </summary>
    public async Task RefreshRepository(bool createNewPlatformDetails = true)
    {
        try
        {
            // Call the platform-specific operatins to get the schema from the platform
            try
            {
                // Get new controller details
                if (createNewPlatformDetails)
                    await CreateNewPlatformDetails();
                else
                    await LoadPlatformDetails();

                var schema = await FetchUpgradeSchemaFromPlatformDetails();

                // Test Platform Details Configuration
                if (schema?.IsLegit == true)
                {
                    // Save Controller Details for future reopining
                    await SaveCurrentPlatformDetails();

                    // Only change the state of the form if there's a new config
                    _sequencesRepositoryModel.RefreshSequences(schema);
                }
                else
                    await _userInterfaceService.AlertAsync(StringResources.sentence_configCorrupted, StringResources.label_Error, StringResources.interact_Ok);
            }
            catch (OperationCanceledException)
            {
                // don't take any action on cancelled operation
            }
            catch (Exception e)
            {
                await _userInterfaceService.AlertAsync(StringResources.sentence_ErrorGettingSchema + "\n\n" + e, StringResources.label_Error, StringResources.interact_Ok);
            }
        }
        finally
        {
            // Control the UI Elements state based on previous state and result of method
            if (_sequencesRepositoryModel.UpgradeSequences?.Count > 0)
                _userInterfaceService.ReportStatusMessage(() => StringResources.sentence_BeginUpdateReady);
            else
                _userInterfaceService.ReportStatusMessage(() => StringResources.sentence_ConfigSelectionNeeded);
        }
    }
}
