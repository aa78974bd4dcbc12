/*
 * Drives the main view's status text box, progress bar and message boxes for the shared updater
 * logic, reaching them through App.Instance.MainView. Status messages arrive as factories rather
 * than strings. The latest factory is kept so that, when the preferences model raises
 * CultureChanged, the same message is rebuilt and shown again. Progress value and bar style are
 * set separately, and the dialogs are awaited popups over the main view.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;
using Avalonia.Controls;
using LittleUpdaterTool.Abstract.Enums;
using LittleUpdaterTool.Abstract.Services;
using LittleUpdaterTool.Avalonia.Model;
using MsBox.Avalonia;
using MsBox.Avalonia.Enums;

namespace LittleUpdaterTool.Avalonia.Services;

public class AvaloniaUserInterfaceService : IUserInterfaceService
{
    readonly IAvaloniaPreferencesModel _avaloniaPreferencesModel;
    /// <summary>
    /// Null until the first ReportStatusMessage call, so a culture change before then leaves the
    /// text box untouched.
    /// </summary>
    Func<string>? _latestStatusMessageFactory = null;

    public AvaloniaUserInterfaceService(IAvaloniaPreferencesModel avaloniaPreferencesModel)
    {
        _avaloniaPreferencesModel = avaloniaPreferencesModel;
        // Re-runs the stored factory rather than reusing old text, so the shown message is
        // produced again after the culture switch.
        _avaloniaPreferencesModel.CultureChanged += (object? sender, CultureInfo args) =>
        {

            if (_latestStatusMessageFactory is not null)
            {
                App.Instance.MainView.MessageTextBox.Text = _latestStatusMessageFactory();
            }
        };
    }
    public void ReportStatusMessage(Func<string> messageFactory)
    {
        App.Instance.MainView.MessageTextBox.Text = messageFactory();
        // Stored only after it has been shown, so a factory that throws is not kept and the
        // previous one stays in use for culture changes.
        _latestStatusMessageFactory = messageFactory;
    }

    public void ReportProgress(double progress)
    {
        App.Instance.MainView.MessageProgressBar.Value = progress;
    }

    /// <summary>
    /// Hide leaves IsIndeterminate as it was, so showing again keeps the previous mode until another
    /// style is set.
    /// </summary>
    public void SetProgressStyle(ProgressStyle style)
    {
        var progressBar = App.Instance.MainView.MessageProgressBar;
        switch (style)
        {
            case ProgressStyle.Hide:
                progressBar.IsVisible = false;
                break;
            case ProgressStyle.Indeterminate:
                progressBar.IsIndeterminate = true;
                progressBar.IsVisible = true;
                break;
            case ProgressStyle.Determinate:
                progressBar.IsIndeterminate = false;
                progressBar.IsVisible = true;
                break;
            // Any other enum value leaves the bar's visibility and mode as they are.
            default:
                break;
        }
    }

    public async Task AlertAsync(string message, string title, string ok)
    {
        // Example of MessageBox found here https://docs.avaloniaui.net/docs/guides/showing-a-message-box
        await MessageBoxManager.GetMessageBoxStandard(title, message, ButtonEnum.Ok, Icon.None, windowStartupLocation: WindowStartupLocation.CenterOwner).ShowAsPopupAsync(App.Instance.MainView);
    }

    /// <summary>
    /// Returns true only when the box yields ButtonResult.Yes; every other result gives false.
    /// </summary>
    public async Task<bool> ConfirmAsync(string message, string title, string yes, string no)
    {
        // Example of MessageBox found here https://docs.avaloniaui.net/docs/guides/showing-a-message-box
        return (await MessageBoxManager.GetMessageBoxStandard(title, message, ButtonEnum.YesNo, Icon.None, windowStartupLocation: WindowStartupLocation.CenterOwner).ShowAsPopupAsync(App.Instance.MainView)) is ButtonResult.Yes;
    }
}
