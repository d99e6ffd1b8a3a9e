// Stand-in for nopCommerce (not the real framework): scheduled task rows (the host decides whether and how to run them).
using Nop.Core.Domain.ScheduleTasks;
using Nop.Data;

namespace Nop.Services.ScheduleTasks;

public interface IScheduleTask
{
    Task ExecuteAsync();
}

public interface IScheduleTaskService
{
    Task<ScheduleTask> GetTaskByTypeAsync(string type);
    Task<IList<ScheduleTask>> GetAllTasksAsync(bool showHidden = false);
    Task InsertTaskAsync(ScheduleTask task);
    Task UpdateTaskAsync(ScheduleTask task);
    Task DeleteTaskAsync(ScheduleTask task);
}

public class ScheduleTaskService(IRepository<ScheduleTask> taskRepository) : IScheduleTaskService
{
    public async Task<ScheduleTask> GetTaskByTypeAsync(string type)
    {
        if (string.IsNullOrWhiteSpace(type))
            return null;

        return await taskRepository.Table.Where(task => task.Type == type).OrderByDescending(task => task.Id).FirstOrDefaultAsync();
    }

    /// <summary>All tasks ordered by period; disabled ones only when showHidden.</summary>
    public async Task<IList<ScheduleTask>> GetAllTasksAsync(bool showHidden = false)
    {
        return await taskRepository.Table.Where(task => showHidden || task.Enabled).OrderBy(task => task.Seconds).ToListAsync();
    }

    public Task InsertTaskAsync(ScheduleTask task) => taskRepository.InsertAsync(task);

    public Task UpdateTaskAsync(ScheduleTask task) => taskRepository.UpdateAsync(task);

    public Task DeleteTaskAsync(ScheduleTask task) => taskRepository.DeleteAsync(task);
}
