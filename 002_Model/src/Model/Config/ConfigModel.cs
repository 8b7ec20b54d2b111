/*
 * Root configuration object holding global overrides, groups, apps and optional settings, with
 * LastChange set to the current UTC time on creation. ValidateNever stops ASP.NET Core model
 * validation from walking it when it is bound.
 */
using System.Collections.Generic;
using Microsoft.AspNetCore.Mvc.ModelBinding.Validation;

namespace App.Model.Config
{
    [ValidateNever]
    public class ConfigModel
    {
        public bool ShowHeadersInConsole { get; set; }

        public DateTime LastChange { get; set; } = DateTime.UtcNow;

        public IEnumerable<ConfigOverrideModel> Overrides { get; set; } = Array.Empty<ConfigOverrideModel>();

        public IEnumerable<ConfigGroupModel> Groups { get; set; } = Array.Empty<ConfigGroupModel>();

        public IEnumerable<ConfigAppModel> Apps { get; set; } = Array.Empty<ConfigAppModel>();

        public ConfigSettingsModel? Settings { get; set; }
    }
}
