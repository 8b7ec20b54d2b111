/*
 * Defines a mocked response for a method and path, with optional headers and data entries. Match
 * checks the method, hands path matching to PathModel, and then returns a copy whose Value has $n
 * placeholders filled from the path's regex captures. The configured override itself stays
 * unchanged.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using App.Model.Proxy;

namespace App.Model.Config
{
    public class ConfigOverrideDataModel
    {
        public string? Type { get; set; }

        public string? Value { get; set; }
    }

    public class ConfigOverrideHeaderModel
    {
        public string? Key { get; set; }

        public string? Value { get; set; }

        public ConfigOverrideHeaderModel()
        {
        }

        public ConfigOverrideHeaderModel(string key, string value)
        {
            Key = key;
            Value = value;
        }
    }

    public class ConfigOverrideModel
    {
        public string Id { get; set; } = Guid.NewGuid().ToString();

        public string Method { get; set; } = "GET";

        public PathModel Path { get; set; } = new PathModel();

        public string? Type { get; set; } = "unknown";

        public string Value { get; set; } = "";

        public IEnumerable<ConfigOverrideHeaderModel>? Headers { get; set; } = Array.Empty<ConfigOverrideHeaderModel>();

        public IEnumerable<ConfigOverrideDataModel>? Data { get; set; } = Array.Empty<ConfigOverrideDataModel>();

        [JsonIgnore]
        [YamlDotNet.Serialization.YamlIgnore]
        public string? GroupName { get; set; }

        public ConfigOverrideModel? Match(string method, PathModel path)
        {
            // Only the request method is upper-cased, so Method must be stored in upper case for a
            // match.
            if (Method != method.ToUpper())
            {
                return null;
            }

            var result = Path.Match(path);
            if (result != null)
            {
                // The copy gets a new Id from its initializer and shares the Path, Data and
                // Headers references with the original; only Value is rewritten.
                var match = new ConfigOverrideModel
                {
                    Method = Method,
                    Path = Path,
                    Type = Type,
                    Value = Value,
                    Data = Data,
                    Headers = Headers,
                    GroupName = GroupName
                };

                if (result.UrlParams.Count != 0)
                {
                    var i = 0;
                    foreach (var p in result.UrlParams)
                    {
                        var name = $"${i}";

                        // The negative lookahead keeps $1 from matching inside $10. Example:
                        // captures ["/users/7", "7"] turn "id=$1" into "id=7", and $0 is the whole
                        // matched path. A match evaluator inserts the capture literally, so a $
                        // inside it is not treated as a substitution.
                        match.Value = Regex.Replace(match.Value, Regex.Escape(name) + "(?![0-9])", _ => p);

                        i++;
                    }
                }

                return match;
            }

            return null;
        }
    }
}
