/*
 * Names the actions the host can take, from showing usage to service control.
 */
namespace Dalvino.Valvidex.Local.Root.Helpers
{
    public enum HostAction
    {
        ShowUsage,
        InstallWinService,
        UninstallWinService,
        RunWinService,
        WinServiceStop,
        RunConsole,
        RunLinuxDaemon
    }
}
