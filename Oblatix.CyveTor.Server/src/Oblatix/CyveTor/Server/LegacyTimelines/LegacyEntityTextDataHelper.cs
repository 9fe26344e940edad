/*
 * Converts between the legacy XML text data of timeline entities and key/value pairs.
 * GetValuesFromTextData parses the XML and yields each non-empty child of the root as a camel-case
 * key with its text, turning RelatedActivityId into an int when it parses. GetTextDataFromActivity
 * and GetTextDataFromGroup go the other way: extra properties, plus the related activity id and
 * notes for activities, become Pascal-case child elements under a root element. The root's name is
 * built from a schema prefix, the entity type name and "TextData". Only the four schemas in the
 * prefix map produce text data; any other schema gets null.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Timelines.ActivityGroups.Schema;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs.Schema;

namespace Oblatix.CyveTor.Server.LegacyTimelines
{
    public static class LegacyEntityTextDataHelper
    {
        public static IEnumerable<KeyValuePair<string, object>> GetValuesFromTextData(string textData)
        {
            // A leading U+FEFF byte-order mark is removed so that it does not reach the XML
            // parser.
            if (!string.IsNullOrEmpty(textData) && textData[0] == '\uFEFF')
            {
                textData = textData.Substring(1);
            }

            // Because this is an iterator, parsing runs on the first MoveNext, so malformed XML
            // throws at that point rather than when the method is called.
            var textDataRoot = string.IsNullOrEmpty(textData) ? null : System.Xml.Linq.XDocument.Parse(textData).Root;
            if (textDataRoot == null)
            {
                yield break;
            }

            foreach (var xElement in textDataRoot.Elements())
            {
                // Empty elements are skipped, so a value written as null by GetTextData is not
                // read back; IsOvernightActivity is always dropped.
                if (xElement.IsEmpty || xElement.Name.LocalName == nameof(Activity.IsOvernightActivity))
                {
                    continue;
                }

                object? value;
                // For example, <RelatedActivityId>42</RelatedActivityId> yields the int 42, while
                // a value that does not parse stays a string.
                if (xElement.Name.LocalName == nameof(Activity.RelatedActivityId) &&
                    int.TryParse(xElement.Value, out var rawIntValue))
                {
                    value = rawIntValue;
                }
                else
                {
                    value = xElement.Value;
                }

                yield return new KeyValuePair<string, object>(xElement.Name.LocalName.ToCamelCase(), value);
            }
        }

        public static string? GetTextDataFromActivity(
            string schemaName,
            string entityTypeName,
            int? relatedActivityId,
            string activityNotes,
            ExpandoObject? other)
            => GetTextData(schemaName, entityTypeName, relatedActivityId, activityNotes, other);

        public static string? GetTextDataFromGroup(string schemaName, string entityTypeName, ExpandoObject? other)
            => GetTextData(schemaName, entityTypeName, default, default, other);

        /// <summary>
        /// Maps a schema type name to its root element prefix; it is also the set of schemas that
        /// GetTextData accepts.
        /// </summary>
        private static readonly Dictionary<string, string> TextDataRootPrefixBySchemaName = new()
        {
            { ChangeLogSchemas.Application.Type.Name, "Application" },
            { ChangeLogSchemas.Document.Type.Name, "Document" },
            { ChangeLogSchemas.ComputerUsage.Type.Name, "ComputerUsage" },
            { ChangeLogSchemas.Tag.Type.Name, "Tag" }
        };

        private static string? GetTextData(
            string schemaName,
            string entityTypeName,
            int? relatedActivityId,
            string? activityNotes,
            ExpandoObject? other)
        {
            // With no extra properties, no related activity id and no notes, there is nothing to
            // write.
            if ((other is null || !other.Any()) &&
                relatedActivityId is null &&
                activityNotes is null)
            {
                return null;
            }

            if (!TextDataRootPrefixBySchemaName.ContainsKey(schemaName))
            {
                return null;
            }

            // ExpandoObject enumerates as string/object pairs, so the cast succeeds for any
            // instance, and a null other becomes an empty sequence.
            var props = (other as IEnumerable<KeyValuePair<string, object?>>
                         ?? Enumerable.Empty<KeyValuePair<string, object>>());
            if (relatedActivityId is not null)
            {
                props = props.Append(new KeyValuePair<string, object?>(nameof(Activity.RelatedActivityId),
                    relatedActivityId));
            }

            if (activityNotes is not null)
            {
                props = props.Append(new KeyValuePair<string, object?>(nameof(Activity.Notes), activityNotes));
            }

            // An XElement given null content is created empty, such as <Notes />.
            var xElements = props
                .Select(kvp => new System.Xml.Linq.XElement(kvp.Key.ToPascalCase(), kvp.Value))
                .ToArray();

            if (!xElements.Any())
            {
                return null;
            }

            var textDataRootName = GetTextDataRootName(schemaName, entityTypeName);

            // DisableFormatting writes the XML on one line, without indentation.
            return new System.Xml.Linq.XElement(
                textDataRootName,
                xElements).ToString(System.Xml.Linq.SaveOptions.DisableFormatting);
        }

        /// <summary>
        /// For example, the Application schema with entity type "Activity" gives the root name
        /// "ApplicationActivityTextData".
        /// </summary>
        private static System.Xml.Linq.XName GetTextDataRootName(string schemaName, string entityTypeName)
        {
            var prefix = TextDataRootPrefixBySchemaName.GetValueOrDefault(schemaName);
            if (prefix is null)
            {
                // GetTextData returns null for unknown schemas before calling here, so this throw
                // is reached only by other callers.
                throw new InvalidOperationException($"Unknown text data schema name: {schemaName}");
            }

            return prefix + entityTypeName + "TextData";
        }
    }
}
