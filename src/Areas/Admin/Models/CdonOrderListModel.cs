using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Marketplace.Cdon.Areas.Admin.Models;

/// <summary>
/// Represents a CDON order list model
/// </summary>
public record CdonOrderListModel : BasePagedListModel<CdonOrderModel>
{
}
