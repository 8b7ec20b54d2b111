using System.Text.Json;
using Microsoft.AspNetCore.Http;

namespace App.Service.Abstract
{
    public abstract class WebSocketServiceBase
    {
        private static readonly JsonSerializerOptions _options = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        };

        public HttpContext? HttpContext { get; set; }

        protected string Serialize<T>(T value)
        {
            return JsonSerializer.Serialize(value, _options);
        }

        protected T? Deserialize<T>(string json)
        {
            return JsonSerializer.Deserialize<T>(json, _options);
        }
    }
}
