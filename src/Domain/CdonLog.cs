/*
 * Records one log entry tied to an account and store, with order, product and SKU fields and a
 * message plus details.
 */
using Nop.Core;

namespace MelveVo.Plugin.Marketplace.Cdon.Domain;

public class CdonLog : BaseEntity
{
    public int AccountId { get; set; }
    public int StoreId { get; set; }
    public int LogTypeId { get; set; }
    /// <summary>
    /// LogType and LogLevel are enum views cast over the stored integer Id columns.
    /// </summary>
    public CdonLogType LogType { get => (CdonLogType)LogTypeId; set => LogTypeId = (int)value; }
    public int LogLevelId { get; set; }
    public CdonLogLevel LogLevel { get => (CdonLogLevel)LogLevelId; set => LogLevelId = (int)value; }
    public int OrderId { get; set; }
    public int ProductId { get; set; }
    public string Sku { get; set; }
    public string Message { get; set; }
    public string Details { get; set; }

    public DateTime CreatedOnUtc { get; set; }
}
