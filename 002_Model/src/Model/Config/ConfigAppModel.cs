/*
 * Configuration records for launchable applications: an app carries display metadata and a list of
 * launchers, each holding a command and working directory. The launcher's running flag, process id
 * and connection flag are marked YamlIgnore, so YAML persists only the static definition.
 */
using App.Model.Proxy;

namespace App.Model.Config
{
    public class ConfigAppModel
    {
        /// <summary>
        /// Defaults to a new GUID string; a stored id read during deserialization replaces it.
        /// </summary>
        public string Id { get; set; } = Guid.NewGuid().ToString();

        public string? Name { get; set; }

        public string? Icon { get; set; }

        public string? Description { get; set; }

        public List<ConfigAppLauncherModel> Launchers { get; set; } = new List<ConfigAppLauncherModel>();

        public string? RelatedGroup { get; set; }
    }

    public class ConfigAppLauncherModel
    {
        public string Id { get; set; } = Guid.NewGuid().ToString();

        public string? Icon { get; set; }

        public string? Name { get; set; }

        public string? Command { get; set; }

        public string? WorkingDirectory { get; set; }

        [YamlDotNet.Serialization.YamlIgnore]
        public bool? IsRunning { get; set; }

        [YamlDotNet.Serialization.YamlIgnore]
        public int? ProcessId { get; set; }

        [YamlDotNet.Serialization.YamlIgnore]
        public bool Connected { get; set; }
    }
}
