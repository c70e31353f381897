using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;
using System.Diagnostics.CodeAnalysis;

namespace MelveVo.Plugin.Marketplace.Cdon.Areas.Admin.Models
{
    /// <summary>
    /// Represents a log list model
    /// </summary>
    public record LogListModel : BasePagedListModel<LogModel>
    {
    }
}
