/*
 * Tracks one product or product combination per account as an article, with its marketplace
 * identifiers, category, status, the prices and stock last recorded, and retry bookkeeping through
 * Attempts and NextAttemptOnUtc.
 */
using Nop.Core;

namespace MelveVo.Plugin.Marketplace.Cdon.Domain;

public class CdonArticle : BaseEntity
{
    public int AccountId { get; set; }
    public int ProductId { get; set; }
    public int CombinationId { get; set; }
    public string Sku { get; set; }
    public string ParentSku { get; set; }
    public string Gtin { get; set; }
    public string ArticleId { get; set; }
    public string BatchId { get; set; }
    public string CdonCategoryId { get; set; }
    public bool CategoryOverride { get; set; }
    public int StatusId { get; set; }
    /// <summary>
    /// Status is a cast view over StatusId, which is the stored value, while CdonStatus is a
    /// separate free-text field beside it.
    /// </summary>
    public CdonArticleStatus Status { get => (CdonArticleStatus)StatusId; set => StatusId = (int)value; }
    public string CdonStatus { get; set; }
    public string DataHash { get; set; }
    public string LastPrices { get; set; }
    public int? LastStock { get; set; }
    public string LastError { get; set; }
    public string LastReasons { get; set; }
    public int Attempts { get; set; }
    public DateTime? NextAttemptOnUtc { get; set; }
    public DateTime? SubmittedOnUtc { get; set; }
    public DateTime? LastStatusCheckUtc { get; set; }

    public DateTime CreatedOnUtc { get; set; }
    public DateTime UpdatedOnUtc { get; set; }
}
