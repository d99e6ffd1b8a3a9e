using System;
using Nop.Web.Framework;
using Nop.Web.Framework.Mvc.ModelBinding;
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Misc.FattureInCloud.Models
{
    /// <summary>
    /// Represents a log model
    /// </summary>
    public record FicLogModel : BaseNopEntityModel
    {
        /// <summary>
        /// Gets or sets the store name the log record is provided for
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FattureInCloud.Log.Store")]
        public string StoreName { get; set; }

        /// <summary>
        /// Gets or sets the log type identifier
        /// </summary>
        public int LogTypeId { get; set; }

        /// <summary>
        /// Gets or sets the log type name
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FattureInCloud.Log.LogType")]
        public string LogType { get; set; }

        /// <summary>
        /// Gets or sets the log level identifier
        /// </summary>
        public int LogLevelId { get; set; }

        /// <summary>
        /// Gets or sets the log level name
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FattureInCloud.Log.LogLevel")]
        public string LogLevel { get; set; }

        /// <summary>
        /// Gets or sets the order identifier the log record is attached to
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FattureInCloud.Log.OrderId")]
        public int OrderId { get; set; }

        /// <summary>
        /// Gets or sets the order custom number
        /// </summary>
        public string CustomOrderNumber { get; set; }

        /// <summary>
        /// Gets or sets the product SKU associated with the log record
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FattureInCloud.Log.Sku")]
        public string Sku { get; set; }

        /// <summary>
        /// Gets or sets the log message
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FattureInCloud.Log.Message")]
        public string Message { get; set; }

        /// <summary>
        /// Gets or sets the full details
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FattureInCloud.Log.Details")]
        public string Details { get; set; }

        /// <summary>
        /// Gets or sets the log creation date
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FattureInCloud.Log.CreatedOn")]
        public DateTime CreatedOn { get; set; }
    }
}
