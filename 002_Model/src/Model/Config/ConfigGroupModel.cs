/*
 * Describes a named group of request overrides whose on/off status is computed from a stored
 * state, where the related-process state follows a runtime flag that is never serialized.
 */
using System.Text.Json.Serialization;
using App.Core.Enums;

namespace App.Model.Config
{
    public class ConfigGroupModel
    {
        public string Id { get; set; } = String.Empty;

        public string? Name { get; set; }

        public string? Icon { get; set; }

        public IEnumerable<ConfigOverrideModel> Overrides { get; set; } = Array.Empty<ConfigOverrideModel>();

        public GroupStateEnum State { get; set; }

        [JsonIgnore]
        public bool RelatedProcessRunning { get; set; }

        /// <summary>
        /// Computed and never serialized: Disabled gives false, Enabled gives true, RelatedProcess
        /// mirrors RelatedProcessRunning, and any other enum value gives false.
        /// </summary>
        [JsonIgnore]
        [YamlDotNet.Serialization.YamlIgnore]
        public bool Enabled
            => State switch
            {
                GroupStateEnum.Disabled => false,
                GroupStateEnum.Enabled => true,
                GroupStateEnum.RelatedProcess => RelatedProcessRunning,
                _ => false
            };

        public string? RelatedApp { get; set; }
    }
}
