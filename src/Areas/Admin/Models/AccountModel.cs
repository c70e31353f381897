/*
 * Carries one seller account's settings between the admin controller and its edit view as a
 * mutable record, with each editable field labelled through a locale resource key. Each drop-down
 * pairs a selected value (StoreId, ArticleModeId, ProductKeyId, ShippedFrom,
 * UnknownProductBehaviourId) with a list of SelectListItem options that the constructor starts
 * empty. The option lists and the four trailing text properties have no label keys, so they carry
 * data for display rather than edited values. The record holds no logic, so any checking or
 * conversion of these values happens wherever the model is read.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Marketplace.Cdon.Areas.Admin.Models;

public record AccountModel : BaseNopEntityModel
{
    /// <summary>
    /// Starting every option list empty lets a view enumerate them without a null check, even when
    /// nothing fills them.
    /// </summary>
    public AccountModel()
    {
        AvailableStores = [];
        AvailableArticleModes = [];
        AvailableProductKeys = [];
        AvailableShippedFrom = [];
        AvailableUnknownProductBehaviours = [];
    }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Cdon.Account.Fields.Name")]
    public string Name { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Cdon.Account.Fields.Active")]
    public bool Active { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Cdon.Account.Fields.StoreId")]
    public int StoreId { get; set; }
    public IList<SelectListItem> AvailableStores { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Cdon.Account.Fields.DisplayOrder")]
    public int DisplayOrder { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Cdon.Account.Fields.MerchantId")]
    public string MerchantId { get; set; }

    /// <summary>
    /// The Password data type renders a masked input. NoTrim keeps nopCommerce's model binder from
    /// trimming leading or trailing spaces, which would change a token.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Cdon.Account.Fields.ApiToken")]
    [DataType(DataType.Password)]
    [NoTrim]
    public string ApiToken { get; set; }

    /// <summary>
    /// Has no label key and is independent of ApiToken, because nothing in this record sets one
    /// from the other.
    /// </summary>
    public bool HasApiToken { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Cdon.Account.Fields.UseSandbox")]
    public bool UseSandbox { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Cdon.Account.Fields.ConnectionInfo")]
    public string ConnectionInfo { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Cdon.Account.Fields.SellInSweden")]
    public bool SellInSweden { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Cdon.Account.Fields.SellInDenmark")]
    public bool SellInDenmark { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Cdon.Account.Fields.SellInFinland")]
    public bool SellInFinland { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Cdon.Account.Fields.SellInNorway")]
    public bool SellInNorway { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Cdon.Account.Fields.ArticleMode")]
    public int ArticleModeId { get; set; }
    public IList<SelectListItem> AvailableArticleModes { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Cdon.Account.Fields.ProductKey")]
    public int ProductKeyId { get; set; }
    public IList<SelectListItem> AvailableProductKeys { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Cdon.Account.Fields.ReferencePrefix")]
    public string ReferencePrefix { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Cdon.Account.Fields.DefaultCategoryId")]
    public string DefaultCategoryId { get; set; }

    /// <summary>
    /// Two separate integers with no attribute linking them, so nothing in this record keeps
    /// ShippingTimeMin at or below ShippingTimeMax.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Cdon.Account.Fields.ShippingTimeMin")]
    public int ShippingTimeMin { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Cdon.Account.Fields.ShippingTimeMax")]
    public int ShippingTimeMax { get; set; }

    /// <summary>
    /// Unlike the other drop-downs, the selected value here is a string, so it is compared as text
    /// with the Value of each AvailableShippedFrom item.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Cdon.Account.Fields.ShippedFrom")]
    public string ShippedFrom { get; set; }
    public IList<SelectListItem> AvailableShippedFrom { get; set; }

    /// <summary>
    /// This field and VatRateMapping below are stored as single free-text strings, and this record
    /// neither parses nor checks their contents.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Cdon.Account.Fields.ShippingConfigurationIds")]
    public string ShippingConfigurationIds { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Cdon.Account.Fields.VatRateMapping")]
    public string VatRateMapping { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Cdon.Account.Fields.UploadPrices")]
    public bool UploadPrices { get; set; }

    /// <summary>
    /// A decimal keeps a fractional percentage such as 12.5 exact. No range is declared here.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Cdon.Account.Fields.PriceMarkupPercent")]
    public decimal PriceMarkupPercent { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Cdon.Account.Fields.UploadStock")]
    public bool UploadStock { get; set; }

    /// <summary>
    /// StockReserve, MaxStock and DefaultStock are plain integers with no declared range, so zero
    /// or negative values bind unchanged.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Cdon.Account.Fields.StockReserve")]
    public int StockReserve { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Cdon.Account.Fields.MaxStock")]
    public int MaxStock { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Cdon.Account.Fields.DefaultStock")]
    public int DefaultStock { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Cdon.Account.Fields.ImportOrders")]
    public bool ImportOrders { get; set; }

    /// <summary>
    /// UIHint selects the DateTimeNullable editor template, so the field may be left empty and then
    /// binds to null.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Cdon.Account.Fields.ImportOrdersFrom")]
    [UIHint("DateTimeNullable")]
    public DateTime? ImportOrdersFrom { get; set; }

    /// <summary>
    /// Has a label but no UIHint, so it uses the default template for a nullable date.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Cdon.Account.Fields.LastOrdersSync")]
    public DateTime? LastOrdersSync { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Cdon.Account.Fields.AcceptOrders")]
    public bool AcceptOrders { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Cdon.Account.Fields.VirtualCustomerEmail")]
    public string VirtualCustomerEmail { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Cdon.Account.Fields.UnknownProductBehaviour")]
    public int UnknownProductBehaviourId { get; set; }
    public IList<SelectListItem> AvailableUnknownProductBehaviours { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Cdon.Account.Fields.CancelOnCdon")]
    public bool CancelOnCdon { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Cdon.Account.Fields.UploadShipments")]
    public bool UploadShipments { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Cdon.Account.Fields.WaitForTrackingNumber")]
    public bool WaitForTrackingNumber { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Cdon.Account.Fields.DefaultCarrierName")]
    public string DefaultCarrierName { get; set; }

    /// <summary>
    /// Like the other mapping fields, this is held as one free-text string and is not split or
    /// checked here.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Cdon.Account.Fields.CarrierMapping")]
    public string CarrierMapping { get; set; }

    /// <summary>
    /// These four plain strings have no label keys, so they hold text already prepared for the
    /// account list. ArticleMode is this text form, separate from the numeric ArticleModeId above.
    /// </summary>
    public string StoreName { get; set; }
    public string Markets { get; set; }
    public string ArticleMode { get; set; }
    public string ArticleCounts { get; set; }
}
