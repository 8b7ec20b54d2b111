/*
 * WebSocket message envelope made of a message type and a Data string holding JSON, which is
 * written and read back with shared camelCase, case-insensitive options. The connection type and
 * the watched URL and pid lists are excluded from JSON and exist only in memory. The constructors
 * and factories each set the Response connection type but produce Data in different ways.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using App.Model.WebSockets;

namespace App.Model.WebSockets;

public enum MessageTypeEnum
{
    Error,
    UpdateScriptList,
    UrlsContentChanged,
    VersionCheck,
    UpdateWatchedPids,
    AppOutput,
    AppList,
    ProcessListChanged,
    ActiveGroupsChanged
}

public enum MessageConnectionTypeEnum
{
    Request,
    Response,
}

public class MessageModel
{
    private static readonly JsonSerializerOptions _options = new JsonSerializerOptions
    {
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    public MessageTypeEnum Type { get; set; }

    [JsonIgnore]
    public MessageConnectionTypeEnum ConnectionType { get; set; }

    [JsonIgnore]
    public List<string>? WatchedUrls { get; set; }

    [JsonIgnore]
    public List<int>? WatchedPids { get; set; }

    public string? Data { get; set; }

    public T? GetData<T>()
    {
        // Data must hold JSON; if Data is null, the serializer throws.
        return JsonSerializer.Deserialize<T>(Data!, _options);
    }

    public void SetData<T>(T data)
    {
        Data = JsonSerializer.Serialize(data, _options);
    }

    public MessageModel()
    {

    }

    public MessageModel(MessageTypeEnum type, dynamic data)
    {
        this.Type = type;
        ConnectionType = MessageConnectionTypeEnum.Response;
        // The dynamic argument is serialized using its runtime type.
        Data = JsonSerializer.Serialize(data, _options);
    }

    public static MessageModel Response(MessageTypeEnum type, string data)
    {
        // Data is stored exactly as given, with no serialization.
        return new MessageModel
        {
            Type = type,
            ConnectionType = MessageConnectionTypeEnum.Response,
            Data = data
        };
    }

    public static MessageModel ErrorResponse(string error, dynamic? data)
    {
        return new MessageModel
        {
            Type = MessageTypeEnum.Error,
            ConnectionType = MessageConnectionTypeEnum.Response,
            Data = JsonSerializer.Serialize(new
            {
                data = data,
                error = error,
            })
        };
    }
}
