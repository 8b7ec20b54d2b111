using App.Model.Config;
using App.Model.System;
using App.Service.Proxy;
using App.Service.System;
using Microsoft.AspNetCore.Mvc;

namespace App.Controllers
{
    [ApiController]
    [Route("proxy-settings-panel/api")]
    public class AppsController : ControllerBase
    {
        private readonly ProxyService _proxyService;
        private readonly ProcessManager _processManager;
        private readonly AppService _appService;

        public AppsController(ProxyService proxyService, ProcessManager processManager, AppService appService)
        {
            _proxyService = proxyService;
            _processManager = processManager;
            _appService = appService;
        }

        [HttpGet("apps")]
        public IEnumerable<ConfigAppModel> GetApps()
        {
            var config = _proxyService.GetConfig();
            _processManager.SetConfig(config);
            return _appService.GetRunningApps(config.Apps);
        }

        [HttpPost("apps/launch")]
        public int LaunchApp(ConfigAppLauncherModel launcher, string appName = "")
        {
            return _processManager.LaunchApp(launcher, appName);
        }

        [HttpPost("apps/stop")]
        public ConfigAppLauncherModel StopApp(ConfigAppLauncherModel launcher, string appName = "")
        {
            return _processManager.StopApp(launcher, appName);
        }

        [HttpGet("apps/{pid:int}/output")]
        public IEnumerable<AppOutputEntry> GetAppOutput(int pid)
        {
            return _processManager.GetAppOutput(pid);
        }

        [HttpGet("groups/active")]
        public List<string> GetActiveGroups()
        {
            var config = _proxyService.GetConfig();
            return _appService.GetActiveGroups(config.Groups, _appService.GetRunningApps(config.Apps));
        }
    }
}
