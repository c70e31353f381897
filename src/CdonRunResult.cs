namespace MelveVo.Plugin.Marketplace.Cdon;

/// <summary>
/// Represents the outcome counters of a sync run
/// </summary>
public class CdonRunResult
{
    /// <summary>Whether another run held the lock, so this one did nothing</summary>
    public bool IsBusy { get; set; }

    public int Processed { get; set; }

    public int Succeeded { get; set; }

    public int Failed { get; set; }

    public int Skipped { get; set; }

    public IList<string> Errors { get; } = new List<string>();
}
