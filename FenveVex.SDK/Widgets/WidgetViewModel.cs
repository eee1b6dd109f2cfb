/*
 * Base view model for widgets. Between Activate and Deactivate it subscribes to a session's
 * snapshots and passes each one to Update on the UI thread through the marshaller. Failures in
 * Update and in applying settings are logged, not propagated. Dispose runs only once and
 * deactivates before calling OnDispose.
 */
using FenveVex.Core.Diagnostics;
using FenveVex.Core.Models;
using FenveVex.Core.Mvvm;
using FenveVex.Core.Threading;
using FenveVex.SDK.Session;
using System;

namespace FenveVex.SDK.Widgets;

public abstract class WidgetViewModel : ObservableObject, IDisposable
{
    private readonly IThreadMarshaller _marshaller;
    private ISessionContext? _session;
    private bool _active;
    private bool _disposed;

    protected WidgetViewModel(IThreadMarshaller marshaller, WidgetSettings settings)
    {
        _marshaller = marshaller ?? throw new ArgumentNullException(nameof(marshaller));
        Settings = settings ?? throw new ArgumentNullException(nameof(settings));
    }

    public WidgetSettings Settings { get; }

    public abstract string Title { get; }

    public event EventHandler? SettingsChanged;

    /// <summary>
    /// A call while already active is ignored, so the handler is attached only once. OnActivated
    /// runs after the subscription is in place.
    /// </summary>
    public void Activate(ISessionContext session)
    {
        if (_active)
        {
            return;
        }

        _session = session;
        _active = true;
        session.SnapshotReceived += OnSnapshot;
        OnActivated();
    }

    public void Deactivate()
    {
        if (!_active)
        {
            return;
        }

        _active = false;

        if (_session is not null)
        {
            _session.SnapshotReceived -= OnSnapshot;
            _session = null;
        }
    }

    public void NotifySettingsChanged()
    {
        try
        {
            OnSettingsChanged();
        }
        catch (Exception ex)
        {
            Log.Error($"[{Title}] applying settings failed", ex);
        }

        // An empty property name tells bindings that every property may have changed. Bindings
        // refresh even if OnSettingsChanged threw.
        OnPropertyChanged(string.Empty);
        SettingsChanged?.Invoke(this, EventArgs.Empty);
    }

    protected virtual void OnSettingsChanged()
    {
    }

    protected abstract void Update(MetricsSnapshot snapshot);

    private void OnSnapshot(MetricsSnapshot snapshot)
    {
        // Drops snapshots that arrive after deactivation. The marshalled Update call does not
        // check the flag again.
        if (!_active)
        {
            return;
        }

        _marshaller.RunOnUiThread(() =>
        {
            try
            {
                Update(snapshot);
            }
            catch (Exception ex)
            {
                Log.Error($"[{Title}] snapshot update failed", ex);
            }
        });
    }

    protected virtual void OnActivated()
    {
    }

    protected virtual void OnDispose()
    {
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // Set before Deactivate and OnDispose, so a re-entrant Dispose returns early.
        _disposed = true;
        Deactivate();
        OnDispose();
    }
}
