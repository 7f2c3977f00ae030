/*
 * Builds EntityValues for legacy folders, groups, group lists and activities. Resource ids are
 * translated into entity ids through the dictionaries of changes passed in. Groups and activities
 * also take values parsed from their XML text data, followed by fixed fields. Activities whose
 * start and end do not form a valid interval yield null instead.
 */
using System.Diagnostics.CodeAnalysis;
using Oblatix.ManicTime.Server.Resources;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs;

namespace Oblatix.ManicTime.Server.LegacyTimelines;

/// <summary>
/// Creates entity values from the server resources.
/// </summary>
public static class LegacyEntityValueFactory
{
    public static EntityValues CreateFolder(FolderResource folder)
    {
        return EntityValues.CreateNonNullValues(
            new KeyValuePair<string, object?>("name", folder.DisplayName),
            new KeyValuePair<string, object?>("color", folder.Color),
            new KeyValuePair<string, object?>("key", folder.DisplayKey));
    }

    /// <summary>
    /// A non-null FolderId must be a key in folders; otherwise the indexer throws
    /// KeyNotFoundException.
    /// </summary>
    public static EntityValues CreateGroup(GroupResource group, Dictionary<string, Change> folders)
    {
        // When TextData is null, the helper yields no values, so the null-forgiving operator does
        // not lead to a parse of null.
        var values = LegacyEntityTextDataHelper.GetValuesFromTextData(group.TextData!).ToArray();

        // Text data may carry no name, in which case the display name is used.
        if (values.All(v => v.Key != "name" || v.Value == null))
        {
            // Text data such as <Name /> is skipped on reading, so in that case the group's
            // DisplayName supplies the name.
            values = values.Append(new KeyValuePair<string, object?>("name", group.DisplayName)).ToArray();
        }

        // The text-data values come first, followed by the appended resource fields in this fixed
        // order.
        return EntityValues.CreateNonNullValues(
            values
                .Append(new KeyValuePair<string, object?>("color", group.Color))
                .Append(new KeyValuePair<string, object?>("skipColor", group.SkipColor))
                .Append(new KeyValuePair<string, object?>("icon16", group.Icon16))
                .Append(new KeyValuePair<string, object?>("icon32", group.Icon32))
                .Append(new KeyValuePair<string, object?>(
                    "folderId",
                    group.FolderId == null ? null : folders[group.FolderId]!.EntityId))
                .Append(new KeyValuePair<string, object?>("key", group.DisplayKey))
                .ToArray());
    }

    public static EntityValues? CreateGroupList(GroupListResource groupList, Dictionary<string, Change> groups)
    {
        // Every id in GroupIds must be a key in groups. The entity ids keep the order of GroupIds.
        return EntityValues.CreateNonNullValues(
            new KeyValuePair<string, object?>("color", groupList.Color),
            new KeyValuePair<string, object?>("groupIds", groupList.GroupIds.Select(id => groups[id]!.EntityId).ToArray()));
    }

    public static EntityValues? CreateActivity(
        ActivityResource activity,
        bool setName,
        Dictionary<string, Change> groups,
        Dictionary<string, Change> groupLists)
    {
        // This returns null when StartTime and EndTime do not form a valid interval.
        var timeInterval = ActivityTimeInterval.CreateValidOrNull(activity.StartTime, activity.EndTime);
        if (timeInterval == null)
        {
            // Activities without a valid time interval are skipped.
            return null;
        }

        // When setName is false, the name entry is added with a null value. Group and group list
        // ids must be keys in their dictionaries, as with folders for groups.
        return EntityValues.CreateNonNullValues(
            LegacyEntityTextDataHelper.GetValuesFromTextData(activity.TextData)
                .Append(new KeyValuePair<string, object?>("name", setName ? activity.DisplayName : null))
                .Append(new KeyValuePair<string, object?>(
                    "groupId",
                    activity.GroupId == null ? null : groups[activity.GroupId]!.EntityId))
                .Append(new KeyValuePair<string, object?>(
                    "groupListId",
                    activity.GroupListId == null ? null : groupLists[activity.GroupListId]!.EntityId))
                .Append(new KeyValuePair<string, object?>("isActive", activity.IsActive))
                .Append(timeInterval.CreateFieldValue())
                .ToArray());
    }
}
