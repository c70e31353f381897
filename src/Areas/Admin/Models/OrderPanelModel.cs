/*
 * Carries one marketplace order to the CDON panel on the admin order page, pairing shown texts with the numeric
 * ids, dates and flags behind them. As a record deriving from nopCommerce's BaseNopEntityModel, it
 * inherits an Id and compares by value.
 */
using System;
using System.Collections.Generic;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Marketplace.Cdon.Areas.Admin.Models
{
    /// <summary>
    /// CDON panel on the admin order page
    /// </summary>
    public record OrderPanelModel : BaseNopEntityModel
    {
        /// <summary>
        /// Kept apart from the inherited Id, so the two integers must not be swapped when the row
        /// is filled.
        /// </summary>
        public int OrderId { get; set; }

        /// <summary>
        /// Each NopResourceDisplayName key is resolved from nopCommerce locale resources to label
        /// the field, so a renamed key needs a matching resource string.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Cdon.Order.Account")]
        public string AccountName { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Cdon.Order.CdonOrderId")]
        public string CdonOrderId { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Cdon.Order.CustomerOrderId")]
        public string CustomerOrderId { get; set; }

        /// <summary>
        /// Orders that share the same checkout
        /// </summary>
        public IList<(int Id, string CdonOrderId)> SameCheckoutOrders { get; set; } = [];

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Cdon.Order.Market")]
        public string Market { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Cdon.Order.CdonState")]
        public string CdonState { get; set; }

        /// <summary>
        /// Nullable, so a row may have no value here.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Cdon.Order.OrderPlaced")]
        public DateTime? OrderPlaced { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Cdon.Order.FulfillmentDeadline")]
        public DateTime? FulfillmentDeadline { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Cdon.Order.Delivery")]
        public string Delivery { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Cdon.Order.AcceptedOn")]
        public DateTime? AcceptedOn { get; set; }

        /// <summary>
        /// Import status identifier
        /// </summary>
        public int ImportStatusId { get; set; }

        /// <summary>
        /// Shown label for the import state, while ImportStatusId above holds the numeric id and
        /// has no display name.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Cdon.Order.ImportStatus")]
        public string ImportStatus { get; set; }

        /// <summary>
        /// Shipment status identifier
        /// </summary>
        public int ShipmentStatusId { get; set; }

        /// <summary>
        /// Shown label paired with ShipmentStatusId above, the same way as the import status.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Cdon.Order.ShipmentStatus")]
        public string ShipmentStatus { get; set; }

        /// <summary>
        /// Has no display name and stays null unless the code building the row sets it.
        /// </summary>
        public DateTime? NextShipmentAttemptOn { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Cdon.Order.TrackingSent")]
        public string TrackingSent { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Cdon.Order.LastError")]
        public string LastError { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Cdon.Order.Article")]
        public string Article { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Cdon.Order.PiiDeletedOn")]
        public DateTime? PiiDeletedOn { get; set; }

        /// <summary>
        /// Plain flags set by the code that builds the row, because nothing here derives them from
        /// the states.
        /// </summary>
        public bool CanAccept { get; set; }

        public bool CanFulfil { get; set; }

        /// <summary>
        /// An int, so it reads 0 when left unset.
        /// </summary>
        public int LogCount { get; set; }
    }
}
