/*
 * Listener defaults (port 8080, plain http on localhost, overrides and CORS on) together with a
 * list of ConfigHostModel domain-to-host mappings.
 */
namespace App.Model.Config
{
    public class ConfigSettingsDefaultModel
    {
        public int Port { get; set; } = 8080;

        public string Url { get; set; } = "http://localhost:8080";

        public bool UseOverrides { get; set; } = true;

        public string Protocol { get; set; } = "http";

        public string Host { get; set; } = "localhost";

        public bool Cors { get; set; } = true;
    }

    public class ConfigSettingsModel
    {
        public ConfigSettingsDefaultModel? Default { get; set; }

        public IEnumerable<ConfigHostModel> Hosts { get; set; } = new List<ConfigHostModel>();
    }
}
