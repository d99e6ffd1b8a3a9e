/*
 * Holds the filter values for the admin log list, along with the option lists for its dropdowns,
 * and inherits paging fields from BaseSearchModel. The two dates and the order identifier are
 * nullable, so an unset filter stays null instead of becoming a real value, and their UIHint names
 * choose the nullable date and integer editor templates. The store, type and level identifiers are
 * plain ints, so they come back as 0 when no value is posted. The three Available lists are
 * created empty on construction and are meant to be filled as SelectListItem entries before the
 * search form is rendered.
 */
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Web.Framework.Models;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Misc.FattureInCloud.Models
{
    /// <summary>
    /// Represents a log search model
    /// </summary>
    public record FicLogSearchModel : BaseSearchModel
    {
        /// <summary>
        /// Creating the lists here means code can call Add on AvailableStores, AvailableLogTypes or
        /// AvailableLogLevels right after construction without a null check.
        /// </summary>
        public FicLogSearchModel()
        {
            // Each list starts with zero items, so a dropdown nobody fills renders with no options
            // instead of failing on null.
            AvailableStores = new List<SelectListItem>();
            AvailableLogTypes = new List<SelectListItem>();
            AvailableLogLevels = new List<SelectListItem>();
        }

        /// <summary>
        /// Gets or sets the created from filter
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FattureInCloud.Log.Search.CreatedFrom")]
        [UIHint("DateNullable")]
        public DateTime? CreatedFrom { get; set; }

        /// <summary>
        /// Gets or sets the created to filter
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FattureInCloud.Log.Search.CreatedTo")]
        [UIHint("DateNullable")]
        public DateTime? CreatedTo { get; set; }

        /// <summary>
        /// Gets or sets the store identifier
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FattureInCloud.Log.Search.Store")]
        public int StoreId { get; set; }

        /// <summary>
        /// Gets or sets the available stores
        /// </summary>
        public IList<SelectListItem> AvailableStores { get; set; }

        /// <summary>
        /// Gets or sets the log type identifier
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FattureInCloud.Log.Search.LogType")]
        public int LogTypeId { get; set; }

        /// <summary>
        /// Gets or sets the available log types
        /// </summary>
        public IList<SelectListItem> AvailableLogTypes { get; set; }

        /// <summary>
        /// Gets or sets the log level identifier
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FattureInCloud.Log.Search.LogLevel")]
        public int LogLevelId { get; set; }

        /// <summary>
        /// Gets or sets the available log levels
        /// </summary>
        public IList<SelectListItem> AvailableLogLevels { get; set; }

        /// <summary>
        /// Gets or sets the order identifier number
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FattureInCloud.Log.Search.OrderId")]
        [UIHint("Int32Nullable")]
        public int? OrderId { get; set; }

        /// <summary>
        /// Gets or sets the search text
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FattureInCloud.Log.Search.SearchText")]
        public string SearchText { get; set; }
    }
}
