/*
 * Enumerates six launcher states, numbered zero to five in declared order.
 */
namespace LumenSkin;

public enum LauncherState
{
    /// <summary>
    /// Zero, so an unassigned LauncherState defaults to Idle.
    /// </summary>
    Idle,
    Preparing,
    WaitingForGame,
    GameRunning,
    Restoring,
    Failed
}
