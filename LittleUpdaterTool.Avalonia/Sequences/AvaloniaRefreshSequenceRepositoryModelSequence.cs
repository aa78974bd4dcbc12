/*
 * Avalonia side of the refresh sequence, supplying the platform hooks declared by the abstract
 * base. _currentConfigPath is the state they share. It is set either by a file picker
 * (CreateNewPlatformDetails) or from the saved preference (LoadPlatformDetails).
 * SaveCurrentPlatformDetails writes it back to preferences. FetchUpgradeSchemaFromPlatformDetails
 * reads the YAML file at that path, converts it to a JobConfiguration and then to an
 * UpgradeSchema. A dismissed picker or a missing saved path raises OperationCanceledException.
 * Fetching before either path has been set throws InvalidOperationException.
 */
using System;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using LittleUpdaterTool.Abstract.Models;
using LittleUpdaterTool.Abstract.Sequences;
using LittleUpdaterTool.Abstract.Services;
using LittleUpdaterTool.Avalonia.Services;
using LittleUpdaterTool.Avalonia.Model;
using System.Threading.Tasks;
using LittleUpdaterTool.Abstract.Core;

namespace LittleUpdaterTool.Avalonia.Sequences;

public class AvaloniaRefreshSequenceRepositoryModelSequence : AbstractRefreshSequenceRepositoryModelSequence, IRefreshSequenceRepositoryModelSequence
{
    private readonly ITextReaderToJobConfiguration _textReaderToJobConfiguration;
    private readonly IJobConfigurationToUpgradeSchema _configurationToUpgradeSchema;
    private readonly IAvaloniaPreferencesModel _avaloniaPreferencesModel;
    /// <summary>
    /// Empty until a picker choice or a saved preference fills it.
    /// </summary>
    private string _currentConfigPath = string.Empty;

    public AvaloniaRefreshSequenceRepositoryModelSequence(ITextReaderToJobConfiguration textReaderToJobConfiguration,
        IJobConfigurationToUpgradeSchema configurationToUpgradeSchema, IUserInterfaceService userInterfaceService,
        ISequencesRepositoryModel sequencesRepositoryModel, IAvaloniaPreferencesModel avaloniaPreferencesModel) : base(
        sequencesRepositoryModel, userInterfaceService)
    {
        _textReaderToJobConfiguration = textReaderToJobConfiguration;
        _configurationToUpgradeSchema = configurationToUpgradeSchema;
        _avaloniaPreferencesModel = avaloniaPreferencesModel;
    }

    protected override async Task CreateNewPlatformDetails()
    {
        // Only *.yml files pass this filter, so files ending in .yaml are not offered.
        var yamlFileType = new FilePickerFileType("ZALDETIA config file")
        {
            Patterns = new[] { "*.yml" }
        };

        var filesSelectOptions = new FilePickerOpenOptions
        {
            FileTypeFilter = new[] { yamlFileType }
        };

        // The storage provider comes from the window hosting the main view. It is null if that
        // view has no top level.
        var storageProvider = TopLevel.GetTopLevel(App.Instance.MainView)?.StorageProvider;
        if(storageProvider == null)
        {
            throw new Exception("could not get storage provider");
        }
        var result = await storageProvider.OpenFilePickerAsync(filesSelectOptions);
        // A dismissed dialog returns no files, and that is reported as cancellation rather than an
        // error.
        if (result.Count != 1)
        {
            throw new OperationCanceledException();
        }

        var target = result.First();
        // LocalPath turns the picked file's URI into a file-system path usable by File.OpenText.
        _currentConfigPath = target.Path.LocalPath;
    }

    protected override Task LoadPlatformDetails()
    {
        // The preference getter returns an empty string when nothing was saved, which leads to the
        // cancellation below.
        _currentConfigPath = _avaloniaPreferencesModel.LastGoodConfigurationPath;
        if (string.IsNullOrEmpty(_currentConfigPath))
        {
            throw new OperationCanceledException();
        }
        return Task.CompletedTask;
    }

    protected override Task SaveCurrentPlatformDetails()
    {
        // Stores whatever path is current so a later LoadPlatformDetails can reuse it.
        _avaloniaPreferencesModel.LastGoodConfigurationPath = _currentConfigPath;
        return Task.CompletedTask;
    }

    protected override Task<UpgradeSchema> FetchUpgradeSchemaFromPlatformDetails()
    {
        if (string.IsNullOrEmpty(_currentConfigPath))
        {
            throw new InvalidOperationException("path to config file is empty");
        }
        Core.JobConfiguration? jobConfig = null;
        // The file is read synchronously and the reader is disposed once conversion returns. The
        // Task is only a completed wrapper.
        using (var textReader = System.IO.File.OpenText(_currentConfigPath))
        {
            jobConfig = _textReaderToJobConfiguration.ConvertStringToJobConfiguraton(textReader);
        }
        // The config's folder is passed along with the parsed config. For example, C:\cfg\a.yml
        // gives C:\cfg.
        return Task.FromResult(_configurationToUpgradeSchema.JobConfigToUpgradeSchema(jobConfig,System.IO.Path.GetDirectoryName(_currentConfigPath)));
    }
}
