/*
 * Data shapes for folders, groups, group lists and activities; every property is nullable, so a
 * value left out stays null instead of taking a default.
 */
namespace Oblatix.ManicTime.Server.Resources;

public class FolderResource
{
    public string? DisplayName { get; set; }
    public string? Color { get; set; }
    public string? DisplayKey { get; set; }
}

public class GroupResource
{
    public string? TextData { get; set; }
    public string? DisplayName { get; set; }
    public string? Color { get; set; }
    public bool? SkipColor { get; set; }
    public string? Icon16 { get; set; }
    public string? Icon32 { get; set; }
    public string? FolderId { get; set; }
    public string? DisplayKey { get; set; }
}

public class GroupListResource
{
    public string? Color { get; set; }
    /// <summary>
    /// Defaults to an empty collection, so a list made without group ids enumerates as empty, not
    /// null.
    /// </summary>
    public IEnumerable<string> GroupIds { get; set; } = [];
}

public class ActivityResource
{
    public DateTimeOffset? StartTime { get; set; }
    public DateTimeOffset? EndTime { get; set; }
    public string? TextData { get; set; }
    public string? DisplayName { get; set; }
    public string? GroupId { get; set; }
    public string? GroupListId { get; set; }
    public bool? IsActive { get; set; }
}
