/*
 * Immutable value record for an update component; FileCount defaults to 0 when omitted.
 */
namespace EVTAREL.Discuss.Services
{
    public sealed record DesktopUpdateComponent(
        string Name,
        string Sha256,
        long SizeBytes,
        string DownloadUrl,
        int FileCount = 0);
}
