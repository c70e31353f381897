using Nop.Core;
using Nop.Services.ScheduleTasks;

namespace MelveVo.Plugin.Marketplace.Cdon.Services.Tasks;

/// <summary>
/// Represents a schedule task to import CDON orders and clean up personal data and old log records
/// </summary>
public class ImportOrdersTask : IScheduleTask
{
    #region Fields

    protected readonly CdonManager _cdonManager;

    #endregion

    #region Ctor

    public ImportOrdersTask(CdonManager cdonManager)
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
        var result = await _cdonManager.ImportOrdersAsync();
        await _cdonManager.DeletePersonalDataAsync();
        await _cdonManager.DeleteOldLogRecordsAsync();

        if (result.Errors.Any())
            throw new NopException(string.Join(Environment.NewLine, result.Errors));
    }

    #endregion
}
