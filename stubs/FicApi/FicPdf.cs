// Stand-in for the Fatture in Cloud API (a working local replacement, not the real service): a minimal one-page PDF of an issued document.
using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;
using static FicApi.FicStore;

namespace FicApi;

public static class FicPdf
{
    static readonly CultureInfo It = CultureInfo.GetCultureInfo("it-IT");

    public static byte[] Render(string companyName, JsonObject doc)
    {
        var type = Str(doc["type"]) switch { "invoice" => "Fattura", "receipt" => "Ricevuta", "credit_note" => "Nota di credito", var t => t };
        var entity = doc["entity"];
        var useGross = doc["use_gross_prices"]?.GetValueKind() == System.Text.Json.JsonValueKind.True;
        var lines = new List<(int Size, string Text)>
        {
            (16, companyName),
            (13, $"{type}{(doc["e_invoice"]?.GetValueKind() == System.Text.Json.JsonValueKind.True ? " elettronica" : "")} n. {Str(doc["number"])}{Str(doc["numeration"])} del {Str(doc["date"])}"),
            (10, ""),
            (11, "Cliente: " + Str(entity?["name"])),
            (10, string.Join(" ", new[] { Str(entity?["vat_number"]) is { } vat ? "P.IVA " + vat : null, Str(entity?["tax_code"]) is { } cf ? "C.F. " + cf : null }.Where(s => s != null))),
            (10, string.Join(", ", new[] { "address_street", "address_postal_code", "address_city", "country" }.Select(f => Str(entity?[f])).Where(s => !string.IsNullOrWhiteSpace(s)))),
            (10, ""),
            (11, "Descrizione / Quantità / Prezzo " + (useGross ? "lordo" : "netto") + " / IVA")
        };
        foreach (var item in Arr(doc["items_list"]))
        {
            var price = Num(item?[useGross ? "gross_price" : "net_price"]) ?? 0;
            var discount = Num(item?["discount"]) is { } d && d != 0 ? $" sconto {d.ToString("0.##", It)}%" : "";
            lines.Add((10, $"{Str(item?["name"])} - {(Num(item?["qty"]) ?? 1).ToString("0.##", It)} x {Money(price)}{discount} - {Str(item?["vat"]?["description"]) ?? Str(item?["vat"]?["value"]) + "%"}"));
        }
        lines.Add((10, ""));
        lines.Add((11, "Imponibile: " + Money(Num(doc["amount_net"]))));
        lines.Add((11, "IVA: " + Money(Num(doc["amount_vat"]))));
        if (Num(doc["stamp_duty"]) is { } stamp && stamp != 0)
            lines.Add((11, "Bollo: " + Money(stamp)));
        lines.Add((13, "Totale documento: " + Money(Num(doc["amount_gross"]))));
        lines.Add((11, "Netto a pagare: " + Money(Num(doc["amount_due"]))));

        var content = new StringBuilder("BT\n");
        var y = 800;
        // This stub draws only the first 54 lines on a single page and cuts each line at 95
        // characters; Fatture in Cloud returns its own full rendering of the document.
        foreach (var (size, text) in lines.Take(54))
        {
            content.Append(CultureInfo.InvariantCulture, $"/F1 {size} Tf 1 0 0 1 50 {y} Tm ({Escape(text.Length > 95 ? text[..95] : text)}) Tj\n");
            y -= size + 5;
        }
        content.Append("ET\n");
        var stream = Latin(content.ToString());

        var pdf = new MemoryStream();
        var offsets = new List<long>();
        void Write(string text) { var bytes = Latin(text); pdf.Write(bytes); }
        void Object(string body) { offsets.Add(pdf.Position); Write($"{offsets.Count} 0 obj\n{body}\nendobj\n"); }
        Write("%PDF-1.4\n");
        pdf.Write([0x25, 0xE2, 0xE3, 0xCF, 0xD3, 0x0A]);
        Object("<< /Type /Catalog /Pages 2 0 R >>");
        Object("<< /Type /Pages /Kids [3 0 R] /Count 1 >>");
        Object("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 4 0 R >> >> /Contents 5 0 R >>");
        Object("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>");
        offsets.Add(pdf.Position);
        Write($"5 0 obj\n<< /Length {stream.Length} >>\nstream\n");
        pdf.Write(stream);
        Write("\nendstream\nendobj\n");
        var xref = pdf.Position;
        Write($"xref\n0 {offsets.Count + 1}\n0000000000 65535 f \n");
        foreach (var offset in offsets)
            Write($"{offset:D10} 00000 n \n");
        Write($"trailer\n<< /Size {offsets.Count + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        return pdf.ToArray();
    }

    static string Money(decimal? value) => "EUR " + (value ?? 0).ToString("#,##0.00", It);

    static string Escape(string text) => text.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)").Replace("\r", " ").Replace("\n", " ");

    /// <summary>Text as WinAnsi bytes (Latin-1 plus the euro sign); anything else becomes '?'.</summary>
    static byte[] Latin(string text) => text.Select(c => c == '€' ? (byte)0x80 : c < 256 ? (byte)c : (byte)'?').ToArray();
}
