/*
 * Reads test data of type T from files: a JSON array into a list, or a single XML document or JSON
 * object into one T. Each method logs the path and parses inside a try. Any failure, including a
 * null or missing path or bad content, is logged at info level and turned into a fallback value
 * instead of an exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using Newtonsoft.Json.Linq;

namespace Core.NET
{
    /// <summary>
    /// Generic test data loader.
    /// </summary>
    public class GenericTestDataLoader<T>
    {
        /// <summary>
        /// Loads the test data from a JSON file.
        /// </summary>
        /// <returns>The test data.</returns>
        /// <param name="filename">Filename.</param>
        public IEnumerable<T> LoadTestDataFromFile(string filename)
        {
            using (new FunctionLogger())
            {
                try
                {
                    TraceClientHelpers.LogInfo("LoadTestDataFromFile: " + (filename ?? "<null>"));
                    using (var reader = new StreamReader(filename))
                    {
                        // ToList converts every element inside the try, so a bad element is caught
                        // below. A file whose top level is not an array also fails here.
                        return JArray.Parse(reader.ReadToEnd()).Select(x => x.ToObject<T>()).ToList();
                    }
                }
                catch (Exception e)
                {
                    TraceClientHelpers.LogInfo("LoadTestDataFromFile FAILED.\n" + e.ToString());
                    // To callers, a failed load looks the same as a file holding an empty array.
                    return new List<T>();
                }
            }
        }

        /// <summary>
        /// Deserializes an XML from given file path.
        /// </summary>
        /// <returns>The test data.</returns>
        /// <param name="filePath">XML file path.</param>
        public T LoadXmlTestDataFromFile(string filePath)
        {
            using (new FunctionLogger())
            {
                try
                {
                    TraceClientHelpers.LogInfo("LoadXmlTestDataFromFile: " + (filePath ?? "<null>"));
                    using (var reader = new StreamReader(filePath))
                    {
                        // The root element must match T's XML mapping; a mismatch throws and ends
                        // in default(T).
                        var serializer = new XmlSerializer(typeof(T));
                        return (T)serializer.Deserialize(reader);
                    }
                }
                catch (Exception e)
                {
                    TraceClientHelpers.LogInfo("LoadXmlTestDataFromFile FAILED.\n" + e.ToString());
                    // default(T) is null for reference types and the zero value for value types.
                    return default(T);
                }
            }
        }

        /// <summary>
        /// Loads the test data from a single JSON file.
        /// </summary>
        /// <returns>The test data.</returns>
        /// <param name="filename">Filename.</param>
        public T LoadSingleTestDataFromFile(string filename)
        {
            using (new FunctionLogger())
            {
                try
                {
                    TraceClientHelpers.LogInfo("LoadSingleTestDataFromFile: " + (filename ?? "<null>"));
                    using (var reader = new StreamReader(filename))
                    {
                        // JObject.Parse rejects a top-level array, so a file meant for
                        // LoadTestDataFromFile returns default(T) here.
                        return JObject.Parse(reader.ReadToEnd()).ToObject<T>();
                    }
                }
                catch (Exception e)
                {
                    TraceClientHelpers.LogInfo("LoadSingleTestDataFromFile FAILED.\n" + e.ToString());
                    return default(T);
                }
            }
        }
    }
}
