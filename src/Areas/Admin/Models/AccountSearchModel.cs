using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Marketplace.Cdon.Areas.Admin.Models;

/// <summary>
/// Paging and filter parameters for the Cdon accounts grid.
/// </summary>
public record AccountSearchModel : BaseSearchModel;

public record AccountListModel : BasePagedListModel<AccountModel>;
