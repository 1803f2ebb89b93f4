/*
 * Carries an existence flag and an optional identifier for a file.
 */
namespace FenreRel;

public class FileExistsResult
{
    public bool Exists { get; set; }
    public string? Id { get; set; }
}
