/*
 * Runs a module initializer that records the boot time and a first trace mark before Main starts.
 */
using System.Runtime.CompilerServices;
using FenveVex.Core.Diagnostics;

namespace FenveVex.App;

/// <summary>
/// Stamps the process-start clock the moment the module initializer runs, before
/// Main, so boot traces are measured from the earliest point.
/// </summary>
internal static class AppStartup
{
    [ModuleInitializer]
    internal static void Init()
    {
        StartupTrace.MarkBoot();
        StartupTrace.Mark("App module loaded (pre-Main)");
    }
}
