/*
 * WebSocket payload carrying a batch of output entries for one process id plus an IsFromCache
 * flag; each entry mirrors AppOutputEntry field for field.
 */
using App.Model.Config;
using App.Model.System;
using App.Model.WebSockets;

namespace App.Model.WebSockets
{
    public class AppOutputMessageModel
    {
        public List<AppOutputEntryModel> OutputEntries { get; set; } = new List<AppOutputEntryModel>();

        public int Pid { get; set; }

        public bool IsFromCache { get; set; }
    }

    public class AppOutputEntryModel
    {
        public DateTime Timestamp { get; set; }
        public OutputType Type { get; set; }
        public string Output { get; set; } = string.Empty;
    }
}
