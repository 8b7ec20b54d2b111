using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using App.Model.WebSockets;
using App.Service;
using App.Service.Abstract;
using Microsoft.AspNetCore.Http;
using App.Service.System;

namespace App.Service
{
    /// <summary>
    /// Transient, so there is one instance per socket. The static list and the static event tie all
    /// live connections together for broadcasts.
    /// </summary>
    public class WebSocketService : WebSocketServiceBase
    {
        private static List<WebSocketService> Connections = new();
        private WebSocket _webSocket;
        private readonly SemaphoreSlim _sendLock = new(1, 1);
        public List<string> WatchedUrls { get; set; } = new();
        public List<int> WatchedPids { get; set; } = new();
        private readonly FileSystemService _fileSystemService;
        private readonly ProcessManager _processManager;

        /// <summary>
        /// Every connected instance subscribes, so Emit reaches all of them. Handlers are async
        /// void and run on the emitter's thread until their first await.
        /// </summary>
        private static event EventHandler<MessageModel> Event = null;

        public WebSocketService(FileSystemService fileSystemService, ProcessManager processManager)
        {
            _fileSystemService = fileSystemService;
            _processManager = processManager;
            // Connections come and go on request threads while the watcher copies the list
            lock (Connections)
            {
                // Registered on construction, before the socket is accepted, so the watcher may
                // see this connection with an empty WatchedUrls.
                Connections.Add(this);
            }
        }

        ~WebSocketService()
        {
            lock (Connections)
            {
                var index = Connections.IndexOf(this);
                if (index != -1)
                {
                    Connections.RemoveAt(index);
                }
            }
        }

        public static List<WebSocketService> GetConnections()
        {
            lock (Connections)
            {
                // A copy is returned so callers iterate without holding the lock.
                return Connections.ToList();
            }
        }
        
        public static MessageModel EmitUrlsContentChange(IEnumerable<string> urls)
        {
            // WatchedUrls is the list that HandleEvent filters each connection by.
            return Emit(new MessageModel(MessageTypeEnum.UrlsContentChanged, urls)
            {
                WatchedUrls = urls.ToList()
            });
        }

        public static MessageModel EmitProcessListChanged()
        {
            return Emit(new MessageModel(MessageTypeEnum.ProcessListChanged, new { Message = "Process list has changed" }));
        }

        public static MessageModel EmitActiveGroupsChanged(List<string> activeGroupIds)
        {
            return Emit(new MessageModel(MessageTypeEnum.ActiveGroupsChanged, new { ActiveGroupIds = activeGroupIds }));
        }

        private async Task ReadMessage(HttpContext context)
        {
            // Each receive is decoded and handled as one message of up to 64 KB.
            var buffer = new byte[1024 * 64];
            var requestBuffer = new ArraySegment<byte>(buffer);

            _webSocket = await context.WebSockets.AcceptWebSocketAsync();

            var result = await _webSocket.ReceiveAsync(requestBuffer, CancellationToken.None);

            while (!result.CloseStatus.HasValue)
            {
                // Decoded into a string before the buffer is reused by the next receive; the
                // background task only sees this string.
                var rawMessage = Encoding.UTF8.GetString(requestBuffer.Array, 0, result.Count);
                // Handling runs off the receive loop so reading continues. Replies to consecutive
                // messages can therefore arrive out of order.
                _ = Task.Run(async () =>
                {
                    var message = Deserialize<MessageModel>(rawMessage);
                    var responses = await ParseMessage(message);
                    if (responses != null)
                    {
                        foreach (var response in responses)
                        {
                            // There is a 200 ms pause before each response.
                            await Task.Delay(200);
                            await SendMessage(response);
                        }
                    }
                });

                requestBuffer = new ArraySegment<byte>(buffer);
                result = await _webSocket.ReceiveAsync(requestBuffer, CancellationToken.None);
            }

            await Disconnecting(context);
            // The close is answered with the client's own status and description.
            await _webSocket.CloseAsync(result.CloseStatus.Value, result.CloseStatusDescription, CancellationToken.None);
        }

        public async Task Connect(HttpContext context)
        {
            HttpContext = context;

            try
            {
                // ReadMessage returns at its first await, so events can arrive before the socket
                // exists. SendMessage drops them while _webSocket is null.
                var receiveTask = ReadMessage(context);

                Event += HandleEvent;

                await receiveTask;

                // After a normal close Disconnecting has already unsubscribed; removing an absent
                // handler does nothing.
                Event -= HandleEvent;
            }
            catch (Exception exception)
            {
                Console.WriteLine($"WebSocket Error: {exception.Message}");
                await Disconnecting(context);
            }
        }

        public async Task Disconnecting(HttpContext context)
        {
            // Unsubscribe first so that no new broadcast sends start for a connection being
            // removed.
            Event -= HandleEvent;
            lock (Connections)
            {
                int index = Connections.IndexOf(this);
                if (index >= 0)
                {
                    Connections.RemoveAt(index);
                }
            }
            Console.WriteLine($"Disconnected from WebSocket connection: {context.Connection.Id}");
        }

        private async Task SendMessage(MessageModel message)
        {
            if (message == null)
            {
                return;
            }

            var serializedMessage = Serialize(message);

            var buffer = new ArraySegment<byte>(Encoding.UTF8.GetBytes(serializedMessage));

            // One send at a time on a socket: responses and events are sent from several threads
            await _sendLock.WaitAsync();
            try
            {
                // Messages sent before accept, or after the socket leaves the Open state, are
                // dropped.
                if (_webSocket?.State == WebSocketState.Open)
                {
                    await _webSocket.SendAsync(buffer, WebSocketMessageType.Text, true, CancellationToken.None);
                }
            }
            finally
            {
                _sendLock.Release();
            }
        }

        private async Task<IEnumerable<MessageModel>> ParseMessage(MessageModel message)
        {
            // Message types not listed below get no response.
            IEnumerable<MessageModel> response = Array.Empty<MessageModel>();
            switch (message.Type)
            {
                case MessageTypeEnum.UpdateScriptList:
                    response = await ParseUpdateScriptList(message);
                    break;
                case MessageTypeEnum.UpdateWatchedPids:
                    response = await ParseUpdateWatchedPids(message);
                    break;
                case MessageTypeEnum.AppList:
                    // AppList is echoed to the sender only; via Emit it goes to every connection.
                    response = [
                        message
                    ];
                    break;
            }
            return response;
        }

        private async Task<IEnumerable<MessageModel>> ParseUpdateScriptList(MessageModel message)
        {
            // Null data clears the watched list.
            WatchedUrls = message.GetData<List<string>>() ?? new List<string>();
            var responseJson = new List<MessageModel>();
            return await Task.FromResult(responseJson);
        }

        private async Task<IEnumerable<MessageModel>> ParseUpdateWatchedPids(MessageModel message)
        {
            var pids = message.GetData<List<int>>() ?? new List<int>();
            // Set before cached output is requested, so anything emitted for these pids already
            // passes this connection's filter.
            WatchedPids = pids;
            foreach (var pid in pids)
            {
                _processManager.SendCachedOutputForPid(pid);
            }
            var messageModel = new MessageModel
            {
                Type = MessageTypeEnum.UpdateWatchedPids,
                ConnectionType = MessageConnectionTypeEnum.Response,
                Data = JsonSerializer.Serialize(new { Success = true, Message = "Watched PIDs updated successfully" })
            };
            var messages = new List<MessageModel> { messageModel  };
            return await Task.FromResult(messages);
        }

        /// <summary>
        /// async void: Emit never sees exceptions or completion. This runs once per subscribed
        /// connection.
        /// </summary>
        public async void HandleEvent(object sender, MessageModel message)
        {
            Console.WriteLine($"Event received and handled.");

            bool shouldSendMessage = false;
            // Each connection narrows its own copy: the message is shared by every connection
            message = new MessageModel { Type = message.Type, ConnectionType = message.ConnectionType, WatchedUrls = message.WatchedUrls, WatchedPids = message.WatchedPids, Data = message.Data };

            // Only URLs this connection watches are forwarded. Example: watched [a, b] and message
            // [b, c] send [b].
            if (message.WatchedUrls != null && WatchedUrls.Intersect(message.WatchedUrls).Any())
            {
                message.WatchedUrls = WatchedUrls.Intersect(message.WatchedUrls).ToList();
                shouldSendMessage = true;
            }
            
            if (message.WatchedPids != null && WatchedPids.Intersect(message.WatchedPids).Any())
            {
                message.WatchedPids = WatchedPids.Intersect(message.WatchedPids).ToList();
                shouldSendMessage = true;
            }

            // These types go to every connection whatever its watch lists.
            if (message.Type is MessageTypeEnum.AppList or MessageTypeEnum.ProcessListChanged or MessageTypeEnum.ActiveGroupsChanged)
            {
                shouldSendMessage = true;
            }

            if (shouldSendMessage)
            {
                await SendMessage(message);
            }
        }
        
        /// <summary>
        /// Handlers are invoked synchronously; the same message is returned to the caller.
        /// </summary>
        public static MessageModel Emit(MessageTypeEnum type, object data)
        {
            var message = new MessageModel(type, data);
            Event?.Invoke(null, message);
            return message;
        }

        public static MessageModel Emit(MessageModel message)
        {
            Event?.Invoke(null, message);
            return message;
        }
    }
}
