// Stand-in for nopCommerce's event consumer contract (nopCommerce is not available here).
namespace Nop.Services.Events;

public interface IConsumer<T>
{
    Task HandleEventAsync(T eventMessage);
}
