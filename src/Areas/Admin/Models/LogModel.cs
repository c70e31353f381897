using System;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;
using System.Diagnostics.CodeAnalysis;

namespace MelveVo.Plugin.Marketplace.Cdon.Areas.Admin.Models
{
    /// <summary>
    /// Represents a log model
    /// </summary>
    public record LogModel : BaseNopEntityModel
    {
        #region Properties

        /// <summary>
        /// Gets or sets the account name
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Cdon.Log.Account")]
        public string AccountName { get; set; }

        /// <summary>
        /// Gets or sets the store name
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Cdon.Log.Store")]
        public string StoreName { get; set; }

        /// <summary>
        /// Gets or sets the log type ID
        /// </summary>
        public int LogTypeId { get; set; }

        /// <summary>
        /// Gets or sets the log type
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Cdon.Log.LogType")]
        public string LogType { get; set; }

        /// <summary>
        /// Gets or sets the log level ID
        /// </summary>
        public int LogLevelId { get; set; }

        /// <summary>
        /// Gets or sets the log level
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Cdon.Log.LogLevel")]
        public string LogLevel { get; set; }

        /// <summary>
        /// Gets or sets the order ID
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Cdon.Log.OrderId")]
        public int OrderId { get; set; }

        /// <summary>
        /// Gets or sets the custom order number
        /// </summary>
        public string CustomOrderNumber { get; set; }

        /// <summary>
        /// Gets or sets the product ID
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Cdon.Log.ProductId")]
        public int ProductId { get; set; }

        /// <summary>
        /// Gets or sets the product name
        /// </summary>
        public string ProductName { get; set; }

        /// <summary>
        /// Gets or sets the product SKU
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Cdon.Log.Sku")]
        public string Sku { get; set; }

        /// <summary>
        /// Gets or sets the short message
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Cdon.Log.Message")]
        public string Message { get; set; }

        /// <summary>
        /// Gets or sets the full message
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Cdon.Log.Details")]
        public string Details { get; set; }

        /// <summary>
        /// Gets or sets the date and time of log item creation
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Cdon.Log.CreatedOn")]
        public DateTime CreatedOn { get; set; }

        #endregion
    }
}
