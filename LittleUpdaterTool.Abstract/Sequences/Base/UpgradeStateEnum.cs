namespace LittleUpdaterTool.Abstract.Sequences.Base;

/// <summary>
/// How one update of one controller ended.
/// </summary>
public enum UpgradeStateEnum
{
    Updated,
    Recovered,
    CommErrorRequestRestart,
    NoSequenceFoundDiscard,
    SequenceFailedDiscard,
    BootloadFailedDiscard,
    CouldNotRecoverDiscard,
    UnplugExitReason,
    SequenceFailedCommErrorDiscard,
    RequestRestartUpdate,
    UnknownError
}
