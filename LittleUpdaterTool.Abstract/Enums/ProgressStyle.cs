namespace LittleUpdaterTool.Abstract.Enums;

/// <summary>
/// How the progress bar is shown.
/// </summary>
public enum ProgressStyle
{
    Hide,
    Indeterminate,
    Determinate
}
