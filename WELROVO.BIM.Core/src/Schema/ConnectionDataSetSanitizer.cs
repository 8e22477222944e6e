using System;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace WELROVO.BIM.Core.Schema
{
    /// <summary>
    /// Provides methods to sanitize connection dataset JSON strings by removing 
    /// unwanted fields before deserialization into strongly typed models.
    /// </summary>
    public static class ConnectionDataSetSanitizer
    {
        /// <summary>
        /// Removes specific array or object fields from the Connection Data Set JSON.
        /// </summary>
        /// <param name="json">Original JSON string from which fields need to be removed.</param>
        /// <returns>The sanitized JSON string with unwanted array fields removed.</returns>
        public static string RemoveArrayEntries(string json)
        {
            // Any parse failure, including null or malformed input, is caught below and turns into
            // an empty string, so callers must treat an empty result as failure.
            try
            {
                JObject jObject = JObject.Parse(json);
                // Only groups under cx_attribute_groups are touched; a missing key or a non-object
                // value leaves the JSON unchanged apart from reformatting.
                if (jObject["cx_attribute_groups"] is JObject attributeGroups)
                {
                    foreach (var group in attributeGroups.Properties())
                    {
                        if (group.Value is JObject groupObj)
                        {
                            // Remove any properties that are arrays
                            var arrayProperties = groupObj.Properties()
                                .Where(p => p.Value.Type == JTokenType.Array)
                                .Select(p => p.Name).ToList();
                            // Names are collected into a list first because removing properties
                            // while enumerating Properties() would change the collection mid-loop.
                            foreach (var arrayName in arrayProperties)
                            {
                                groupObj.Remove(arrayName);
                            }
                        }
                    }
                }
                // Output is re-serialized indented, so even input with nothing removed comes back
                // with different whitespace.
                return jObject.ToString(Formatting.Indented);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                return string.Empty;
            }
        }
    } 
}
