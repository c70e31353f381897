/*
 * Carries one row of the paged article list: the account and product it belongs to, its SKU, CDON
 * identifiers and category, its status text, prices and stock, and error and timing details.
 * Properties marked NopResourceDisplayName take their labels from locale resources under the
 * plugin's Article keys, and the rest carry no label.
 */
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Marketplace.Cdon.Areas.Admin.Models;

public record ArticleModel : BaseNopEntityModel
{
    public int AccountId { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Cdon.Article.Product")]
    public int ProductId { get; set; }

    public string ProductName { get; set; }

    public int CombinationId { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Cdon.Article.Sku")]
    public string Sku { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Cdon.Article.ParentSku")]
    public string ParentSku { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Cdon.Article.ArticleId")]
    public string ArticleId { get; set; }

    public string Gtin { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Cdon.Article.CdonCategoryId")]
    public string CdonCategoryId { get; set; }

    // Whether the CDON category override is set.
    public bool CategoryOverride { get; set; }

    /// <summary>
    /// The numeric status sits beside the Status text, and only the text has a display label.
    /// </summary>
    public int StatusId { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Cdon.Article.Status")]
    public string Status { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Cdon.Article.CdonStatus")]
    public string CdonStatus { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Cdon.Article.Prices")]
    public string Prices { get; set; }

    /// <summary>
    /// This is nullable, so a row can hold no stock figure at all, unlike UpdatedOn, which always
    /// has a value.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Cdon.Article.Stock")]
    public int? LastStock { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Cdon.Article.LastError")]
    public string LastError { get; set; }

    public string LastReasons { get; set; }

    public int Attempts { get; set; }

    /// <summary>
    /// These three dates are nullable, so each may be unset on its own, while Attempts is a plain
    /// count.
    /// </summary>
    public DateTime? NextAttemptOn { get; set; }

    public DateTime? SubmittedOn { get; set; }

    public DateTime? LastStatusCheck { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Cdon.Article.UpdatedOn")]
    public DateTime UpdatedOn { get; set; }
}
