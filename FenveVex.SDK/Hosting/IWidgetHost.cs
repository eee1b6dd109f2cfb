/*
 * Contract for a window that hosts one widget: shows or hides it, reports whether it is detached,
 * and raises Closed.
 */
namespace FenveVex.SDK.Hosting;

public interface IWidgetHost : IDisposable
{
    Guid InstanceId { get; }

    string HostName { get; }

    bool IsDetached { get; }

    bool HostVisible { get; set; }

    void Show();

    void Hide();

    event EventHandler Closed;
}
