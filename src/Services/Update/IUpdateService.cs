/*
 * Reports the running version, checks for an update, then downloads and applies it from that
 * check's result, with optional integer progress and cancellation.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace EsnafKasa.Services.Update
{
    public interface IUpdateService
    {
        string GetCurrentVersion();
        Task<UpdateCheckResult> CheckForUpdatesAsync(CancellationToken ct = default);
        Task DownloadAndApplyAsync(UpdateCheckResult info, IProgress<int> progress = null, CancellationToken ct = default);
    }
}
