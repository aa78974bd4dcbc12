using LittleUpdaterTool.Abstract.Enums;

namespace LittleUpdaterTool.Abstract.Services;

/// <summary>
/// What the sequences tell the user and ask of them.
/// </summary>
public interface IUserInterfaceService
{
    /// <summary>
    /// The factory is kept so the message can be built again in another language.
    /// </summary>
    void ReportStatusMessage(Func<string> messageFactory);
    void ReportProgress(double progress);
    void SetProgressStyle(ProgressStyle style);
    Task AlertAsync(string message, string title, string ok);
    Task<bool> ConfirmAsync(string message, string title, string yes, string no);
}
