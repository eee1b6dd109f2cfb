/*
 * Looks up the thread marshaller in a service provider and throws InvalidOperationException when
 * none is registered, instead of returning null.
 */
namespace FenveVex.Widgets.Common;

/// <summary>Resolves services from the widget DI container.</summary>
public static class ServiceExtensions
{
    public static Core.Threading.IThreadMarshaller GetMarshaller(this IServiceProvider services)
        => services.GetService(typeof(Core.Threading.IThreadMarshaller)) as Core.Threading.IThreadMarshaller
           ?? throw new InvalidOperationException("IThreadMarshaller is not registered in the container.");
}
