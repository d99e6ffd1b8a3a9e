// Stand-in for nopCommerce (not the real framework): stored downloads.
using Nop.Core.Domain.Media;
using Nop.Data;

namespace Nop.Services.Media;

public interface IDownloadService
{
    Task InsertDownloadAsync(Download download);
}

public class DownloadService(IRepository<Download> downloadRepository) : IDownloadService
{
    public Task InsertDownloadAsync(Download download) => downloadRepository.InsertAsync(download);
}
