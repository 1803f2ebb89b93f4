using System;
using System.Linq;

namespace FenreRel
{
    /// <summary>
    /// Defines the file types that are allowed to be imported and processed.
    /// </summary>
    public static class AllowedFileTypes
    {
        /// <summary>
        /// List of allowed file extensions (including the dot).
        /// </summary>
        public static readonly string[] Extensions = new[]
        {
            ".fdx",     // GalmeLix XML
            ".fdxt",    // GalmeLix Template
            ".txt",     // Plain text
            ".pdf",     // PDF documents
            ".rtf",     // Rich Text Format
            ".gif",     // Image format
            ".png",     // Image format
            ".jpeg",    // Image format
            ".jpg",     // Image format
            ".svg",     // Scalable Vector Graphics
            ".csv",     // CSV data files
            ".sex",
            ".wav",     // Audio format
            ".avi",     // Video format
            ".mp3",     // Audio format
            ".mkv",     // Video format
            ".mp4",     // Video format
            ".mov",     // Video format
            ".webm",    // Video format
            ".webp"     // Image format
        };

        /// <summary>
        /// Search patterns for file dialogs (e.g., "*.fdx", "*.txt").
        /// </summary>
        public static readonly string[] Patterns = new[]
        {
            "*.fdx",
            "*.fdxt",
            "*.txt",
            "*.pdf",
            "*.rtf",
            "*.gif",
            "*.png",
            "*.jpeg",
            "*.jpg",
            "*.svg",
            "*.csv",
            "*.sex",
            "*.wav",
            "*.avi",
            "*.mp3",
            "*.mkv",
            "*.mp4",
            "*.mov",
            "*.webm",
            "*.webp"
        };

        /// <summary>
        /// Checks if a file extension is in the allowed list.
        /// </summary>
        public static bool IsExtensionAllowed(string extension)
        {
            // Null, empty or whitespace input is rejected before any prefixing, so "." alone is
            // the shortest value that gets compared.
            if (string.IsNullOrWhiteSpace(extension))
                return false;

            // Ensure extension starts with a dot
            if (!extension.StartsWith("."))
                extension = "." + extension;

            // Matching is ordinal and case-insensitive, so ".PDF" is allowed. Only Extensions is
            // consulted, so Patterns must be kept in sync by hand for dialogs to offer the same
            // types.
            return Extensions.Any(ext => 
                string.Equals(ext, extension, StringComparison.OrdinalIgnoreCase));
        }
    }
}
