/*
 * Holds a downloaded file's local path, size and remote path.
 */
namespace FenreRel;

public class FileDownloadResult
{
    public string LocalPath { get; set; } = string.Empty;
    public long Size { get; set; }
    public string RemotePath { get; set; } = string.Empty;
}
