// Stand-in for Hardcodet.Wpf.TaskbarNotification (not served here): only the members DeskStats
// calls, handing on to the served H.NotifyIcon.Wpf, whose TaskbarIcon does the tray work.
using H.NotifyIcon.Core;

namespace Hardcodet.Wpf.TaskbarNotification;

public enum BalloonIcon { None, Info, Warning, Error }

/// <summary>The tray icon with its context menu, double-click event and balloon tips.</summary>
public class TaskbarIcon : H.NotifyIcon.TaskbarIcon
{
    /// <summary>An icon made in code is not part of any window, so it is created here.</summary>
    public TaskbarIcon() => ForceCreate(enablesEfficiencyMode: false);

    public void ShowBalloonTip(string title, string message, BalloonIcon icon)
        => ShowNotification(title, message, icon switch
        {
            BalloonIcon.Info => NotificationIcon.Info,
            BalloonIcon.Warning => NotificationIcon.Warning,
            BalloonIcon.Error => NotificationIcon.Error,
            _ => NotificationIcon.None,
        });
}
