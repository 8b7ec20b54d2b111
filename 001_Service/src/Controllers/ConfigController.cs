using App.Model.Config;
using App.Service.Proxy;
using Microsoft.AspNetCore.Mvc;

namespace App.Controllers
{
    [ApiController]
    [Route("proxy-settings-panel/api")]
    public class ConfigController : ControllerBase
    {
        private readonly ProxyService _proxyService;

        public ConfigController(ProxyService proxyService)
        {
            _proxyService = proxyService;
        }

        [HttpGet("config")]
        public ConfigModel GetConfig()
        {
            return _proxyService.GetConfig();
        }

        [HttpPost("config")]
        public Task<ConfigModel> Save(ConfigModel config)
        {
            return _proxyService.Save(config);
        }

        [HttpGet("backups")]
        public List<string> GetConfigBackups()
        {
            return _proxyService.GetConfigBackups();
        }

        [HttpPost("backups")]
        public void CreateConfigBackup()
        {
            _proxyService.CreateConfigBackup();
        }

        [HttpPost("backups/{name}/restore")]
        public Task<ConfigModel> RestoreConfigBackup(string name)
        {
            return _proxyService.RestoreConfigBackup(name);
        }

        [HttpGet("version")]
        public Task<VersionModel> GetVersion()
        {
            return _proxyService.GetVersion();
        }

        [HttpGet("version/latest")]
        public Task<VersionModel> GetLatestVersion()
        {
            return _proxyService.GetLatestVersion();
        }
    }
}
