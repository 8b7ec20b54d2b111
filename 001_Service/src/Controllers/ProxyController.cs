using App.Model.Response;
using App.Service.Proxy;
using Microsoft.AspNetCore.Mvc;

namespace App.Controllers
{
    public class ProxyController : ControllerBase
    {
        private readonly ProxyService _proxyService;

        public ProxyController(ProxyService proxyService)
        {
            _proxyService = proxyService;
        }

        // Any method, any path that no other route takes: the mapped remote host or an override
        [Route("{**path}")]
        public async Task<ActionResult> Proxy()
        {
            return new ProxyResult(await _proxyService.Handle(Request));
        }

        // A local app by port: /http/4300/... goes to http://localhost:4300/...
        [Route("{scheme:regex(^https?$)}/{port:int}/{**path}")]
        public async Task<ActionResult> ProxyToLocalApp(string scheme, int port, string? path)
        {
            return new ProxyResult(await _proxyService.ProxyToUrl(Request, $"{scheme}://localhost:{port}/{path}{Request.QueryString}"));
        }
    }
}
