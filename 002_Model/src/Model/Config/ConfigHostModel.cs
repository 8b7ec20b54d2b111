/*
 * Maps incoming domain names to a target host, using exact domain entries or wildcard patterns
 * whose captures are substituted into the host string. A wildcard match returns a new model and
 * leaves the configured one unchanged.
 */
using System.Text.RegularExpressions;

namespace App.Model.Config
{
    public class ConfigHostModel
    {
        public IEnumerable<string> Domains
        {
            get { return _domains; }
            set
            {
                // Null and empty entries are filtered out on assignment, so Match never sees blank
                // patterns.
                _domains = value.Where(d => !string.IsNullOrEmpty(d)).ToList();
            }
        }
        private List<string> _domains = new List<string>();

        public string Host { get; set; }

        public IEnumerable<ConfigOverrideModel>? Overrides { get; set; }

        public ConfigHostModel? Match(string domain)
        {
            foreach (var pattern in Domains)
            {
                if (pattern.Contains("*"))
                {
                    // Regex.Escape turns each * into \*, so *** is replaced first with a lazy
                    // capture of any length, and a single * becomes a capture of one or more
                    // lowercase letters, digits or hyphens. Example: *.example.test matches
                    // api.example.test with group 1 = api.
                    var regex = "^" + Regex.Escape(pattern).Replace(@"\*\*\*", "(.{0,}?)").Replace(@"\*", "([a-z0-9-]{1,})") + "$";
                    var result = Regex.Match(domain, regex);
                    if (!result.Success)
                        continue;

                    var newHost = Host;
                    int i = 0;
                    foreach (var toReplace in result.Groups)
                    {
                        // Group 0 is the whole matched domain, so $0 in Host becomes that domain
                        // and $1 becomes the first capture.
                        newHost = newHost.Replace($"${i}", toReplace.ToString());
                        i++;
                    }

                    var list = new List<string>(Domains) { domain };
                    list = list.Where(d => !string.IsNullOrEmpty(d))
                    .ToList();

                    return new ConfigHostModel
                    {
                        Host = newHost,
                        Domains = list,
                        Overrides = Overrides
                    };
                }
                else if (pattern == domain)
                {
                    // An exact, case-sensitive match returns this same instance.
                    return this;
                }
            }

            return null;
        }
    }
}
