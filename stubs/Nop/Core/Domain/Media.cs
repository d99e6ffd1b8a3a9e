// Stand-in for nopCommerce (not the real framework): stored downloads.
namespace Nop.Core.Domain.Media;

public class Download : BaseEntity
{
    public Guid DownloadGuid { get; set; }
    public bool UseDownloadUrl { get; set; }
    public string DownloadUrl { get; set; }
    public byte[] DownloadBinary { get; set; }
    public string ContentType { get; set; }
    public string Filename { get; set; }
    public string Extension { get; set; }
    public bool IsNew { get; set; }
}
