/*
 * A single named string value kept per store, with the UTC time of its last update. How Value is
 * read is left to the code that looks it up by Name.
 */
using Nop.Core;

namespace MelveVo.Plugin.Misc.FattureInCloud.Domain
{
    /// <summary>
    /// Represents a persisted named integration state value.
    /// </summary>
    public class FicState : BaseEntity
    {
        #region Properties
        public int StoreId
        {
            get; set;
        }

        public string Name
        {
            get; set;
        }

        public string Value
        {
            get; set;
        }

        public DateTime UpdatedOnUtc
        {
            get; set;
        }
        #endregion
    }
}
