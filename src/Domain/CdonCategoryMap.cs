/*
 * Links a store category to a marketplace category id and path, per account.
 */
using Nop.Core;

namespace MelveVo.Plugin.Marketplace.Cdon.Domain;

public class CdonCategoryMap : BaseEntity
{
    public int AccountId { get; set; }
    public int CategoryId { get; set; }
    public string CdonCategoryId { get; set; }
    public string CdonCategoryPath { get; set; }
}
