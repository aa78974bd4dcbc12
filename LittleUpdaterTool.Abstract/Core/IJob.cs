namespace LittleUpdaterTool.Abstract.Core;

/// <summary>
/// Marks one job read from a job file.
/// </summary>
public interface IJob { }
