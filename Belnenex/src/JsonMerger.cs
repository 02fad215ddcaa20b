using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace Belnenex
{
    /// <summary>
    /// Joins two JSON arrays of objects on a shared key field, matching keys and field names
    /// case-insensitively.
    /// </summary>
    public class JsonMerger
    {
        // Merge two JsonString lists it expects arrEntry formatted JSON
        // Process is case insensitive
        public static string MergeLists(string jsonList1, string jsonList2, string matchingField, string orderByField, bool bDescending)
        {
            try
            {
                // Handle null or empty list2
                if (string.IsNullOrEmpty(jsonList2))
                {
                    Logger.Log("MergeLists: jsonList2 is empty");
                    // An empty list2 returns list1 untouched: keys are not lowercased, the
                    // matching field is kept and there is no sorting.
                    return jsonList1;
                }

                if (string.IsNullOrEmpty(jsonList1))
                {
                    Logger.Log("MergeLists: jsonList1 is empty");
                    // An empty list1 is returned as-is, so list2 is dropped entirely.
                    return jsonList1;
                }

                // Parse both JSON strings into lists of dictionaries (one for each record)
                var data1 = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(jsonList1)!;
                if (data1 == null)
                {
                    data1 = new List<Dictionary<string, object>>();
                }
                var data2 = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(jsonList2) ?? new List<Dictionary<string, object>>();

                // Make all keys lowercase in both datasets
                var normalizedData1 = data1.Select(record => NormalizeKeys(record)).ToList();
                var normalizedData2 = data2.Select(record => NormalizeKeys(record)).ToList();

                // Merge the lists based on matchingField (matchingField is lowercased since keys are normalized)
                matchingField = matchingField.ToLower();
                // Records in list1 with a missing or null key are dropped. Two keys equal after
                // lowercasing make ToDictionary throw, and the catch then returns list1 unmerged.
                var mergedData = normalizedData1
                    .Where(r => r.ContainsKey(matchingField) && r[matchingField] != null) // Make sure 'matchingField' exists and is not null
                    .ToDictionary(r => r[matchingField]!.ToString()!.ToLower(), r => r); // Ignore case by converting to lowercase


                int c = 0;
                foreach (var record2 in normalizedData2)
                {
                    c += 1;
                    // A missing or null key gives null, and that record is skipped.
                    var key = record2.ContainsKey(matchingField) ? record2[matchingField]?.ToString()?.ToLower() : null;  // Lowercase for case-insensitive comparison

                    if (key != null && mergedData.ContainsKey(key))
                    {
                        // Merge fields from record2 into the corresponding record in mergedData
                        foreach (var field in record2)
                        {
                            // Values from list1 always win. Record2 only fills fields list1 lacks,
                            // and list2 records without a match in list1 are never added.
                            if (!mergedData[key].ContainsKey(field.Key))
                            {
                                mergedData[key][field.Key] = field.Value; // Add the field if it doesn't already exist
                            }
                        }

                    }

                }
                // c counts every list2 record, matched or not.
                Logger.Log("MergeLists: " + c.ToString() + " records merged");
                // The matching field is stripped from every output record.
                var mergedRecords = mergedData.Values
                    .Select(record => RemoveField(record, matchingField))
                    .ToList();

                // Optional sorting by orderByField
                if (!string.IsNullOrEmpty(orderByField))
                {
                    // Skip ordering if no record has the field
                    if (mergedRecords.Any(x => x.ContainsKey(orderByField)))
                    {
                        // Keys are lowercased but orderByField is not, so it only matches when
                        // passed in lowercase. Mixed value types, such as a number and a string,
                        // can make the comparison throw, which returns list1.
                        mergedRecords = bDescending
                        ? mergedRecords.OrderByDescending(x => x.ContainsKey(orderByField) ? x[orderByField] : (object?)null).ToList()
                        : mergedRecords.OrderBy(x => x.ContainsKey(orderByField) ? x[orderByField] : (object?)null).ToList();
                    }
                }

                // Convert the merged records back into a JSON string
                return JsonConvert.SerializeObject(mergedRecords, Formatting.Indented);
            }
            catch (Exception ex)
            {
                Logger.Log("MergeLists: " + ex.Message);
                return jsonList1;
            }
        }

        // Normalize all keys in a record by making them lowercase
        private static Dictionary<string, object> NormalizeKeys(Dictionary<string, object> record)
        {
            // Two keys differing only in case collide here and throw, sending MergeLists to its
            // catch.
            return record.ToDictionary(kvp => kvp.Key.ToLower(), kvp => kvp.Value);
        }

        // Remove a specific field from a record
        private static Dictionary<string, object> RemoveField(Dictionary<string, object> record, string fieldToRemove)
        {
            // Copies the record so the dictionaries held in mergedData are left as they were.
            var newRecord = new Dictionary<string, object>(record);
            if (newRecord.ContainsKey(fieldToRemove))
            {
                newRecord.Remove(fieldToRemove);
            }
            return newRecord;
        }
    }
}
