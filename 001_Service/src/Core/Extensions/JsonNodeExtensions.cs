using System.Text.Json.Nodes;

namespace App.Core.Extensions
{
    public static class JsonNodeExtensions
    {
        /// <summary>
        /// Merges source into target: objects key by key, nested objects merged, otherwise the source value wins.
        /// </summary>
        public static JsonNode? Merge(this JsonNode target, JsonNode? source)
        {
            if (target is not JsonObject targetObject || source is not JsonObject sourceObject)
            {
                return source?.DeepClone();
            }

            foreach (var (key, value) in sourceObject)
            {
                if (targetObject[key] is JsonObject child && value is JsonObject)
                {
                    child.Merge(value);
                }
                else
                {
                    targetObject[key] = value?.DeepClone();
                }
            }

            return targetObject;
        }
    }
}
