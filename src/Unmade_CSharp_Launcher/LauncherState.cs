/// <summary>
/// Lists the launcher's states, from checking through uninstalling and failure, ending with None.
/// </summary>
enum LauncherState
{
    Checking,
    NotInstalled,
    Updating,
    Ready,
    Failed,
    Moving,
    Uninstalling,
    None,
}
