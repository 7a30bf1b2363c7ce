using C1DataUsageCommon.Models.DataUsage;
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace C1DataUsageCommon.Infrastructure.DataTransformer
{
    public class JsonOperator
    {
        /// <summary>
        /// Case-insensitive reading lets payloads with differing property casing still bind.
        /// </summary>
        private readonly JsonSerializerOptions _options = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            WriteIndented = false
        };

        /// <summary>
        /// Converts any object to a JSON string.
        /// </summary>
        public string ToJson<T>(T obj)
        {
            // Null or unserializable input gives an empty string, which callers cannot tell apart
            // from a failure.
            if (obj == null) return string.Empty;
            try
            {
                return JsonSerializer.Serialize(obj, _options);
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Converts a JSON string back to an object or a list.
        /// </summary>
        public List<T> FromPossibleList<T>(string json)
        {
            // Empty or whitespace input gives an empty list, never null.
            if (string.IsNullOrWhiteSpace(json))
                return new List<T>();

            string trimmedJson = json.Trim();

            try
            {
                // 1. Check if it's definitely a list (starts with [)
                if (trimmedJson.StartsWith("["))
                {
                    return JsonSerializer.Deserialize<List<T>>(trimmedJson, _options) ?? new List<T>();
                }
                else
                {
                    // 2. It's likely a single object { ... }
                    // We wrap the single object into a new list.
                    var singleObj = JsonSerializer.Deserialize<T>(trimmedJson, _options);
                    return singleObj != null ? new List<T> { singleObj } : new List<T>();
                }
            }
            catch (JsonException ex)
            {
                // Critical: This catches the attempt to deserialize a Wrapper {} into a List<T>
                System.Console.WriteLine($"[JSON Error] Logic mismatch or corrupted data: {ex.Message}");
                // Only JsonException is swallowed; other exceptions still propagate.
                return new List<T>();
            }
        }
        /// <summary>
        /// Returns default for blank or invalid input, so callers must check for null.
        /// </summary>
        public T FromJson<T>(string json)
        {
            if (string.IsNullOrWhiteSpace(json))
                return default;
            try
            {
                return JsonSerializer.Deserialize<T>(json, _options);
            }
            catch (Exception)
            {
                return default;
            }
        }
    }
}
