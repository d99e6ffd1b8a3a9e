/*
 * One tax rule keyed by store, buyer country and customer type. It names the VAT type by id and
 * name, and it carries an optional note for documents and a display order.
 */
using Nop.Core;

namespace MelveVo.Plugin.Misc.FattureInCloud.Domain
{
    /// <summary>
    /// Represents a buyer-country tax rule that maps to exactly one Fatture in Cloud VAT type.
    /// </summary>
    public class FicTaxMapping : BaseEntity
    {
        #region Properties
        public int StoreId
        {
            get; set;
        }

        public int CountryId
        {
            get; set;
        }

        public int CustomerTypeId
        {
            get; set;
        }

        public int VatTypeId
        {
            get; set;
        }

        public string VatTypeName
        {
            get; set;
        }

        public string DocumentNote
        {
            get; set;
        }

        public int DisplayOrder
        {
            get; set;
        }

        /// <summary>
        /// Typed view over CustomerTypeId. The cast does not validate, so any stored integer reads
        /// back as it is.
        /// </summary>
        public CustomerType CustomerType
        {
            get => (CustomerType)CustomerTypeId;
            set => CustomerTypeId = (int)value;
        }
        #endregion
    }
}
