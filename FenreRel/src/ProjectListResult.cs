namespace FenreRel;

/// <summary>
/// Result for paginated projects
/// </summary>
public class ProjectListResult
{
    /// <summary>
    /// Gets or sets a collection of CloudProject objects
    /// </summary>
    public List<CloudProject> Projects { get; set; } = [];

    /// <summary>
    /// Gets or sets the total number of projects
    /// </summary>
    public int TotalCount { get; set; } = 0;
}

/// <summary>
/// Generic result for paginated items
/// </summary>
public class PagedResult<T>
{
    /// <summary>
    /// Gets or sets a collection of items
    /// </summary>
    public List<T> Items { get; set; } = [];

    /// <summary>
    /// Gets or sets the total number of matching documents
    /// </summary>
    public int TotalCount { get; set; }
}
