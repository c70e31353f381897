// Stand-in for nopCommerce's shipment service (nopCommerce is not available here).
using Nop.Core.Domain.Shipping;
using Nop.Data;

namespace Nop.Services.Shipping;

/// <summary>
/// nopCommerce's IShipmentService can also get a shipment by id, update it and delete it. This stub
/// offers only these two calls.
/// </summary>
public interface IShipmentService
{
    Task<IList<Shipment>> GetShipmentsByOrderIdAsync(int orderId);
    Task InsertShipmentAsync(Shipment shipment);
}

public class ShipmentService(IRepository<Shipment> shipmentRepository) : IShipmentService
{
    public virtual async Task<IList<Shipment>> GetShipmentsByOrderIdAsync(int orderId) =>
        await shipmentRepository.Table.Where(s => s.OrderId == orderId).OrderBy(s => s.Id).ToListAsync();

    public virtual Task InsertShipmentAsync(Shipment shipment) => shipmentRepository.InsertAsync(shipment);
}
