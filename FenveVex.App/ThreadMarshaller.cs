/*
 * Runs actions on one captured dispatcher's UI thread: inline when the caller is already on that
 * thread, otherwise queued with BeginInvoke.
 */
using System;
using System.Windows.Threading;
using FenveVex.Core.Threading;

namespace FenveVex.App;

/// <summary>
/// Dispatches work to the WPF UI thread via a captured <see cref="Dispatcher"/>.
/// </summary>
public sealed class ThreadMarshaller : IThreadMarshaller
{
    private readonly Dispatcher _dispatcher;

    public ThreadMarshaller(Dispatcher dispatcher)
    {
        _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
    }

    public bool IsOnUiThread => _dispatcher.CheckAccess();

    public void RunOnUiThread(Action action)
    {
        // A null action is silently ignored rather than rejected.
        if (action is null)
        {
            return;
        }

        if (_dispatcher.CheckAccess())
        {
            action();
        }
        else
        {
            // Queuing returns at once, so an off-thread caller continues before the action runs.
            _dispatcher.BeginInvoke(action);
        }
    }
}
