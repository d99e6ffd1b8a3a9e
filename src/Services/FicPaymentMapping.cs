using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace MelveVo.Plugin.Misc.FattureInCloud.Services
{
    /// <summary>
    /// Mapping tra un metodo di pagamento nopCommerce e i dati del metodo di
    /// pagamento di Fatture in Cloud
    /// </summary>
    public class FicPaymentMapping
    {
        /// <summary>
        /// SystemName del metodo di pagamento nopCommerce
        /// </summary>
        public string SystemName { get; set; }

        /// <summary>
        /// Id del metodo di pagamento di Fatture in Cloud
        /// </summary>
        public int PaymentMethodId { get; set; }

        /// <summary>
        /// Id del conto di Fatture in Cloud
        /// </summary>
        public int PaymentAccountId { get; set; }

        /// <summary>
        /// Codice della modalita di pagamento per la fatturazione elettronica
        /// (es. MP05, MP08)
        /// </summary>
        public string EInvoiceCode { get; set; }

        /// <summary>
        /// Analizza un testo multilinea con i mapping, una riga per metodo di pagamento:
        /// SystemName=PaymentMethodId;PaymentAccountId;EInvoiceCode
        /// (es. Payments.CashOnDelivery=1;2;MP05).
        /// Le righe vuote o che iniziano con # vengono ignorate.
        /// Restituisce l'elenco delle righe non riconosciute.
        /// </summary>
        public static (IDictionary<string, FicPaymentMapping> Mappings, IList<string> InvalidLines) Parse(string text)
        {
            var mappings = new Dictionary<string, FicPaymentMapping>(StringComparer.InvariantCultureIgnoreCase);
            var invalidLines = new List<string>();

            if (string.IsNullOrWhiteSpace(text))
                return (mappings, invalidLines);

            var lines = text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);

            foreach (var rawLine in lines)
            {
                var line = rawLine.Trim();
                if (line.Length == 0 || line.StartsWith('#'))
                    continue;

                var separatorIndex = line.IndexOf('=');
                if (separatorIndex <= 0)
                {
                    invalidLines.Add(line);
                    continue;
                }

                var systemName = line.Substring(0, separatorIndex).Trim();
                var parts = line.Substring(separatorIndex + 1)
                    .Split(';')
                    .Select(part => part.Trim())
                    .ToArray();

                if (string.IsNullOrEmpty(systemName) ||
                    !ParseInt(parts, 0, out var paymentMethodId) ||
                    !ParseInt(parts, 1, out var paymentAccountId))
                {
                    invalidLines.Add(line);
                    continue;
                }

                var eInvoiceCode = parts.Length > 2 ? parts[2].ToUpperInvariant() : string.Empty;
                if (!string.IsNullOrEmpty(eInvoiceCode) &&
                    (eInvoiceCode.Length != 4 ||
                     !eInvoiceCode.StartsWith("MP", StringComparison.Ordinal) ||
                     !eInvoiceCode.Substring(2).All(char.IsDigit)))
                {
                    invalidLines.Add(line);
                    continue;
                }

                mappings[systemName] = new FicPaymentMapping
                {
                    SystemName = systemName,
                    PaymentMethodId = paymentMethodId,
                    PaymentAccountId = paymentAccountId,
                    EInvoiceCode = eInvoiceCode
                };
            }

            return (mappings, invalidLines);
        }

        /// <summary>
        /// Restituisce il mapping per il metodo di pagamento indicato, se presente
        /// </summary>
        public static FicPaymentMapping Find(string text, string systemName)
        {
            if (string.IsNullOrWhiteSpace(systemName))
                return null;

            var (mappings, _) = Parse(text);
            return mappings.TryGetValue(systemName.Trim(), out var mapping) ? mapping : null;
        }

        internal static bool ParseInt(string[] values, int index, out int id)
        {
            id = 0;
            if (values.Length <= index || string.IsNullOrEmpty(values[index]))
                return true;

            return int.TryParse(values[index], NumberStyles.Integer, CultureInfo.InvariantCulture, out id) && id >= 0;
        }
    }
}
