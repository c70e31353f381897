using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Marketplace.Cdon.Areas.Admin.Models
{
    /// <summary>
    /// Represents the log search model
    /// </summary>
    public record LogSearchModel : BaseSearchModel
    {
        #region Ctor

        public LogSearchModel()
        {
            AvailableAccounts = new List<SelectListItem>();
            AvailableLogTypes = new List<SelectListItem>();
            AvailableLogLevels = new List<SelectListItem>();
        }

        #endregion

        #region Properties

        /// <summary>
        /// Gets or sets model values
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Cdon.Log.Search.CreatedFrom")]
        [UIHint("DateNullable")]
        public DateTime? CreatedFrom { get; set; }

        /// <summary>
        /// Gets or sets model values
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Cdon.Log.Search.CreatedTo")]
        [UIHint("DateNullable")]
        public DateTime? CreatedTo { get; set; }

        /// <summary>
        /// Gets or sets model values
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Cdon.Log.Search.Account")]
        public int AccountId { get; set; }

        public IList<SelectListItem> AvailableAccounts { get; set; }

        /// <summary>
        /// Gets or sets model values
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Cdon.Log.Search.LogType")]
        public int LogTypeId { get; set; }

        public IList<SelectListItem> AvailableLogTypes { get; set; }

        /// <summary>
        /// Gets or sets model values
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Cdon.Log.Search.LogLevel")]
        public int LogLevelId { get; set; }

        public IList<SelectListItem> AvailableLogLevels { get; set; }

        /// <summary>
        /// Gets or sets model values
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Cdon.Log.Search.OrderId")]
        [UIHint("Int32Nullable")]
        public int? OrderId { get; set; }

        /// <summary>
        /// Gets or sets model values
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Cdon.Log.Search.ProductId")]
        [UIHint("Int32Nullable")]
        public int? ProductId { get; set; }

        /// <summary>
        /// Gets or sets model values
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Cdon.Log.Search.SearchText")]
        public string SearchText { get; set; }

        #endregion
    }
}
