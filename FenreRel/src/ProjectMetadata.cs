using System.Text.Json.Serialization;

namespace FenreRel;

/// <summary>
/// Extended project metadata that can be saved to file
/// </summary>
public class ProjectMetadata
{
    /// <summary>
    /// Project ID.
    /// </summary>
    [JsonPropertyName("id")]
    public string Id { get; set; } = string.Empty;

    /// <summary>
    /// Title of the project.
    /// </summary>
    [JsonPropertyName("title")]
    public string Title { get; set; } = string.Empty;

    /// <summary>
    /// Description of the project.
    /// </summary>
    [JsonPropertyName("description")]
    public string Description { get; set; } = string.Empty;

    /// <summary>
    /// Project genre.
    /// </summary>
    [JsonPropertyName("genre")]
    public string? Genre { get; set; }

    /// <summary>
    /// Project logline.
    /// </summary>
    [JsonPropertyName("logline")]
    public string? Logline { get; set; }

    /// <summary>
    /// Project image URL.
    /// </summary>
    [JsonPropertyName("image")]
    public string? Image { get; set; }

    /// <summary>
    /// Creates a ProjectMetadata instance from a CloudProject
    /// </summary>
    public static ProjectMetadata FromCloudProject(CloudProject project) 
        => new() {
                Id = project.Id, 
                Title = project.Title, 
                Description = project.Description, 
                Genre = project.Genre, 
                Logline = project.Logline, 
                Image = project.Image 
            };

    /// <summary>
    /// Updates a CloudProject with metadata values
    /// </summary>
    public void ApplyToCloudProject(CloudProject project)
    {
        // Id is left unchanged on purpose, so metadata read from a file cannot point a cloud
        // project at another ID.
        project.Title = this.Title;
        project.Description = this.Description;
        project.Genre = this.Genre;
        project.Logline = this.Logline;
        project.Image = this.Image;
    }
}
