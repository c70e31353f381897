using Nop.Core;
using Nop.Services.ScheduleTasks;

namespace MelveVo.Plugin.Marketplace.Cdon.Services.Tasks;

/// <summary>
/// Represents a schedule task to upload queued articles to CDON
/// </summary>
public class UploadArticlesTask : IScheduleTask
{
    #region Fields

    protected readonly CdonManager _cdonManager;

    #endregion

    #region Ctor

    public UploadArticlesTask(CdonManager cdonManager)
    {
        _cdonManager = cdonManager;
    }

    #endregion

    #region Methods

    /// <summary>
    /// Execute task; the errors of the run fail the task, so that the host logs them
    /// </summary>
    public async Task ExecuteAsync()
    {
        var result = await _cdonManager.UploadArticlesAsync();
        if (result.Errors.Any())
            throw new NopException(string.Join(Environment.NewLine, result.Errors));
    }

    #endregion
}
