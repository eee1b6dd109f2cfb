namespace FenveVex.Core.Threading;

/// <summary>Runs work on the UI thread; view models receive snapshots through it.</summary>
public interface IThreadMarshaller
{
    bool IsOnUiThread { get; }
    void RunOnUiThread(Action action);
}
