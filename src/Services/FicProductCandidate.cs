using MelveVo.Plugin.Misc.FattureInCloud.Api;

namespace MelveVo.Plugin.Misc.FattureInCloud.Services;

/// <summary>
/// The product codes of a line and the most relevant details of its FiC item.
/// </summary>
public class FicProductCandidate
{
    public FicDocumentItem Line { get; set; }

    public string Code { get; set; }

    public string Name { get; set; }

    public string Description { get; set; }

    public decimal NetPrice { get; set; }

    public decimal GrossPrice { get; set; }

    public int? VatTypeId { get; set; }

    public string Measure { get; set; }
}
