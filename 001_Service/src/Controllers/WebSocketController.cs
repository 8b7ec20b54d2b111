using App.Service;
using Microsoft.AspNetCore.Mvc;

namespace App.Controllers
{
    public class WebSocketController : ControllerBase
    {
        private readonly WebSocketService _webSocketService;

        public WebSocketController(WebSocketService webSocketService)
        {
            _webSocketService = webSocketService;
        }

        [Route("proxy-settings-panel/ws")]
        public async Task Connect()
        {
            await _webSocketService.Connect(HttpContext);
        }
    }
}
