// Stand-in host for nopCommerce (not the real application): the schedule tasks, each of which can be run on request.
using Microsoft.AspNetCore.Mvc;
using Nop.Services.ScheduleTasks;
using Nop.Web.Areas.Admin.Controllers;

namespace NopHost.Areas.Admin.Controllers;

public class ScheduleTaskController(IScheduleTaskService scheduleTaskService, IServiceProvider services, ILogger<TaskRunner> logger) : BaseAdminController
{
    public async Task<IActionResult> List()
    {
        return View(await scheduleTaskService.GetAllTasksAsync());
    }

    [HttpPost]
    public async Task<IActionResult> RunNow(int id)
    {
        await TaskRunner.RunAsync(services, (await scheduleTaskService.GetAllTasksAsync()).First(task => task.Id == id), logger);
        return RedirectToAction(nameof(List));
    }
}
