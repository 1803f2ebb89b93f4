using System.Reflection;

namespace FenreRel;

/// <summary>
/// Fixed facts about the application and the folder it keeps in sync.
/// </summary>
public static class AppInfo
{
    public const string AppDisplayName = "FenreRel";

    /// <summary>
    /// The local vault folder: FenreRel in the user's Documents, unless the FENREREL_VAULT_PATH
    /// environment variable or a caller sets another folder before sync starts.
    /// </summary>
    public static string VaultDocumentPath { get; set; } =
        Environment.GetEnvironmentVariable("FENREREL_VAULT_PATH") is { Length: > 0 } path
            ? path
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments, Environment.SpecialFolderOption.Create), AppDisplayName);

    public static string Version { get; } =
        typeof(AppInfo).Assembly.GetName().Version?.ToString(3) ?? "1.0.0";

    public static string Copyright { get; } = $"© {DateTime.Now.Year} {AppDisplayName}";
}
