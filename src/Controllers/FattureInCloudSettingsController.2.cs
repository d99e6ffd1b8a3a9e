using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Services;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Framework.Mvc.Filters;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Misc.FattureInCloud.Controllers;

public partial class FattureInCloudSettingsController : BaseAdminController
{
  [CheckPermission("Configuration.ManageSettings")]
  public IActionResult ClearLogFile()
  {
    cuy.ClearLogFile();
    return b();
  }

  [CheckPermission("Configuration.ManageSettings")]
  public async Task<IActionResult> GetLogFile()
  {
    var bytes = await cuy.ReadAllBytesAsync();
    if (bytes is null)
    {
      return b();
    }

    return File(bytes, "application/octet-stream", cve.GetFileName(cuy.GetLogFilePath()));
  }

  [CheckPermission("Configuration.ManageSettings")]
  public async Task<IActionResult> ExtendTrial()
  {
    if (!await n.RenewTrialPeriodAsync())
    {
      if (n.HasErrors())
      {
        foreach (var error in n.GetErrors())
        {
          cvf.ErrorNotification(error, true);
        }
      }
    }
    else
    {
      cvf.SuccessNotification(Plugin.RESOURCES_PREFFIX + "TestMode.ResetSuccess", true);
    }

    return b();
  }

  private async Task<DateTime?> GetUserTimeAsync(DateTime? utcDate)
  {
    if (!utcDate.HasValue)
    {
      return null;
    }

    return await cuz.ConvertToUserTimeAsync(utcDate.Value, DateTimeKind.Utc);
  }

  private async Task<IList<SelectListItem>> GetVatTypeSelectListAsync<TEnum>(TEnum value) where TEnum : struct, Enum
  {
    var items = await value.ToSelectListAsync(markCurrentAsSelected: false);
    return items.Select(item => new SelectListItem(item.Text, item.Value)).ToList();
  }
}
