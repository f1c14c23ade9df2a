/*
 * Sets which file types and sizes workspace documents may have, and formats these limits for
 * display.
 */
using System;
using System.Collections.Generic;

namespace Ixtetor.AIManagement.WorkspaceDataSources;

/// <summary>
/// Which documents a workspace takes: plain text and Markdown, up to 10 MB.
/// </summary>
public class WorkspaceDataSourceOptions
{
    public List<string> AllowedFileExtensions { get; set; } = [".txt", ".md"];

    /// <summary>
    /// Size in bytes: 10 × 1024 × 1024 = 10,485,760.
    /// </summary>
    public long MaxFileSize { get; set; } = 10 * 1024 * 1024;

    /// <summary>
    /// Keys compare without regard to case, so ".MD" also maps to text/markdown.
    /// </summary>
    public Dictionary<string, string> ContentTypeMap { get; set; } = new(StringComparer.OrdinalIgnoreCase)
    {
        [".txt"] = "text/plain",
        [".md"] = "text/markdown"
    };

    public string GetAllowedExtensionsDisplay() => string.Join(", ", AllowedFileExtensions);

    public string GetAcceptAttribute() => string.Join(",", AllowedFileExtensions);

    /// <summary>
    /// Divides by 1,048,576 and keeps up to two decimals: 10,485,760 shows "10 MB" and 1,572,864
    /// shows "1.5 MB".
    /// </summary>
    public string GetMaxFileSizeDisplay() => $"{MaxFileSize / (1024.0 * 1024.0):0.##} MB";
}
