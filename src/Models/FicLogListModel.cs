using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Misc.FattureInCloud.Models
{
    /// <summary>
    /// Represents a log list model
    /// </summary>
    public record FicLogListModel : BasePagedListModel<FicLogModel>
    {
    }
}
