/*
 * Represents a request path plus its query parameters. It is parsed from one string by the string
 * constructor, which YAML, JSON and implicit conversion also use, and ToString renders it back.
 * Match compares a configured path with an incoming one: case-insensitively, or as a regular
 * expression when the configured URL starts with ~. It then requires every configured query key to
 * be present with an equal value. PathModelJsonConverter reads and writes the model as a single
 * string.
 */
using App.Core.Attributes;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Primitives;
using System.Net;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace App.Model.Proxy
{
    public class PathModel()
    {
        public string Url { get; set; } = string.Empty;

        public IQueryCollection QueryParams { get; set; } = new QueryCollection();

        /// <summary>
        /// Filled only by Match for ~ regex paths: group 0 first, then each capture in order.
        /// </summary>
        public List<string> UrlParams = new List<string>();

        [YamlConstructor]
        [JsonConstructor]
        public PathModel(string value)
            : this()
        {
            var queryCollections = new QueryCollection();
            var indexQuery = value.IndexOf("?");
            if (indexQuery != -1)
            {
                var dict = new Dictionary<string, StringValues>();

                // Everything after the first ? is the query, and Url keeps only the text before
                // it.
                var query = value.Substring(indexQuery + 1, value.Length - indexQuery - 1);
                value = value.Substring(0, indexQuery);

                var queryParams = query.Split("&");
                foreach (var q in queryParams)
                {
                    // Each pair is split at its first = only and both halves are URL-decoded, so
                    // a=b=c gives key a and value b=c; pairs without = are dropped.
                    var keyValue = q.Split("=", 2).Select(WebUtility.UrlDecode).ToArray();
                    if (keyValue.Length >= 2)
                    {
                        // Repeated keys accumulate their values, so ?t=1&t=2 yields t = [1, 2].
                        dict[keyValue[0]] = StringValues.Concat(dict.GetValueOrDefault(keyValue[0]), keyValue[1]);
                    }
                }
                queryCollections = new QueryCollection(dict);
            }

            Url = value;
            QueryParams = queryCollections;
        }

        public static implicit operator PathModel(string value) => new PathModel(value);

        public PathModel(string path, IQueryCollection queryParams)
            : this()
        {
            Url = path ?? string.Empty;
            QueryParams = queryParams ?? new QueryCollection();
        }

        public bool StartsWith(string str)
        {
            return Url.StartsWith(str);
        }

        public override string ToString()
        {
            var queryString = new List<string>();
            if (QueryParams != null)
            {
                foreach (var param in QueryParams)
                {
                    // Each value of a multi-valued key becomes its own key=value pair with both
                    // parts percent-encoded; the Url part is appended without re-encoding.
                    queryString.AddRange(param.Value.Select(value => $"{Uri.EscapeDataString(param.Key)}={Uri.EscapeDataString(value!)}"));
                }
            }

            var queryStringString = string.Empty;
            if (queryString.Any())
            {
                queryStringString = "?" + string.Join("&", queryString);
            }

            return Url + queryStringString;
        }

        public PathModel? Match(PathModel path)
        {
            // For literal paths, a successful match returns the configured instance itself.
            var newPath = this;
            if (Url.StartsWith("~"))
            {
                // The text after ~ is anchored at both ends, so it must match the whole incoming
                // URL, and unlike the literal comparison this match is case-sensitive.
                var regex = $"^{Url.Substring(1, Url.Length - 1)}$";
                var match = Regex.Match(path.Url, regex);
                if (match.Success)
                {
                    newPath = new PathModel(Url, QueryParams);
                    newPath.UrlParams = new List<string>();
                    foreach (var group in match.Groups)
                    {
                        newPath.UrlParams.Add(group.ToString());
                    }
                }
                else
                {
                    return null;
                }
            }
            else if (path.Url.ToLower() != Url.ToLower())
            {
                return null;
            }

            // The request cannot contain every configured key if it has fewer keys, so this
            // rejects early.
            if (path.QueryParams.Count < QueryParams.Count)
            {
                return null;
            }

            if (QueryParams.Any())
            {
                foreach (var query in QueryParams)
                {
                    if (!path.QueryParams.ContainsKey(query.Key))
                    {
                        return null;
                    }

                    // StringValues equality compares all values in order, so a configured single
                    // value matches only when the request has exactly that one value for the key.
                    if (path.QueryParams[query.Key] != QueryParams[query.Key])
                    {
                        return null;
                    }
                }
            }

            return newPath;
        }
    }

    public class PathModelJsonConverter : JsonConverter<PathModel>
    {
        public override PathModel? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            // Any non-string token throws JsonException.
            if (reader.TokenType != JsonTokenType.String)
            {
                throw new JsonException($"Expected string, but got {reader.TokenType}");
            }

            var value = reader.GetString();

            return new PathModel(value);
        }

        public override void Write(Utf8JsonWriter writer, PathModel value, JsonSerializerOptions options)
        {
            // Written in full ToString form, so query parameters round-trip through the string
            // constructor.
            var url = value?.ToString();
            writer.WriteStringValue(url);
        }
    }
}
