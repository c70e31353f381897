// Stand-in for nopCommerce's schedule tasks (nopCommerce is not available here).
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.ScheduleTasks;
using Nop.Data;
using Nop.Services.Logging;

namespace Nop.Services.ScheduleTasks;

public interface IScheduleTask
{
    Task ExecuteAsync();
}

public interface IScheduleTaskService
{
    Task<ScheduleTask> GetTaskByIdAsync(int taskId);
    Task<ScheduleTask> GetTaskByTypeAsync(string type);
    Task<IList<ScheduleTask>> GetAllTasksAsync(bool showHidden = false);
    Task InsertTaskAsync(ScheduleTask task);
    Task UpdateTaskAsync(ScheduleTask task);
    Task DeleteTaskAsync(ScheduleTask task);
}

public class ScheduleTaskService(IRepository<ScheduleTask> taskRepository) : IScheduleTaskService
{
    public virtual Task<ScheduleTask> GetTaskByIdAsync(int taskId) => taskRepository.GetByIdAsync(taskId);

    public virtual Task<ScheduleTask> GetTaskByTypeAsync(string type) =>
        string.IsNullOrWhiteSpace(type) ? Task.FromResult<ScheduleTask>(null) :
            taskRepository.Table.Where(t => t.Type == type.Trim()).OrderByDescending(t => t.Id).FirstOrDefaultAsync();

    public virtual Task<IList<ScheduleTask>> GetAllTasksAsync(bool showHidden = false) =>
        taskRepository.GetAllAsync(query => (showHidden ? query : query.Where(t => t.Enabled)).OrderByDescending(t => t.Seconds));

    public virtual Task InsertTaskAsync(ScheduleTask task) => taskRepository.InsertAsync(task, false);

    public virtual Task UpdateTaskAsync(ScheduleTask task) => taskRepository.UpdateAsync(task, false);

    public virtual Task DeleteTaskAsync(ScheduleTask task) => taskRepository.DeleteAsync(task, false);
}

public interface IScheduleTaskRunner
{
    Task ExecuteAsync(ScheduleTask task, bool throwException = false);
    Task RunDueTasksAsync();
}

/// <summary>Runs stored tasks: the stored Type names the class (full or assembly-qualified name), which is taken from the container.</summary>
public class ScheduleTaskRunner(IServiceScopeFactory scopeFactory) : IScheduleTaskRunner
{
    public static Type FindTaskType(string typeName) =>
        Type.GetType(typeName) ?? AppDomain.CurrentDomain.GetAssemblies()
            .Select(a => a.GetType(typeName.Split(',')[0].Trim())).FirstOrDefault(t => t != null);

    /// <summary>Runs the task in a scope of its own and records its start, end and success times.</summary>
    public virtual async Task ExecuteAsync(ScheduleTask task, bool throwException = false)
    {
        // The task runs even when it is disabled and without any lock; nopCommerce's runner skips
        // a disabled task unless forced to run and can lock so that only one web-farm instance
        // runs it.
        using var scope = scopeFactory.CreateScope();
        var taskService = scope.ServiceProvider.GetRequiredService<IScheduleTaskService>();
        task = await taskService.GetTaskByIdAsync(task.Id) ?? task;
        var type = FindTaskType(task.Type) ?? throw new InvalidOperationException($"Schedule task type '{task.Type}' cannot be found.");

        task.LastStartUtc = DateTime.UtcNow;
        await taskService.UpdateTaskAsync(task);
        try
        {
            var instance = (IScheduleTask)ActivatorUtilities.GetServiceOrCreateInstance(scope.ServiceProvider, type);
            await instance.ExecuteAsync();
            task.LastEndUtc = task.LastSuccessUtc = DateTime.UtcNow;
        }
        catch (Exception ex)
        {
            await scope.ServiceProvider.GetRequiredService<ILogger>().ErrorAsync($"Error while running the '{task.Name}' schedule task. {ex.Message}", ex);
            task.LastEndUtc = DateTime.UtcNow;
            if (task.StopOnError)
                task.Enabled = false;
            if (throwException)
                throw;
        }
        finally
        {
            await taskService.UpdateTaskAsync(task);
        }
    }

    /// <summary>Runs every enabled task whose period has passed since it last started.</summary>
    public virtual async Task RunDueTasksAsync()
    {
        IList<ScheduleTask> tasks;
        using (var scope = scopeFactory.CreateScope())
            tasks = await scope.ServiceProvider.GetRequiredService<IScheduleTaskService>().GetAllTasksAsync();

        foreach (var task in tasks.Where(t => t.LastStartUtc == null || t.LastStartUtc.Value.AddSeconds(t.Seconds) <= DateTime.UtcNow))
            await ExecuteAsync(task);
    }
}
