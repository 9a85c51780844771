/*
 * Flattens an object graph into a dictionary of string leaves keyed by paths, and rebuilds nested
 * dictionaries and lists from such a dictionary. DecomposeIntoScalars walks the source
 * recursively, joining names with NAMESEPARATOR and appending "[n]" for each enumerable item, so a
 * value may land under "papers[0]__title". ComposeIntoCompoundObject goes the other way:
 * AssembleIntoCompoundObject groups keys by their first segment and either recurses for nested
 * objects or calls AssembleIntoArray, which calls back into AssembleIntoCompoundObject for each
 * element. Both directions read the same writable NAMESEPARATOR field, so it must hold the same
 * value when a dictionary is built and when it is rebuilt.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using Newtonsoft.Json.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Globalization;

namespace Welronix.Extensions.NewtonSoftJson
{
    public static class CompoundObjectStructureTransformer
    {
        /// <summary>
        /// Public and writable, so changing it changes every key this class writes and how every
        /// key is split on read.
        /// </summary>
        public static string NAMESEPARATOR = "__";
        public static Dictionary<string, string> DecomposeIntoScalars(this object source, string prefix)
        {
            if (!string.IsNullOrEmpty(prefix))
            {
                // Dots in the prefix become separators, so "order.item" starts keys as
                // "order__item". With a null or empty prefix, property keys begin with the
                // separator, for example "__Name".
                prefix = prefix.Replace(".", NAMESEPARATOR);
            }
            var dictionary = new Dictionary<string, string>();
            MapToScalarDictionaryInternal(dictionary, source, prefix);
            return dictionary;
        }

        /// <summary>
        /// Writes one entry per leaf into the shared dictionary, and a later leaf with the same
        /// name replaces an earlier one. Branch order matters: string, JValue, JObject and
        /// IDictionary are all IEnumerable, so each must be tested before the list branch or it
        /// would be split into items.
        /// </summary>
        private static void MapToScalarDictionaryInternal(
            Dictionary<string, string> dictionary, 
            object source, 
            string name)
        {

            // A null source or property value is kept as a null entry under its name.
            if (source == null)
            {
                dictionary[name] = null;
                return;
            }
            var type = source.GetType();
            
            // If the field is a scalar, add it to the dictionary
            if (type.IsPrimitive || type == typeof(string) || type.IsEnum || type == typeof(decimal) || type == typeof(Guid))
            {
                // Written in the invariant culture, like dates, so a double never gets a comma.
                dictionary[name] = Convert.ToString(source, CultureInfo.InvariantCulture);
            }
            else if (type == typeof(DateTime))
            {
                // The value is converted to UTC before formatting, so the "K" specifier writes
                // "Z". ToUniversalTime takes a DateTime of unspecified kind as local time.
                dictionary[name] = ((DateTime)source).ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffK", CultureInfo.InvariantCulture);
            }
            else if (source is JValue)
            {
                // The wrapped CLR value is processed again under the same name, so a JSON number
                // or date goes through the scalar or DateTime branch above.
                MapToScalarDictionaryInternal(dictionary, (source as JValue).Value, name);
            }
            // If the field is a complex, recursive the flatten function
            else if (source is JObject)
            {
                foreach (KeyValuePair<string, JToken> entry in source as JObject)
                {
                    MapToScalarDictionaryInternal(dictionary, entry.Value, name + NAMESEPARATOR + entry.Key);
                }
            }
            // If the field is a dictionary
            else if (source is IDictionary)
            {
                var dicField = source as IDictionary;

                foreach (var key in dicField.Keys)
                {
                    var value = dicField[key];
                    // A null key adds an empty segment, so the name ends in the separator.
                    MapToScalarDictionaryInternal(dictionary, value, name + NAMESEPARATOR + key?.ToString());
                }
            }
            // If the field is a list
            else if (source is IEnumerable)
            {
                var index = 0;

                foreach (var ele in source as IEnumerable)
                {
                    // Indexes count from 0 in enumeration order: a JArray of two strings under
                    // "tags" gives "tags[0]" and "tags[1]".
                    MapToScalarDictionaryInternal(dictionary, ele, $"{name}[{index}]");
                    index += 1;
                }
            } else
            {
                // Any other object is walked through its properties by reflection, and each
                // property becomes a nested segment such as "Address__City".
                foreach (var property in source.GetType().GetProperties())
                {
                    var fieldName = name + NAMESEPARATOR + property.Name;
                    var fieldValue = property.GetValue(source, null);

                    MapToScalarDictionaryInternal(dictionary, fieldValue, fieldName);
                }
            }
        } 

        public static Dictionary<string, object> ComposeIntoCompoundObject(this Dictionary<string, object> source)
        {
            // Every value is stringified first, so the rebuilt leaves are always strings or null.
            return AssembleIntoCompoundObject(source.Select(a => new KeyValuePair<string, string>(a.Key, a.Value?.ToString())));
        }


        /// <summary>
        /// Keys are grouped by OuterNormalizedFieldName, so "papers[0]__title", "papers[1]__title"
        /// and "papers" all fall into the group "papers". Each group yields one entry in the
        /// result.
        /// </summary>
        private static Dictionary<string, object> AssembleIntoCompoundObject(IEnumerable<KeyValuePair<string, string>> dictionary)
        {
            var returned = new Dictionary<string, object>();

            var keyGroups = (from a in dictionary select a.Key).GroupBy(b => b.OuterNormalizedFieldName());

            foreach (var entry in keyGroups)
            {
                var firstKey = entry.First();
                // Only the first key decides: a group whose first key has no separator is taken as
                // a scalar, and other keys in that group are dropped, or, when that key has an
                // index such as "tags[0]", as a list of scalars in the order of their index.
                if (!firstKey.Contains(NAMESEPARATOR))
                {
                    if (firstKey.Contains("["))
                    {
                        // Gaps in the index are closed up, so "tags[0]" and "tags[5]" give a list
                        // of two items. The list is stored under the group name "tags", not under
                        // the indexed key.
                        returned[entry.Key] = (from a in dictionary where entry.Contains(a.Key) orderby ExtractArrayIndex(a.Key) select (object)a.Value).ToList();
                        continue;
                    }
                    returned[firstKey] = (from x in dictionary where x.Key == firstKey select x).First().Value;
                    continue;
                }

                // Check for array
                var outerField = firstKey.OuterFieldName();
                
                // A first segment with an index, such as "papers[0]", marks a list of objects. A
                // plain segment such as "address" falls through to a nested object.
                if (outerField.Contains("["))
                {
                    var arrayElements = from a in dictionary where entry.Contains(a.Key) select a;
                    returned[entry.Key] = AssembleIntoArray(arrayElements);
                    continue;
                }

                // Handles as compound object
                var objectElements = from a in dictionary where entry.Contains(a.Key) select new KeyValuePair<string, string>(a.Key.TrimOuterFieldName(), a.Value);
                // Keys lose their first segment before the recursive call, so "address__city" is
                // rebuilt as "city" inside the "address" dictionary.
                returned[entry.Key] = AssembleIntoCompoundObject(objectElements);
            }

            return returned;
        }

        
        

        /// <summary>
        /// Takes keys such as "papers[0]__title" and "papers[1]__title", gathers the trimmed fields
        /// of each index into one dictionary, and returns one rebuilt object per index in ascending
        /// numeric order.
        /// </summary>
        private static List<object> AssembleIntoArray(IEnumerable<KeyValuePair<string, string>> dictionary)
        {
            var returned = new List<object>();

            var tmpDict = new Dictionary<int, List<Dictionary<string, string>>>();

            // Sorting keys as strings sets only the order in which fields are collected for each
            // index. Element order comes from sorting tmpDict by its integer key below, so
            // "papers[10]" still comes after "papers[2]".
            var keyGroups = (from a in dictionary select a.Key).GroupBy(b => b).OrderBy(c => c.Key);

            foreach (var entry in keyGroups)
            {
                // The field name should be something like this: papers[0]__title, or papers[0]__authors[0]__title
                // Split the filename with [n]
                var arrayElement = entry.Key;

                // Locate the first [ and find the number
                var index = ExtractArrayIndex(arrayElement);
                
                // Each key becomes a one-entry dictionary with its first segment removed, so
                // "papers[1]__authors[0]__title" becomes "authors[0]__title".
                var arrayEntryValueDict =    (from a in dictionary 
                                              where entry.Contains(a.Key) 
                                              select new KeyValuePair<string, string>(
                                                                a.Key.TrimOuterFieldName(), 
                                                                a.Value)).ToDictionary(
                                                                               b => b.Key, 
                                                                               c => c.Value);

                if (!tmpDict.TryGetValue(index, out var list))
                {
                    list = new List<Dictionary<string, string>>();
                    tmpDict[index] = list;
                }
               
                list.Add(arrayEntryValueDict);

            }


            // Gaps between indices are not filled, so indices 0 and 2 produce a list of two items.
            foreach (var entry in tmpDict.OrderBy(e => e.Key))
            {
                var list = entry.Value;

                var arrayEntryValueDict = new Dictionary<string, string>();
                foreach ( var item in list )
                {
                    foreach ( var pair in item )
                    {
                        // When two keys of the same index trim to the same field, the value
                        // collected first is kept.
                        if (!arrayEntryValueDict.ContainsKey(pair.Key))
                        {
                            arrayEntryValueDict.Add(pair.Key, pair.Value);
                        }
                    }
                }
               
                // Each element is rebuilt as its own object, so nested lists such as
                // "authors[0]__title" pass through the same grouping again.
                var entryItem = AssembleIntoCompoundObject(arrayEntryValueDict);
                returned.Add(entryItem);
            }

            return returned;
        }
        




        /// <summary>
        /// Removes everything up to and including the first separator. A key without one is
        /// returned unchanged.
        /// </summary>
        private static string TrimOuterFieldName(this string source) 
        {
            var indexA = source.IndexOf(NAMESEPARATOR, StringComparison.Ordinal);

            if (indexA == -1)
            {
                return source;
            }
            
            return source.Substring(indexA + NAMESEPARATOR.Length);
        }

        /// <summary>
        /// Keeps everything before the first separator, index included, so "papers[0]__title" gives
        /// "papers[0]".
        /// </summary>
        private static string OuterFieldName(this string source)
        {
            var indexA = source.IndexOf(NAMESEPARATOR, StringComparison.Ordinal);

            if (indexA == -1)
            {
                return source;
            }
            return source.Substring(0, indexA);
        }


        /// <summary>
        /// Also cuts at the first '[', so "papers[0]__title" gives "papers" and "tags[3]" gives
        /// "tags".
        /// </summary>
        private static string OuterNormalizedFieldName(this string source)
        {
            var indexA = source.IndexOf(NAMESEPARATOR, StringComparison.Ordinal);

            if (indexA != -1)
            {
                source =  source.Substring(0, indexA);
            }

            var indexB = source.IndexOf('[');
            if (indexB == -1)
            {
                return source;
            }

            source = source.Substring(0, indexB);
            return source;
        }

        private static int ExtractArrayIndex(string stringWithIndex)
        {
            // Matches only runs of digits inside brackets. A key without one, such as "papers[x]",
            // makes the method throw ArgumentException.
            Regex regex = new Regex(@"\[(\d+)\]");
            Match match = regex.Match(stringWithIndex);

            if (match.Success)
            {
                return int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
            }

            throw new ArgumentException("Input string does not contain a valid array index");
        }
    }
}
