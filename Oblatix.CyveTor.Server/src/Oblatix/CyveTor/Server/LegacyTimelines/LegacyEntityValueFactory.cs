/*
 * Builds EntityValues for legacy folder, group, group list and activity resources. Legacy
 * reference ids (folder, group, group list) are translated to entity ids by looking them up in the
 * dictionaries of Change records passed in, which are keyed by legacy id. Group and activity
 * values start from the pairs decoded from the resource's XML text data through
 * LegacyEntityTextDataHelper, and the fixed fields are appended after them. Every method hands its
 * pairs to EntityValues.CreateNonNullValues, and an activity with an invalid time interval gets no
 * values at all.
 */
using System.Collections.Generic;
using System.Linq;
using Oblatix.CyveTor.Server.Resources;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs;

namespace Oblatix.CyveTor.Server.LegacyTimelines
{
    public static class LegacyEntityValueFactory
    {
        public static EntityValues CreateFolder(FolderResource folder)
        {
            var values = new KeyValuePair<string, object>[]
            {
                new("name", folder.DisplayName),
                new("color", folder.Color),
                new("key", folder.DisplayKey)
            };

            return EntityValues.CreateNonNullValues(values);
        }

        public static EntityValues CreateGroup(
            GroupResource group,
            Dictionary<string, Change> folders)
        {
            var values = LegacyEntityTextDataHelper.GetValuesFromTextData(group.TextData).ToArray();
            // The display name is added only when the text data has no "name" entry with a value,
            // so a name from the text data takes precedence.
            if (values.All(kvp => kvp.Key != "name" || kvp.Value is null))
            {
                values = values.Append(new KeyValuePair<string, object?>("name", group.DisplayName))
                    .ToArray();
            }

            values = values
                     .Append(new KeyValuePair<string, object?>("color", group.Color))
                     .Append(new KeyValuePair<string, object?>("skipColor", group.SkipColor))
                     .Append(new KeyValuePair<string, object?>("icon16", group.Icon16))
                     .Append(new KeyValuePair<string, object?>("icon32", group.Icon32))
                     .Append(new KeyValuePair<string, object?>("folderId",
                         group.FolderId != null ? folders[group.FolderId].EntityId : null))
                     .Append(new KeyValuePair<string, object?>("key", group.DisplayKey))
                     .ToArray();

            return EntityValues.CreateNonNullValues(values);
        }

        public static EntityValues CreateGroupList(GroupListResource groupList,
            Dictionary<string, Change> groups)
        {
            var values = new KeyValuePair<string, object>[]
            {
                new("color", groupList.Color),
                new("groupIds", groupList.GroupIds.Select(a => groups[a].EntityId).ToArray())
            };

            return EntityValues.CreateNonNullValues(values);
        }

        public static EntityValues? CreateActivity(
            ActivityResource activity,
            bool setName,
            Dictionary<string, Change> groups,
            Dictionary<string, Change> groupLists)
        {
            // A start and end that do not form a valid interval make the method return null, so
            // callers must handle an activity that has no values.
            var timeInterval = ActivityTimeInterval.CreateValidOrNull(activity.StartTime, activity.EndTime);
            if (timeInterval is null)
            {
                return null;
            }

            // The text data pairs come first, and the name, references, active flag and time
            // interval field are appended after them.
            var values = LegacyEntityTextDataHelper.GetValuesFromTextData(activity.TextData)
                .Append(new KeyValuePair<string, object?>("name",
                    setName ? activity.DisplayName : null))
                .Append(new KeyValuePair<string, object?>("groupId",
                    activity.GroupId != null ? groups[activity.GroupId].EntityId : null))
                .Append(new KeyValuePair<string, object?>("groupListId",
                    activity.GroupListId != null ? groupLists[activity.GroupListId].EntityId : null))
                .Append(new KeyValuePair<string, object?>("isActive", activity.IsActive))
                .Append(timeInterval.CreateFieldValue())
                .ToArray();

            return EntityValues.CreateNonNullValues(values);
        }
    }
}
