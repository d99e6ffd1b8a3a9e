using MelveVo.Plugin.Misc.FattureInCloud.Domain;
using Nop.Data.Mapping;

namespace MelveVo.Plugin.Misc.FattureInCloud.Data
{
    /// <summary>
    /// Represents a plugin entity name compatibility
    /// </summary>
    public class BaseNameCompatibility : INameCompatibility
    {
        #region Properties

        /// <summary>
        /// Gets table name compatibility
        /// </summary>
        public Dictionary<Type, string> TableNames => new()
        {
            { typeof(FicOrderSync), "nop_ficotb1" },
            { typeof(FicRefundSync), "nop_ficots1" },
            { typeof(FicLog), "nop_ficolg1" },
            { typeof(FicTaxMapping), "nop_ficxtm1" },
            { typeof(FicState), "nop_ficste1" }
        };

        /// <summary>
        /// Gets column name compatibility
        /// </summary>
        public Dictionary<(Type, string), string> ColumnName => new();

        #endregion
    }
}
