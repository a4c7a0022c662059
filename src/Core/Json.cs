/*
 * Converts between JSON text and DataContract-annotated objects using DataContractJsonSerializer
 * over UTF-8 bytes. Both directions return null instead of throwing, so callers must treat null as
 * "empty or unreadable".
 */
using System;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;

namespace SupportConsole.Core
{
    public static class Json
    {
        public static T To<T>(string json) where T : class
        {
            // Blank input, malformed JSON or a root that is not a T all come back as null.
            if (string.IsNullOrWhiteSpace(json)) return null;
            try {
                using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(json))) {
                    return new DataContractJsonSerializer(typeof(T)).ReadObject(ms) as T;
                }
            } catch (Exception) { return null; }
        }

        public static string From(object value)
        {
            if (value == null) return null;
            try {
                using (var ms = new MemoryStream()) {
                    // Uses the runtime type, so a subclass passed as object serializes with its
                    // own members.
                    var ser = new DataContractJsonSerializer(value.GetType());
                    ser.WriteObject(ms, value);
                    return Encoding.UTF8.GetString(ms.ToArray());
                }
            } catch (Exception) { return null; }
        }
    }
}
