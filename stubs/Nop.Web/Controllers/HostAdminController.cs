// Stand-in for nopCommerce's admin pages (nopCommerce is not available here): dashboard, products, categories and orders with the widget zones.
using System.Globalization;
using Microsoft.AspNetCore.Mvc;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Logging;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.ScheduleTasks;
using Nop.Core.Domain.Shipping;
using Nop.Data;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Shipping;
using Nop.Web.Areas.Admin.Factories;
using Nop.Web.Areas.Admin.Models.Catalog;
using Nop.Web.Areas.Admin.Models.Orders;
using Nop.Web.Framework.Infrastructure;

namespace Nop.Web.Controllers;

/// <summary>A host page: title, fields, tables and the widget zone rendered with the entity's model.</summary>
public record HostPage(string Title, IList<(string Name, object Value)> Fields, IList<HostTable> Tables, string WidgetZone = null, object WidgetData = null, int OrderId = 0);

public record HostTable(string Title, string[] Headers, IList<(string Url, object[] Cells)> Rows);

[Area("Admin"), Route("Admin")]
public class HostAdminController(IRepository<Product> products, IRepository<Category> categories, IRepository<Order> orders,
    IRepository<OrderItem> orderItems, IRepository<OrderNote> orderNotes, IRepository<Shipment> shipments, IRepository<ShipmentItem> shipmentItems,
    IRepository<Log> logs, IRepository<ScheduleTask> tasks, ICommonModelFactory commonModelFactory, IOrderProcessingService orderProcessingService,
    IShipmentService shipmentService, INotificationService notificationService) : Controller
{
    private static HostTable Table<T>(string title, IEnumerable<T> items, string[] headers, Func<T, string> url, Func<T, object[]> cells) =>
        new(title, headers, items.Select(item => (url?.Invoke(item), cells(item))).ToList());

    private ViewResult Page(HostPage page) => View("~/Views/HostAdmin/Page.cshtml", page);

    [HttpGet("")]
    public async Task<IActionResult> Index()
    {
        ViewBag.Warnings = await commonModelFactory.PrepareSystemWarningModelsAsync();
        return Page(new HostPage("Dashboard", [], [
            Table("Schedule tasks", tasks.Table.OrderBy(t => t.Id).ToList(), ["Name", "Every (s)", "Enabled", "Last start", "Last success"], null,
                t => [t.Name, t.Seconds, t.Enabled, t.LastStartUtc, t.LastSuccessUtc]),
            Table("System log", logs.Table.OrderByDescending(l => l.Id).Take(20).ToList(), ["Created", "Level", "Message"], null,
                l => [l.CreatedOnUtc, l.LogLevel, l.ShortMessage])]));
    }

    [HttpGet("Product/List")]
    public IActionResult ProductList() => Page(new HostPage("Products", [], [
        Table("", products.Table.Where(p => !p.Deleted).OrderBy(p => p.Id).ToList(), ["Name", "SKU", "GTIN", "Price", "Stock"],
            p => $"/Admin/Product/Edit/{p.Id}", p => [p.Name, p.Sku, p.Gtin, p.Price, p.StockQuantity])]));

    [HttpGet("Product/Edit/{id:int}")]
    public async Task<IActionResult> ProductEdit(int id)
    {
        var product = await products.GetByIdAsync(id);
        // No widget zone is passed here, so plug-ins that render in nopCommerce's product details
        // block show nothing on this page. The category and order pages do pass one.
        return product == null ? NotFound() : Page(new HostPage(product.Name, [("SKU", product.Sku), ("GTIN", product.Gtin), ("Price", product.Price),
            ("Stock", product.StockQuantity), ("Inventory", product.ManageInventoryMethod), ("Published", product.Published), ("Description", product.ShortDescription)], []));
    }

    [HttpGet("Category/List")]
    public IActionResult CategoryList() => Page(new HostPage("Categories", [], [
        Table("", categories.Table.Where(c => !c.Deleted).OrderBy(c => c.Id).ToList(), ["Name", "Parent", "Published"],
            c => $"/Admin/Category/Edit/{c.Id}", c => [c.Name, c.ParentCategoryId, c.Published])]));

    [HttpGet("Category/Edit/{id:int}")]
    public async Task<IActionResult> CategoryEdit(int id)
    {
        var category = await categories.GetByIdAsync(id);
        return category == null ? NotFound() : Page(new HostPage(category.Name, [("Parent", category.ParentCategoryId), ("Published", category.Published)], [],
            AdminWidgetZones.CategoryDetailsBlock, new CategoryModel { Id = category.Id }));
    }

    [HttpGet("Order/List")]
    public IActionResult OrderList() => Page(new HostPage("Orders", [], [
        Table("", orders.Table.Where(o => !o.Deleted).OrderByDescending(o => o.Id).ToList(), ["Order #", "Status", "Shipping", "Total", "Currency", "Created"],
            o => $"/Admin/Order/Edit/{o.Id}", o => [o.CustomOrderNumber, o.OrderStatus, o.ShippingStatus, o.OrderTotal, o.CustomerCurrencyCode, o.CreatedOnUtc])]));

    [HttpGet("Order/Edit/{id:int}")]
    public async Task<IActionResult> OrderEdit(int id)
    {
        var order = await orders.GetByIdAsync(id);
        if (order == null)
            return NotFound();

        var items = orderItems.Table.Where(i => i.OrderId == id).ToList();
        return Page(new HostPage($"Order #{order.CustomOrderNumber}", [("Status", order.OrderStatus), ("Shipping", order.ShippingStatus), ("Payment", order.PaymentStatus),
            ("Shipping method", order.ShippingMethod), ("Total", $"{order.OrderTotal.ToString(CultureInfo.InvariantCulture)} {order.CustomerCurrencyCode}"), ("Created", order.CreatedOnUtc)], [
            Table("Items", items, ["Product", "Quantity", "Price"], i => $"/Admin/Product/Edit/{i.ProductId}",
                i => [products.Table.Where(p => p.Id == i.ProductId).Select(p => p.Name).FirstOrDefault(), i.Quantity, i.PriceInclTax]),
            Table("Shipments", await shipmentService.GetShipmentsByOrderIdAsync(id), ["Tracking number", "Shipped"], null, s => [s.TrackingNumber, s.ShippedDateUtc]),
            Table("Notes", orderNotes.Table.Where(n => n.OrderId == id).OrderBy(n => n.Id).ToList(), ["Created", "Note"], null, n => [n.CreatedOnUtc, n.Note])],
            AdminWidgetZones.OrderDetailsBlock, new OrderModel { Id = order.Id }, order.Id));
    }

    [HttpPost("Order/Cancel/{id:int}")]
    public async Task<IActionResult> CancelOrder(int id)
    {
        var order = await orders.GetByIdAsync(id);
        if (orderProcessingService.CanCancelOrder(order))
        {
            await orderProcessingService.CancelOrderAsync(order, false);
            notificationService.SuccessNotification("The order has been cancelled.");
        }
        else
            notificationService.ErrorNotification("The order cannot be cancelled.");

        return Redirect($"/Admin/Order/Edit/{id}");
    }

    [HttpPost("Order/AddShipment/{id:int}")]
    public async Task<IActionResult> AddShipment(int id, string trackingNumber)
    {
        // Unlike nopCommerce's admin, which reads a quantity to ship for each item from the form,
        // this puts every order item into the new shipment with whatever is still unshipped:
        // ordered 3 with 2 already in earlier shipments gives 1, and fully shipped items are left
        // out. The shipment is then marked shipped at once.
        var shipped = (from si in shipmentItems.Table join s in shipments.Table on si.ShipmentId equals s.Id where s.OrderId == id select si).ToList();
        var shipment = new Shipment { OrderId = id, TrackingNumber = trackingNumber, CreatedOnUtc = DateTime.UtcNow };
        await shipmentService.InsertShipmentAsync(shipment);
        foreach (var item in orderItems.Table.Where(i => i.OrderId == id).ToList())
        {
            var quantity = item.Quantity - shipped.Where(si => si.OrderItemId == item.Id).Sum(si => si.Quantity);
            if (quantity > 0)
                await shipmentItems.InsertAsync(new ShipmentItem { ShipmentId = shipment.Id, OrderItemId = item.Id, Quantity = quantity });
        }

        await orderProcessingService.ShipAsync(shipment, false);
        notificationService.SuccessNotification("The shipment has been added and sent.");

        return Redirect($"/Admin/Order/Edit/{id}");
    }
}
