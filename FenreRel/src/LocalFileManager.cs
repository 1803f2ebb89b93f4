using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace FenreRel;

/// <summary>
/// Manager for local file operations in the Shuttle Vault system
/// </summary>
public class LocalFileManager
{
    /// <summary>
    /// Every public path argument is used as given; only GetFullPath, CreateDirectory and
    /// FindFileByName resolve against this base.
    /// </summary>
    private readonly string _localBasePath;
    /// <summary>
    /// Shared by the add, remove and scan methods; ListFilesAsync replaces the whole list on a
    /// fresh scan rather than editing it.
    /// </summary>
    private List<string> _localFiles = [];
    private List<string> _localDirectories = [];
    /// <summary>
    /// MinValue means no scan has happened yet, so ListFilesAsync must go to disk; InvalidateCache
    /// sets it back to force that.
    /// </summary>
    private DateTime _latestScanTimestamp = DateTime.MinValue;
    /// <summary>
    /// One lock guards both lists and the scan timestamp, so a scan and an add or remove never
    /// interleave.
    /// </summary>
    private readonly object _localFilesLock = new();

    // P/Invoke declaration for SHGetSetFolderCustomSettings
    [DllImport("shell32.dll", CharSet = CharSet.Auto)]
    private static extern uint SHGetSetFolderCustomSettings(ref SHFOLDERCUSTOMSETTINGS pfcs, string pszPath, uint dwFlags);

    /// <summary>
    /// Flag values passed to SHGetSetFolderCustomSettings; only FCS_WRITE, FCS_REFRESH and
    /// FCSM_ICONFILE are used here.
    /// </summary>
    private const uint FCS_READ = 0x00000001;
    private const uint FCS_WRITE = 0x00000002;
    private const uint FCS_FORCECOPY = 0x00000004;
    private const uint FCS_NOUI = 0x00000008;
    private const uint FCS_REFRESH = 0x00000010;
    /// <summary>
    /// Mask bit telling the shell that only the icon fields of the struct are filled in.
    /// </summary>
    private const uint FCSM_ICONFILE = 0x00000010;

    /// <summary>
    /// Field order and types must match the native shell struct, since it is marshalled by
    /// position; reordering or removing a field breaks the call.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    private struct SHFOLDERCUSTOMSETTINGS
    {
        /// <summary>
        /// Set to the marshalled size before the call; the shell reads it to know which struct
        /// layout it was given.
        /// </summary>
        public uint dwSize;
        public uint dwMask;
        public IntPtr pvid;
        public string pszWebViewTemplate;
        public uint cchWebViewTemplate;
        public string pszWebViewTarget;
        public uint cchWebViewTarget;
        public string pszIconFile;
        public uint cchIconFile;
        public int iIconIndex;
        public string pszThumbnail;
        public uint cchThumbnail;
        public uint dwFlags;
        public Guid FFF_GUID;
    }

    /// <summary>
    /// Initialize a new instance of the LocalFileManager class
    /// </summary>
    /// <param name="basePath">Base directory for local file storage</param>
    public LocalFileManager(string basePath)
    {
        // The base path is not checked for null or empty here; EnsureDirectoryExists is the first
        // thing to use it.
        ActivityLog.LogDebug("Starting initialization for path: " + basePath);

        _localBasePath = basePath;
        // Throws if the folder cannot be created, so no instance exists without its base
        // directory; a failed icon setup only gets logged.
        EnsureDirectoryExists();

        ActivityLog.LogDebug("Successfully initialized for path: " + _localBasePath);
    }

    /// <summary>
    /// Gets the base local directory path
    /// </summary>
    public string LocalBasePath => _localBasePath;

    /// <summary>
    /// Adds a file to the cache of recently modified files if it's not already present
    /// </summary>
    public bool AddFile(string filePath)
    {
        // The duplicate check ignores case, so "A.fdx" and "a.fdx" count as the same file.
        lock (_localFilesLock)
        {
            // Check if file already exists in list (case-insensitive)
            if (_localFiles.Contains(filePath, StringComparer.OrdinalIgnoreCase))
            {
                return false; // File already exists in cache
            }

            _localFiles.Add(filePath);
        }

        ActivityLog.LogDebug("Successfully added file to cache: " + filePath);
        return true;
    }

    /// <summary>
    /// Adds a file to the cache of recently modified files if it's not already present
    /// Simple void version for compatibility
    /// </summary>
    public void AddFileToCache(string path)
    {
        lock (_localFilesLock)
        {
            if (!_localFiles.Contains(path, StringComparer.OrdinalIgnoreCase))
            {
                _localFiles.Add(path);
                ActivityLog.LogDebug($"Added file to cache: {path}");
            }
        }
    }

    /// <summary>
    /// Removes a file from the cache of recently modified files
    /// </summary>
    public bool RemoveFileFromCache(string path)
    {
        lock (_localFilesLock)
        {
            // The match ignores case, as the adds do, so a path that differs only in case is
            // removed too.
            var result = _localFiles.RemoveAll(f => string.Equals(f, path, StringComparison.OrdinalIgnoreCase)) > 0;
            if (result)
            {
                ActivityLog.LogDebug($"Removed file from cache: {path}");
            }
            return result;
        }
    }

    /// <summary>
    /// Creates a project directory and adds it to the cache of known directories
    /// </summary>
    public bool AddProject(string filePath)
    {
        // The directory is created on disk before the duplicate check, so it exists even when the
        // method returns false.
        lock (_localFilesLock)
        {
            // Ensure directory exists in file system
            Directory.CreateDirectory(filePath);

            if (_localDirectories.Contains(filePath, StringComparer.OrdinalIgnoreCase))
            {
                return false; // Directory already exists in cache
            }
            _localDirectories.Add(filePath);
        }

        ActivityLog.LogDebug("Successfully added project to cache: " + filePath);
        return true;
    }

    /// <summary>
    /// Checks if two files are identical by comparing their MD5 checksums asynchronously
    /// </summary>
    /// <param name="filePath1">Path to the first file</param>
    /// <param name="filePath2">Path to the second file</param>
    /// <param name="cancellationToken">Token to cancel the operation</param>
    /// <returns>True if the files are identical, false otherwise</returns>
    public static async Task<bool> AreFilesIdenticalAsync(string filePath1, string filePath2, CancellationToken cancellationToken = default)
    {
        ActivityLog.LogDebug("Starting comparison of " + filePath1 + " and " + filePath2);

        try
        {
            // First check if both files exist
            if (!File.Exists(filePath1) || !File.Exists(filePath2))
            {
                ActivityLog.LogDebug("One or both files do not exist");
                return false;
            }

            // Compare file sizes first (quick check)
            var file1Info = new FileInfo(filePath1);
            var file2Info = new FileInfo(filePath2);
            // Different lengths settle the answer without reading either file, which saves hashing
            // two large files.
            if (file1Info.Length != file2Info.Length)
            {
                ActivityLog.LogDebug("Files have different sizes");
                return false;
            }

            // Calculate checksums
            var checksum1 = await CalculateChecksumAsync(filePath1, cancellationToken);
            var checksum2 = await CalculateChecksumAsync(filePath2, cancellationToken);

            // Compare checksums
            if (checksum1 == null || checksum2 == null)
            {
                ActivityLog.LogDebug("Failed to calculate one or both checksums");
                return false;
            }

            // Both strings come from CalculateChecksumAsync, which already lowercases them; the
            // case-insensitive compare just keeps that from mattering.
            var areIdentical = checksum1.Equals(checksum2, StringComparison.OrdinalIgnoreCase);
            ActivityLog.LogDebug($"Successfully compared files, identical: {areIdentical}");
            return areIdentical;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            ActivityLog.LogDebug("Error - " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Calculates the MD5 checksum of a file asynchronously
    /// </summary>
    /// <param name="filePath">Path to the file</param>
    /// <param name="cancellationToken">Token to cancel the operation</param>
    /// <returns>MD5 checksum as a hexadecimal string, or null if the file doesn't exist or an error occurs</returns>
    public static async Task<string?> CalculateChecksumAsync(string filePath, CancellationToken cancellationToken = default)
    {
        try
        {
            if (!File.Exists(filePath))
            {
                ActivityLog.LogDebug("File not found for checksum calculation: " + filePath);
                return null;
            }

            // MD5 is used only to spot changed content, not for security; equal hashes are taken
            // to mean equal bytes.
            using var md5 = MD5.Create();
            using var stream = File.OpenRead(filePath);

            // Read file in chunks to avoid loading entire file into memory for large files
            var hash = await md5.ComputeHashAsync(stream, cancellationToken);
            // Gives 32 lowercase hex characters, for example bytes 0xAB 0x01 become "ab01".
            return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
        }
        catch (OperationCanceledException)
        {
            ActivityLog.LogDebug("Checksum calculation cancelled for " + filePath);
            throw;
        }
        catch (Exception ex)
        {
            ActivityLog.LogDebug($"Error calculating checksum for {filePath}: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Copy a file from source to destination
    /// </summary>
    public static bool CopyFile(string sourcePath, string destinationPath, bool overwrite = false)
    {
        ActivityLog.LogDebug($"Starting copy from {sourcePath} to {destinationPath}");

        try
        {
            if (!File.Exists(sourcePath))
            {
                ActivityLog.LogDebug("Source file not found: " + sourcePath);
                return false;
            }

            // With overwrite false an existing destination makes File.Copy throw, which lands in
            // the catch and returns false.
            File.Copy(sourcePath, destinationPath, overwrite);
            ActivityLog.LogSuccess($"File: Copied {Path.GetFileName(sourcePath)} → {Path.GetFileName(destinationPath)}.");
            ActivityLog.LogDebug($"Successfully copied file from {sourcePath} to {destinationPath}");
            return true;
        }
        catch (Exception ex)
        {
            ActivityLog.LogError($"File: Failed to copy file: {ex.Message}.");
            ActivityLog.LogDebug($"Error copying file from {sourcePath} to {destinationPath}: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Returns the number of cached files and directories
    /// </summary>
    /// <returns>An integer array where [0] is file count and [1] is directory count</returns>
    public int[] Count
    {
        get
        {
            lock (_localFilesLock)
            {
                // Both counts are read under one lock, so they describe the same moment.
                return [_localFiles.Count, _localDirectories.Count];
            }
        }
    }

    /// <summary>
    /// Create a timestamped backup copy of a file next to the original
    /// </summary>
    public string? CreateBackup(string filePath)
    {
        ActivityLog.LogDebug($"Starting backup creation for {filePath}");

        try
        {
            if (!File.Exists(filePath))
            {
                ActivityLog.LogDebug($"File not found for backup: {filePath}");
                return null;
            }

            // GetDirectoryName returns null for a root path; the base folder is then used instead.
            var directory = Path.GetDirectoryName(filePath) ?? _localBasePath;
            var fileNameWithoutExt = Path.GetFileNameWithoutExtension(filePath);
            var extension = Path.GetExtension(filePath);

            // Create timestamp for backup file name
            var timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
            var backupFileName = $"{fileNameWithoutExt}_backup_{timestamp}{extension}";
            var backupPath = Path.Combine(directory, backupFileName);

            File.Copy(filePath, backupPath);
            ActivityLog.LogInfo($"File: Created backup: {Path.GetFileName(backupPath)}.");
            ActivityLog.LogDebug($"Successfully created backup at {backupPath}");

            return backupPath;
        }
        catch (Exception ex)
        {
            ActivityLog.LogError($"File: Failed to create backup: {ex.Message}.");
            ActivityLog.LogDebug($"Error creating backup for {filePath}: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Creates a directory in the file system
    /// </summary>
    public void CreateDirectory(string filePath)
    {
        // Each segment is created in turn under the base path, so "a/b" makes base\a and then
        // base\a\b; empty segments from doubled or leading separators are skipped.
        var pathParts = filePath.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var currentPath = _localBasePath;
        foreach (var part in pathParts)
        {
            if (string.IsNullOrEmpty(part))
            {
                continue;
            }

            // Joins with the system's directory separator.
            currentPath += $"{Path.DirectorySeparatorChar}{part}";
            Directory.CreateDirectory(currentPath);
        }
    }

    /// <summary>
    /// Delete a file from the local file system
    /// </summary>
    public bool DeleteFile(string filePath)
    {
        lock (_localFilesLock)
        {
            try
            {
                if (File.Exists(filePath))
                {
                    // Taken out of the cache before the delete; if the delete then fails, the
                    // entry stays removed even though the file is still on disk.
                    _localFiles.Remove(filePath);
                    File.Delete(filePath);
                    ActivityLog.LogSuccess("File: Deleted local file: " + Path.GetFileName(filePath) + ".");
                    ActivityLog.LogDebug("Successfully deleted file: " + filePath);
                    return true;
                }
                ActivityLog.LogDebug("File not found for deletion: " + filePath);
                return false;
            }
            catch (Exception ex)
            {
                ActivityLog.LogError($"File: Failed to delete file {Path.GetFileName(filePath)}: {ex.Message}.");
                ActivityLog.LogDebug("Error deleting file " + filePath + ": " + ex.Message);
                return false;
            }
        }
    }

    /// <summary>
    /// Removes a directory from the system
    /// </summary>
    public bool DeleteProject(string filePath)
    {
        lock (_localFilesLock)
        {
            try
            {
                if (Directory.Exists(filePath))
                {
                    // The cache entry goes first, and the recursive delete removes the whole
                    // project tree, its files included.
                    _localDirectories.Remove(filePath);
                    Directory.Delete(filePath, recursive: true);
                    ActivityLog.LogSuccess("File: Deleted local directory: " + Path.GetFileName(filePath) + ".");
                    ActivityLog.LogDebug("Successfully deleted directory: " + filePath);
                    return true;
                }
                ActivityLog.LogDebug("Directory not found for deletion: " + filePath);
                return false;
            }
            catch (Exception ex)
            {
                ActivityLog.LogError($"File: Failed to delete directory {Path.GetFileName(filePath)}: {ex.Message}.");
                ActivityLog.LogDebug("Error deleting directory " + filePath + ": " + ex.Message);
                return false;
            }
        }
    }

    /// <summary>
    /// Checks if a path is a known directory in the cache
    /// </summary>
    public bool IsKnownDirectory(string path)
    {
        lock (_localFilesLock)
        {
            return _localDirectories.Contains(path, StringComparer.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Removes a directory from the cache of known directories
    /// </summary>
    public bool RemoveDirectoryFromCache(string path)
    {
        lock (_localFilesLock)
        {
            var result = _localDirectories.Remove(path);
            if (result)
            {
                ActivityLog.LogDebug($"Removed directory from cache: {path}");
            }
            return result;
        }
    }

    /// <summary>
    /// Adds a directory to the cache of known directories if it's not already present
    /// </summary>
    public void AddDirectoryToCache(string path)
    {
        lock (_localFilesLock)
        {
            if (!_localDirectories.Contains(path, StringComparer.OrdinalIgnoreCase))
            {
                _localDirectories.Add(path);
                ActivityLog.LogDebug($"Added directory to cache: {path}");
            }
        }
    }

    /// <summary>
    /// Ensures the base directory exists and tries to set its folder icon to VaultFolder.ico in Resources
    /// </summary>
    private void EnsureDirectoryExists()
    {
        try
        {
            if (!Directory.Exists(_localBasePath))
            {
                Directory.CreateDirectory(_localBasePath);
                ActivityLog.LogInfo($"File: Created local directory: {_localBasePath}.");
                ActivityLog.LogDebug("Successfully created directory: " + _localBasePath);
            }
        }
        catch (Exception ex)
        {
            ActivityLog.LogError($"File: Failed to create local directory: {ex.Message}.");
            ActivityLog.LogDebug("Error creating local directory: " + ex.Message);
            // Rethrown so the constructor fails instead of leaving a manager without a base
            // folder.
            throw;
        }

        // Attempt to set the folder icon
        try
        {
            ActivityLog.LogDebug("Associating folder icon for: " + _localBasePath);
            SetFolderIcon(_localBasePath, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources", "VaultFolder.ico"));
        }
        catch (Exception ex)
        {
            ActivityLog.LogDebug($"Error associating folder icon: {ex.Message}");
        }
    }

    /// <summary>
    /// Finds any file in the shuttle vault folder by its name, including subdirectories if specified
    /// </summary>
    /// <param name="fileName">The name of the file to search for (with extension)</param>
    /// <param name="includeSubdirectories">Whether to include subdirectories in the search</param>
    /// <returns>The full path to the file if found, or null if not found</returns>
    public string? FindFileByName(string fileName, bool includeSubdirectories = true)
    {
        try
        {
            // Get all files from the shuttle vault folder, including subdirectories if specified
            var searchOption = includeSubdirectories ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
            // fileName is used as a search pattern, so wildcards such as "*.fdx" match too; with
            // several matches the first one found is returned, in no set order.
            var targetFiles = Directory.GetFiles(_localBasePath, fileName, searchOption);
            // Return the first matching file if any are found
            return targetFiles.Length > 0 ? targetFiles[0] : null;
        }
        catch (Exception ex)
        {
            ActivityLog.LogDebug("Error finding file " + fileName + ": " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Gets file information
    /// </summary>
    public static FileInfo? GetFileInfo(string filePath)
    {
        try
        {
            return File.Exists(filePath) ? new FileInfo(filePath) : null;
        }
        catch (Exception ex)
        {
            ActivityLog.LogDebug($"Error getting file info for {filePath}: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Gets the file size in bytes
    /// </summary>
    public static long? GetFileSize(string filePath)
    {
        try
        {
            return File.Exists(filePath) ? new FileInfo(filePath).Length : null;
        }
        catch (Exception ex)
        {
            ActivityLog.LogDebug($"Error getting file size for {filePath}: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Gets the full local path of a file within the Shuttle Vault system
    /// </summary>
    public string GetFullPath(string fileName)
    {
        // An absolute fileName makes Path.Combine return fileName itself, ignoring the base path.
        return Path.Combine(_localBasePath, fileName);
    }

    /// <summary>
    /// Gets the last write time of a file in UTC format
    /// </summary>
    public static DateTime? GetLastWriteTimeUtc(string filePath)
    {
        try
        {
            return File.Exists(filePath) ? File.GetLastWriteTimeUtc(filePath) : null;
        }
        catch (Exception ex)
        {
            ActivityLog.LogDebug($"Error getting last write time for {filePath}: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Invalidates the local files cache
    /// Forces a refresh on the next call to ListFilesAsync()
    /// Thread-safe implementation
    /// </summary>
    public void InvalidateCache()
    {
        lock (_localFilesLock)
        {
            _localFiles.Clear();
            _localDirectories.Clear();
            _latestScanTimestamp = DateTime.MinValue;
        }

        ActivityLog.LogDebug("LocalFileManager.InvalidateCache: Successfully invalidated local files cache");
    }

    /// <summary>
    /// Gets a local file listing asynchronously using a list directory operation with caching support
    /// Thread-safe implementation
    /// </summary>
    /// <param name="forceRefresh">If true, bypasses the cache and fetches fresh data</param>
    /// <param name="includeSubdirectories">Whether to include subdirectories in the search (default: true)</param>
    /// <returns>A list of filenames in the local file system</returns>
    public async Task<List<string>> ListFilesAsync(bool forceRefresh = false, bool includeSubdirectories = true)
    {
        // Quick check - is there a cached result?
        lock (_localFilesLock)
        {
            // A cached result is returned even when includeSubdirectories differs from the scan
            // that filled the cache.
            if (!forceRefresh && _latestScanTimestamp != DateTime.MinValue)
            {
                ActivityLog.LogDebug($"Returning cached files list ({_localFiles.Count} files, last refreshed: {_latestScanTimestamp})");
                var originalFiles = _localFiles;
                // A copy is handed out so callers cannot change the cache or get caught by its
                // later changes.
                var filteredFiles = new List<string>(originalFiles.Count);
                filteredFiles.AddRange(originalFiles); // No need to filter again since cached files are already filtered
                return filteredFiles;
            }
        }

        // Cache is invalid or refresh is forced - get fresh data
        try
        {
            List<string> files;
            // Lock the entire operation to ensure thread safety
            lock (_localFilesLock)
            {
                // Get all files from base path and subdirectories if specified
                var searchOption = includeSubdirectories ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
                // A rescan replaces the cache completely; files added through AddFile since the
                // last scan survive only if they are still on disk.
                var allFiles = Directory.GetFiles(_localBasePath, "*.*", searchOption);

                // Get all directories
                _localDirectories = [..Directory.GetDirectories(_localBasePath, "*", SearchOption.AllDirectories)];

                // Filter files based on allowed extensions
                _localFiles = [..allFiles.Where(file => AllowedFileTypes.IsExtensionAllowed(Path.GetExtension(file)))];
                // Stored in UTC, and set only after both lists have been filled, so a partial scan
                // is never reported as cached.
                _latestScanTimestamp = DateTime.UtcNow;
                files = new List<string>(_localFiles);
            }
            ActivityLog.LogDebug($"Successfully found {files.Count} allowed files in {_localBasePath}");
            // As on the cached path, a copy taken under the lock is returned, not the cache list.
            return files;
        }
        catch (Exception ex)
        {
            ActivityLog.LogDebug("Error getting files from " + _localBasePath + ": " + ex.Message);
            // On failure the old cache and timestamp stay as they were, and the caller gets an
            // empty list.
            return [];
        }
    }

    /// <summary>
    /// Reads a file from disk and returns its content as a byte array asynchronously
    /// </summary>
    /// <param name="filePath">The path of the file to read</param>
    /// <param name="cancellationToken">Token to cancel the operation</param>
    /// <returns>The file content as a byte array, or null if an error occurs</returns>
    public static async Task<byte[]?> ReadFileAsync(string filePath, CancellationToken cancellationToken = default)
    {
        try
        {
            if (!File.Exists(filePath))
            {
                ActivityLog.LogDebug("File not found for reading: " + filePath);
                return null;
            }

            var content = await File.ReadAllBytesAsync(filePath, cancellationToken);
            ActivityLog.LogDebug($"Successfully read file: {filePath} ({content.Length} bytes)");
            return content;
        }
        catch (OperationCanceledException)
        {
            ActivityLog.LogDebug("File read cancelled for " + filePath);
            throw;
        }
        catch (Exception ex)
        {
            ActivityLog.LogDebug($"Error reading file {filePath}: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Rename or move a file within the Shuttle Vault system
    /// </summary>
    public bool RenameFile(string oldPath, string newPath, bool overwrite = false)
    {
        lock (_localFilesLock)
        {

            try
            {
                if (!File.Exists(oldPath))
                {
                    ActivityLog.LogDebug("Source file not found for rename: " + oldPath);
                    return false;
                }

                // Without overwrite an existing destination is refused up front rather than left
                // to File.Move to throw.
                if (File.Exists(newPath) && !overwrite)
                {
                    ActivityLog.LogDebug("Destination file already exists: " + newPath);
                    return false;
                }

                // Non-short-circuit "&"; both sides are evaluated, with the same result as "&&"
                // here.
                if (File.Exists(newPath) & overwrite)
                {
                    // To ensure overwrite works properly, delete destination file first
                    File.Delete(newPath);
                }

                File.Move(oldPath, newPath);
                ActivityLog.LogSuccess($"File: Renamed {Path.GetFileName(oldPath)} → {Path.GetFileName(newPath)}.");
                ActivityLog.LogDebug($"Successfully renamed/moved file from {oldPath} to {newPath}");
                return true;
            }
            catch (Exception ex)
            {
                ActivityLog.LogError($"File: Failed to rename file: {ex.Message}.");
                ActivityLog.LogDebug($"Error renaming file from {oldPath} to {newPath}: {ex.Message}");
                return false;
            }
        }
    }

    /// <summary>
    /// Sets a custom icon for a folder by creating or modifying a desktop.ini file and setting proper folder attributes
    /// </summary>
    public static void SetFolderIcon(string folderPath, string iconFilePath)
    {
        var desktopIniPath = Path.Combine(folderPath, "desktop.ini");
        var contents = "[.ShellClassInfo]\r\n" +
                       "IconFile=" + iconFilePath + "\r\n" +
                       "IconIndex=0\r\n";
        // Overwrites any desktop.ini already in the folder. Explorer reads the icon from here, and
        // only once both files have the attributes set below.
        File.WriteAllText(desktopIniPath, contents);
        ActivityLog.LogDebug("Successfully set folder icon for: " + folderPath);
        // Set attributes so that the desktop.ini is hidden and system, and the folder is a system folder
        File.SetAttributes(desktopIniPath, File.GetAttributes(desktopIniPath) | FileAttributes.Hidden | FileAttributes.System);
        // Explorer reads desktop.ini only in folders marked System (or ReadOnly), so without this
        // the icon is ignored.
        File.SetAttributes(folderPath, File.GetAttributes(folderPath) | FileAttributes.System);
        // Notify Explorer of changes
        var folderInfo = new SHFOLDERCUSTOMSETTINGS
        {
            dwSize = (uint)Marshal.SizeOf(typeof(SHFOLDERCUSTOMSETTINGS)),
            dwMask = FCSM_ICONFILE,
            pszIconFile = iconFilePath,
            iIconIndex = 0
        };
        // The return code is not checked; the desktop.ini written above already holds the icon
        // even if this refresh call fails.
        SHGetSetFolderCustomSettings(ref folderInfo, folderPath, FCS_WRITE | FCS_REFRESH);
    }

    /// <summary>
    /// Writes file content to disk asynchronously
    /// </summary>
    /// <param name="filePath">The path of the file to write</param>
    /// <param name="content">The content to write to the file</param>
    /// <param name="cancellationToken">Token to cancel the operation</param>
    /// <returns>True if the operation was successful, otherwise false</returns>
    public static async Task<bool> WriteFileAsync(string filePath, byte[] content, CancellationToken cancellationToken = default)
    {
        try
        {
            // Ensure the directory exists
            var directory = Path.GetDirectoryName(filePath);
            // A bare file name has no directory part, in which case the file goes to the current
            // working directory and nothing is created.
            if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // Writes straight over the target, so a cancel or failure partway through can leave
            // the file truncated.
            await File.WriteAllBytesAsync(filePath, content, cancellationToken);
            ActivityLog.LogSuccess($"File: Saved {Path.GetFileName(filePath)}.");
            ActivityLog.LogDebug($"Successfully wrote file: {filePath} ({content.Length} bytes)");
            return true;
        }
        catch (OperationCanceledException)
        {
            ActivityLog.LogDebug("File write cancelled for " + filePath);
            throw;
        }
        catch (Exception ex)
        {
            ActivityLog.LogError($"File: Failed to save file {Path.GetFileName(filePath)}: {ex.Message}.");
            ActivityLog.LogDebug($"Error writing file {filePath}: {ex.Message}");
            return false;
        }
    }
}
