/*
 * Prompts the user to install the sensor driver. Install awaits the driver install, shows the
 * installer's message and closes the window on success; otherwise it relabels the buttons for a
 * retry or a restart. While the install runs, both buttons are disabled and any attempt to close
 * the window is cancelled.
 */
using System.ComponentModel;
using System.Windows;
using FenveVex.Core.Diagnostics;

namespace FenveVex.App;

public partial class SensorSetupWindow : Window
{
    private bool _installing;

    public SensorSetupWindow()
    {
        InitializeComponent();
    }

    private async void OnInstall(object sender, RoutedEventArgs e)
    {
        _installing = true;
        // Both buttons are turned off so a second install can't start mid-run.
        InstallButton.IsEnabled = ContinueButton.IsEnabled = false;
        StatusText.Visibility = Visibility.Visible;
        StatusText.Text = "Installing the sensor driver…";

        try
        {
            var installed = await SensorDriver.InstallPawnIOAsync();
            StatusText.Text = PawnIOInstaller.LastMessage;
            if (installed)
            {
                // CloseAfterInstall clears _installing first, because otherwise OnClosing would
                // cancel this close.
                CloseAfterInstall();
                return;
            }

            if (PawnIOInstaller.RestartRequired)
            {
                InstallButton.Content = "Restart Windows to enable sensors";
                ContinueButton.Content = "Continue for now";
            }
            else
            {
                InstallButton.Content = "Retry driver installation";
            }
        }
        finally
        {
            _installing = false;
            // When a restart is pending, Install stays disabled and only Continue can be used.
            InstallButton.IsEnabled = !PawnIOInstaller.RestartRequired;
            ContinueButton.IsEnabled = true;
        }
    }

    private void CloseAfterInstall()
    {
        _installing = false;
        Close();
    }

    private void OnContinue(object sender, RoutedEventArgs e)
    {
        Close();
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        if (_installing) e.Cancel = true;
        base.OnClosing(e);
    }
}
