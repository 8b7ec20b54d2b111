/*
 * Answers each incoming HTTP request either locally, from the first matching override rule, or by
 * forwarding it to a configured remote host and returning the upstream reply. Handle stores the
 * request and the host it matched in instance fields. It then chooses between ApplyOverride and
 * the forwarding path MakeRealRequest → SendRequestAsync, and the header and body helpers read the
 * stored request. Rules are searched in a fixed order: built-in settings-panel assets, then the
 * matched host, then global overrides, then enabled groups. The configuration is a base YAML file
 * merged with a user YAML file, cached by the newer of their write times and reloaded after Save
 * or a backup restore. Backups are timestamped copies of the user file kept beside it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using App.Core.Enums;
using App.Core.Exceptions;
using App.Core.Extensions;
using App.Model.Config;
using App.Model.Proxy;
using App.Model.Response;
using App.Service.System;
using App.Service.Watcher;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Primitives;

namespace App.Service.Proxy
{
    /// <summary>
    /// Keeps per-request state (Request, Host, LocalHost, RemoteHost, Params) in instance fields,
    /// so Handle or ProxyToUrl must run before the helpers that read Request, and every call on the
    /// same instance sees the values set by the previous one.
    /// </summary>
    public class ProxyService
    {
        /// <summary>
        /// Cached merged configuration: LoadConfiguration reuses it while its LastChange equals the
        /// newest file write time, and SaveConfiguration writes this object to disk.
        /// </summary>
        private ConfigModel? Configuration;
        /// <summary>
        /// Effective settings: ReadParameters creates them empty and Init fills them from the
        /// configured defaults; Handle later overwrites Url with the matched host's address.
        /// </summary>
        private ConfigSettingsDefaultModel Params;
        /// <summary>
        /// Configuration used for all lookups; after a load or save it refers to the same object as
        /// Configuration.
        /// </summary>
        private ConfigModel Config;
        /// <summary>
        /// The request being served; SendRequestAsync throws when it is still null, and AddHeaders
        /// and both form-data readers take the outgoing headers and body from it.
        /// </summary>
        private HttpRequest Request;

        /// <summary>
        /// Host entry matched by the current request's host name; Handle clears it first, and its
        /// overrides are searched second in GetOverride.
        /// </summary>
        private ConfigHostModel? Host { get; set; }
        private readonly FileSystemService _fileSystemService;
        private readonly HttpClient _httpClient;
        private readonly CommandLineService _commandLineService;
        private readonly ProcessManager _processManager;
        private readonly GroupTrackingService _groupTrackingService;
        /// <summary>
        /// Client-facing host with port (for example "localhost:5000"), replaced by RemoteHost in
        /// forwarded header values only when both are non-empty.
        /// </summary>
        private string LocalHost { get; set; } = string.Empty;
        private string RemoteHost { get; set; } = string.Empty;

        /// <summary>
        /// Incoming headers that AddHeaders never copies; the keys are compared after lower-casing.
        /// Content type and length travel on the HttpContent built from the body instead.
        /// </summary>
        private static readonly string[] HeadersNotAllowedToResend = { "host", "date", "connection",
            "content-length", "server", "access-control-allow-headers",
            "access-control-allow-origin", "access-control-expose-headers",
            "vary", "transfer-encoding", "accept-encoding",
            "if-modified-since", "content-type"
        };
        /// <summary>
        /// LogProxyRequest omits the target line for these group names, so plain forwarded requests
        /// print only their "[ PROXY ] path" line.
        /// </summary>
        private static readonly string[] GroupToSkipUrl = { "PROXY", "Proxy Settings Panel" };
        /// <summary>
        /// LogProxyRequest omits the header line for these group names; together with the array
        /// above this keeps settings-panel asset requests out of the console entirely.
        /// </summary>
        private static readonly string[] GroupToSkipHeader = { "Proxy Settings Panel" };
        /// <summary>
        /// Relative path searched for upward from the current directory by FindConfigurationPaths.
        /// </summary>
        private readonly string _configFilePath = "data/configuration.yml";
        /// <summary>
        /// Its file-name part is also used when the user configuration lives in a directory given
        /// on the command line.
        /// </summary>
        private readonly string _userConfigFilePath = "data/configuration.user.yml";
        /// <summary>
        /// Requests an unencoded ("identity") upstream body.
        /// </summary>
        private static readonly Dictionary<string, string> DefaultSendingHeader = new()
        {
            { "Accept-Encoding", "identity" },
        };

        /// <summary>
        /// Loads the configuration at construction time, so a missing base file makes
        /// FindConfigurationPaths throw here. Request is still null at this point, so Init skips
        /// the request-based defaults.
        /// </summary>
        public ProxyService(FileSystemService fileSystemService, IHttpClientFactory httpClientFactory, CommandLineService commandLineService,
            ProcessManager processManager, GroupTrackingService groupTrackingService)
        {
            _fileSystemService = fileSystemService;
            // Named client "ProxyClient"; its handler settings come from where that name is
            // registered.
            _httpClient = httpClientFactory.CreateClient("ProxyClient");
            _commandLineService = commandLineService;
            _processManager = processManager;
            _groupTrackingService = groupTrackingService;

            Init(_configFilePath);
        }

        public async Task<VersionModel> GetVersion()
        {
            // The version file is read four directories above the current directory; a null read
            // result becomes an empty model.
            var versionInfo = await _fileSystemService.ReadJson<VersionModel>("../../../../version.json");
            return versionInfo ?? new VersionModel();
        }

        public async Task<VersionModel> GetLatestVersion()
        {
            // The LATEST_VERSION_URL environment variable, when set, replaces the built-in release
            // address.
            string tagUrl = Environment.GetEnvironmentVariable("LATEST_VERSION_URL") ?? "https://releases.example/release/version.json";

            var tagResponse = await _httpClient.GetAsync(tagUrl);
            var tagContents = await tagResponse.Content.ReadAsStringAsync();
            if (tagContents == null)
            {
                return new VersionModel();
            }
            // A body that yields no model gives an empty VersionModel, so callers never receive
            // null.
            return _fileSystemService.ParseJson<VersionModel>(tagContents) ?? new VersionModel();
        }

        /// <summary>
        /// Stores the given object, writes it to the user file and reloads. The reload compares the
        /// files' newest write time with the LastChange that SaveConfiguration stamped just before
        /// writing, and reads the files again when they differ. In that case the returned Config is
        /// the base-plus-user merge rather than the object passed in.
        /// </summary>
        public async Task<ConfigModel> Save(ConfigModel config)
        {
            // Ensure all groups have an ID
            EnsureGroupIds(config);

            Configuration = config;
            // Both fields must point at the passed object, because SaveConfiguration writes
            // Configuration.
            Config = config;

            await SaveConfiguration(_userConfigFilePath);
            this.LoadConfiguration(_configFilePath);
            return Config;
        }

        /// <summary>
        /// Returns the in-memory configuration without checking whether the files changed on disk.
        /// </summary>
        public ConfigModel GetConfig()
        {
            return Config;
        }

        /// <summary>
        /// Each Params field starts unset (ReadParameters), so every ternary below falls back to
        /// the configured default. For example, Params.Port 0 with a default of 8080 gives 8080.
        /// When Config.Settings.Default exists, the request values below are written into that
        /// configuration object itself.
        /// </summary>
        public void Init(string configFile)
        {
            this.LoadConfiguration(configFile);
            Params = this.ReadParameters();

            var defaults = Config.Settings.Default ?? new ConfigSettingsDefaultModel();

            // Null during the constructor call; only a later call to Init, after a request has
            // been stored, copies port, protocol and host from it.
            if (Request != null)
            {
                defaults.Port = Request.Host.Port ?? defaults.Port;
                defaults.Protocol = Request.Protocol;
                defaults.Host = Request.Host.Host;
            }

            // Booleans keep true once set and otherwise take the default; the reference fields
            // take the default only when they are null.
            Params.Cors = Params.Cors ? Params.Cors : defaults.Cors;
            Params.Host = Params.Host != null ? Params.Host : defaults.Host;
            Params.Port = Params.Port != 0 ? Params.Port : defaults.Port;
            Params.Protocol = Params.Protocol != null ? Params.Protocol : defaults.Protocol;
            Params.Url = Params.Url != null ? Params.Url : defaults.Url;
            Params.UseOverrides = Params.UseOverrides ? Params.UseOverrides : defaults.UseOverrides;
            if (!Params.Url.EndsWith("/"))
            {
                Params.Url = Params.Url + "/";
            }
        }

        /// <summary>
        /// Returns the first rule whose Match returns non-null, searching built-in panel asset
        /// rules, then host, global and enabled-group overrides. Each rule's GroupName is set just
        /// before matching, so the log line shows where the winning rule came from.
        /// </summary>
        private ConfigOverrideModel? GetOverride(string method, PathModel path)
        {
            // With ASPNETCORE_ENVIRONMENT set to "Localhost", panel assets come from the client
            // build output under src; otherwise they come from ClientApp, resolved by FindFile in
            // ApplyOverride.
            var isLocalhost = Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT") == "Localhost";
            // Rebuilt on every call; being searched first, these rules take precedence over any
            // configured rule with the same path.
            var overrides = new List<ConfigOverrideModel>()
            {
                new() { Method = "GET", Path = "~^/proxy-settings-panel/([^$]{1,}).js", Type = "FILE", Value = isLocalhost ? "./src/ClientApp/dist/browser/$1.js" : "ClientApp/$1.js",
                        Headers = [new ConfigOverrideHeaderModel("Content-Type", "text/javascript")], GroupName = "Proxy Settings Panel"
                },
                new() { Method = "GET", Path = "~^/proxy-settings-panel/([^$]{1,}).css", Type = "FILE", Value = isLocalhost ? "./src/ClientApp/dist/browser/$1.css" : "ClientApp/$1.css",
                        Headers = [new ConfigOverrideHeaderModel("Content-Type", "text/css")], GroupName = "Proxy Settings Panel"
                },
                new() { Method = "GET", Path = "~^/proxy-settings-panel/([^$]{1,}).js.map", Type = "FILE", Value = isLocalhost ? "./src/ClientApp/dist/browser/$1.js.map" : "ClientApp/$1.js.map",
                        Headers = [new ConfigOverrideHeaderModel("Content-Type", "text/plain")], GroupName = "Proxy Settings Panel"
                },
                new() { Method = "GET", Path = "~^/proxy-settings-panel/([^$]{1,}).svg", Type = "FILE", Value = isLocalhost ? "./src/ClientApp/dist/browser/$1.svg" : "ClientApp/$1.svg",
                        Headers = [new ConfigOverrideHeaderModel("Content-Type", "image/svg+xml")], GroupName = "Proxy Settings Panel"
                }
            };

            ConfigOverrideModel? match;
            foreach (var ro in overrides)
            {
                match = ro.Match(method, path);
                if (match != null)
                {
                    return match;
                }
            }

            // Host rules are labelled "Host: " plus the host address for logging.
            if (this.Host?.Overrides != null)
            {
                foreach (var ho in this.Host.Overrides)
                {
                    ho.GroupName = "Host: " + this.Host.Host;
                    match = ho.Match(method, path);
                    if (match != null)
                    {
                        return match;
                    }
                }
            }

            // Global rules are searched only when no built-in or host rule matched.
            if (this.Config.Overrides != null)
            {
                foreach (var go in this.Config.Overrides)
                {
                    go.GroupName = "Global Overrides";
                    match = go.Match(method, path);
                    if (match != null)
                    {
                        return match;
                    }
                }
            }

            if (this.Config.Groups != null)
            {
                // A group in state RelatedProcess applies while its related app runs
                var relatedGroups = this.Config.Groups.Where(g => g.State == GroupStateEnum.RelatedProcess).ToList();
                // Running apps are looked up at most once per call, and only when at least one
                // group has that state; the flag is refreshed before the Enabled filter below
                // reads the groups.
                if (relatedGroups.Count > 0)
                {
                    var apps = _processManager.GetRunningApps(this.Config.Apps);
                    foreach (var group in relatedGroups)
                    {
                        group.RelatedProcessRunning = _groupTrackingService.ShouldGroupBeActive(group, apps);
                    }
                }

                foreach (var group in this.Config.Groups.Where(g => g.Enabled))
                {
                    foreach (var ro in group.Overrides)
                    {
                        // Groups without a Name are labelled by their Id.
                        ro.GroupName = group.Name ?? group.Id;
                        match = ro.Match(method, path);
                        if (match != null)
                        {
                            return match;
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Returns the first host whose Match accepts the domain, in list order; an empty list or
        /// no match gives null.
        /// </summary>
        public ConfigHostModel? GetCurrentHost(IEnumerable<ConfigHostModel> hosts, string domain)
        {
            ConfigHostModel? match;
            foreach (var host in hosts)
            {
                match = host.Match(domain);
                if (match != null)
                {
                    return match;
                }
            }
            return null;
        }

        /// <summary>
        /// Resets the per-request fields, matches a host, adds CORS headers, and then either
        /// returns an override result or forwards the request. Forwarding rewrites local host names
        /// into the remote one and prefixes Params.Url.
        /// </summary>
        public async Task<ProxyResponse> Handle(HttpRequest request)
        {
            Request = request;
            Host = null;
            LocalHost = string.Empty;
            RemoteHost = string.Empty;

            var response = new ProxyResponse(null, null)
            {
                LocalHost = LocalHost = Request.Host.Value,
            };

            // Matching uses the host name without the port.
            Host = this.GetCurrentHost(Config.Settings.Hosts, Request.Host.Host);
            if (Host != null)
            {
                // Forwarded URLs use the matched host's address as their prefix.
                Params.Url = Host.Host;
                response.RemoteHost = Host.Host.Replace("https://", "").Replace("http://", "");
                if (response.RemoteHost.EndsWith("/"))
                {
                    response.RemoteHost = response.RemoteHost[..^1];
                }

                RemoteHost = response.RemoteHost;
            }

            // Wildcard CORS headers go on the outer response, and Merge keeps them alongside the
            // override or upstream headers.
            if (Params.Cors)
            {
                response.AddHeader("Access-Control-Allow-Origin", "*")
                    .AddHeader("Access-Control-Allow-Headers", "*");
            }

            var method = request.Method;
            var path = new PathModel(request.Path, request.Query);

            // With UseOverrides off, every request is forwarded and no rule is consulted.
            if (Params.UseOverrides)
            {
                var theOverride = GetOverride(method, path);
                if (theOverride != null)
                {
                    // The path is registered with the watcher as locally served before the
                    // override result is built.
                    FileContentChangeWatcher.RegisterUrl(path.ToString(), isLocal: true);
                    response.Merge(await ApplyOverride(theOverride, path));

                    this.LogProxyRequest(path.ToString(), theOverride);

                    return response;
                }
            }

            // Reached when overrides are off or no rule matched; the path is registered as remote.
            FileContentChangeWatcher.RegisterUrl(path.ToString(), isLocal: false);

            var url = path;

            // Params.Url ends with "/", so the leading slash is dropped to avoid "//" after
            // concatenation.
            if (url.StartsWith("/"))
            {
                url.Url = url.Url[1..];
            }

            if (response.LocalHost != null && response.RemoteHost != null)
            {
                if (url.Url.Contains(response.LocalHost))
                {
                    url.Url = url.Url.Replace(response.LocalHost, response.RemoteHost);
                }

                // The rebuilt collection replaces the original only when some value changed; it
                // drops null values, while unchanged requests keep their original query untouched.
                var newQueryParams = new Dictionary<string, StringValues>();
                bool hasChanged = false;
                if (url.QueryParams != null)
                {
                    foreach (var qp in url.QueryParams)
                    {
                        var items = new List<string>();
                        foreach (var qpv in qp.Value)
                        {
                            if (qpv != null && response.LocalHost != null && response.RemoteHost != null)
                            {
                                string? newValue = qpv;
                                if (qpv.Contains(response.LocalHost))
                                {
                                    hasChanged = true;
                                    newValue = newValue.Replace(response.LocalHost, response.RemoteHost);
                                }
                                if (newValue != null)
                                {
                                    items.Add(newValue);
                                }
                            }
                        }
                        newQueryParams.Add(qp.Key, items.ToArray());
                    }
                }
                if (hasChanged)
                {
                    url.QueryParams = new QueryCollection(newQueryParams);
                }
            }

            url.Url = this.Params.Url + url.Url;

            response.Merge(await MakeRealRequest(url));
            // The log pairs the incoming path with the forwarded URL under the PROXY label.
            this.LogProxyRequest(path.ToString(), url.ToString(), false);

            return response;
        }

        public void AddHeaders(HttpRequestHeaders requestHeaders, Dictionary<string, StringValues> headers)
        {
            foreach (var header in Request.Headers)
            {
                if (!HeadersNotAllowedToResend.Contains(header.Key.ToLower())
                    && !header.Key.StartsWith(":"))
                {
                    var newValue = new List<string>();
                    foreach (var v in header.Value)
                    {
                        var n = v;
                        if (n != null)
                        {
                            if (!string.IsNullOrEmpty(LocalHost) && !string.IsNullOrEmpty(RemoteHost))
                            {
                                n = n.Replace(LocalHost, RemoteHost);
                            }
                            newValue.Add(n);
                        }
                    }
                    try
                    {
                        // Several values are joined with "; ". A header that HttpRequestHeaders
                        // refuses makes Add throw, and the empty catch drops that header instead
                        // of failing the request.
                        requestHeaders.Add(header.Key, string.Join("; ", newValue));
                    }
                    catch (Exception) { }
                }
            }
        }

        /// <summary>
        /// Builds the outgoing body for non-multipart requests. It returns null with no
        /// Content-Type, a raw stream for unknown types, and a UTF-8 string for form-urlencoded or
        /// JSON. Parameters after ";" are cut, so "application/json; charset=utf-8" becomes
        /// "application/json" and StringContent adds its own charset.
        /// </summary>
        public async Task<HttpContent?> GetStringFormData()
        {
            var contentType = Request?.ContentType ?? string.Empty;
            if (!contentType.Contains("application/x-www-form-urlencoded") && !contentType.Contains("application/json"))
            {
                if (string.IsNullOrEmpty(contentType))
                {
                    return null;
                }
                // Any other body (text, XML, binary) goes on as it came, with its own Content-Type
                var rawContent = new StreamContent(Request!.Body);
                rawContent.Headers.TryAddWithoutValidation("Content-Type", contentType);
                rawContent.Headers.ContentLength = Request.ContentLength;
                return rawContent;
            }
            // Reads the body to its end and disposes the reader, which also disposes Request.Body,
            // so the body can be taken only once per request.
            using var reader = new StreamReader(Request!.Body, Encoding.UTF8);
            var body = await reader.ReadToEndAsync();
            if (body != null)
            {

                var index = contentType.IndexOf(";");
                if (index != -1)
                {
                    contentType = contentType[..index];
                }

                if (string.IsNullOrWhiteSpace(contentType))
                {
                    contentType = "application/x-www-form-urlencoded";
                }

                return new StringContent(body, Encoding.UTF8, contentType);
            }
            return null;
        }

        /// <summary>
        /// Rebuilds a multipart/form-data body for the upstream: every text value becomes its own
        /// part under the field name, and every non-empty file is streamed with its name, file name
        /// and content type. Other content types return null so the caller falls back to
        /// GetStringFormData.
        /// </summary>
        public HttpContent? GetFileFormData()
        {
            var contentType = Request?.ContentType ?? string.Empty;
            if (!contentType.Contains("multipart/form-data"))
            {
                return null;
            }
            // Reading Request.Form makes ASP.NET Core read and parse the incoming body.
            if (Request?.Form?.Files != null)
            {
                // The new content gets its own boundary, so the original multipart framing is not
                // reused.
                var multipartContent = new MultipartFormDataContent();
                foreach (var field in Request.Form)
                {
                    foreach (var fieldValue in field.Value)
                    {
                        multipartContent.Add(new StringContent(fieldValue ?? string.Empty), field.Key);
                    }
                }
                foreach (var file in Request.Form.Files)
                {
                    if (file.Length > 0)
                    {
                        var fileStream = file.OpenReadStream();
                        var streamContent = new StreamContent(fileStream);
                        streamContent.Headers.ContentType = new MediaTypeHeaderValue(file.ContentType);
                        multipartContent.Add(streamContent, file.Name, file.FileName);
                    }
                }
                return multipartContent;
            }

            return null;
        }

        /// <summary>
        /// Builds and sends the upstream request, attaching a body only for POST, PUT and PATCH. It
        /// copies the allowed headers, optionally prints both header sets, and returns the whole
        /// reply as bytes with its status and headers.
        /// </summary>
        public async Task<ProxyResponse> SendRequestAsync(string url, HttpMethod method)
        {
            if (Request == null)
            { throw new Exception(); }
            var request = new HttpRequestMessage(method, url);

            if (method == HttpMethod.Post || method == HttpMethod.Put || method == HttpMethod.Patch)
            {
                // Multipart is tried first; otherwise GetStringFormData would forward a multipart
                // body as a raw stream with its original Content-Type.
                HttpContent? postDataContent = GetFileFormData();
                if (postDataContent == null)
                {
                    postDataContent = await GetStringFormData();
                }

                if (postDataContent != null)
                {
                    request.Content = postDataContent;
                }
            }

            // The header copy comes from the stored Request.
            this.AddHeaders(request.Headers, new Dictionary<string, StringValues>(Request.Headers));

            // With ShowHeadersInConsole on, request headers and content headers are printed
            // separately because HttpRequestMessage keeps them in two collections.
            if (Config.ShowHeadersInConsole)
            {
                Console.WriteLine($"\n-------------- REQUEST HEADERS [{method}] {url} --------------");
                foreach (var header in request.Headers)
                {
                    Console.WriteLine($"{header.Key}: {string.Join(", ", header.Value)}");
                }
                if (request.Content?.Headers != null)
                {
                    foreach (var header in request.Content.Headers)
                    {
                        Console.WriteLine($"{header.Key}: {string.Join(", ", header.Value)}");
                    }
                }
                Console.WriteLine($"------------------------------------------\n");
            }


            HttpResponseMessage? httpResponse = null;
            try
            {
                httpResponse = await _httpClient.SendAsync(request);
            }
            catch (HttpRequestException e)
            {
                // The text between the first "(" and the following ")" is taken as host and port,
                // for example "localhost:4300" from "Connection refused (localhost:4300)". Two
                // known local ports map to app names; any other address is reported as it is.
                if (e.Message.StartsWith("Connection refused"))
                {
                    int startIndex = e.Message.IndexOf("(") + 1;
                    int endIndex = e.Message.IndexOf(")", startIndex);
                    var foundHost = e.Message[startIndex..endIndex];
                    string appName = foundHost switch
                    {
                        "localhost:4300" => "galvitec-ui",
                        "localhost:3001" => "galvitec-project-assistant",
                        _ => foundHost
                    };
                    throw new Exception("App " + appName + " not working");
                }
                throw;
            }

            if (Config.ShowHeadersInConsole)
            {
                Console.WriteLine($"\n-------------- RESPONSE HEADERS [{(int)httpResponse!.StatusCode}] {url} --------------");
                foreach (var header in httpResponse.Headers)
                {
                    Console.WriteLine($"{header.Key}: {string.Join(", ", header.Value)}");
                }
                foreach (var header in httpResponse.Content.Headers)
                {
                    Console.WriteLine($"{header.Key}: {string.Join(", ", header.Value)}");
                }
                Console.WriteLine($"------------------------------------------\n");
            }

            // The full upstream body is buffered before the response is built.
            var content = await httpResponse.Content.ReadAsByteArrayAsync();
            var response = new ProxyResponse(content, statusCode: (int)httpResponse.StatusCode)
            {
                IsFile = true,
            };
            // Content headers (type, length and the like) are copied first, then the general
            // response headers.
            foreach (var header in httpResponse.Content.Headers)
            {
                response.AddHeader(header.Key, header.Value.ToArray());
            }
            // ProxyResult writes the body whole, with its Content-Length
            httpResponse.Headers.Remove("Transfer-Encoding");
            foreach (var header in httpResponse.Headers)
            {
                response.AddHeader(header.Key, header.Value.ToArray());
            }

            return response;
        }

        public async Task<ProxyResponse> MakeRealRequest(string url)
        {
            return await MakeRealRequest(new PathModel(url));
        }

        public async Task<ProxyResponse> MakeRealRequest(PathModel url)
        {
            return await SendRequestAsync(url.ToString(), Request.Method.ToHttpMethod());
        }

        /// <summary>
        /// Forwards the request to an explicit absolute URL with wildcard CORS, bypassing host
        /// matching and overrides. An HTML reply has its root-relative links rewritten to go
        /// through a "/scheme/port/" prefix.
        /// </summary>
        public async Task<ProxyResponse> ProxyToUrl(HttpRequest request, string targetUrl)
        {
            Request = request;

            // Params is only read here if null; the constructor already sets it through Init.
            if (Params == null)
            {
                Params = this.ReadParameters();
            }

            var response = new ProxyResponse(null, null)
            {
                LocalHost = request.Host.Value,
            };

            // Add CORS headers
            response.AddHeader("Access-Control-Allow-Origin", "*")
                .AddHeader("Access-Control-Allow-Headers", "*");

            try
            {
                var proxyResponse = await SendRequestAsync(targetUrl, request.Method.ToHttpMethod());
                response.Merge(proxyResponse);

                // Check if response is HTML and needs URL rewriting
                if (this.IsHtmlContent(proxyResponse) && !string.IsNullOrEmpty(proxyResponse.GetContent()))
                {
                    var htmlContent = proxyResponse.GetContent()!;
                    var rewrittenHtml = this.RewriteHtmlForProxy(htmlContent, request, targetUrl);
                    response.SetContent(rewrittenHtml);
                }
            }
            catch (HttpRequestException e)
            {
                if (e.Message.StartsWith("Connection refused"))
                {
                    // A refused connection is reported with the target URL so the caller can tell
                    // which app is down.
                    throw new Exception($"Application on {targetUrl} is not running");
                }
                throw;
            }

            return response;
        }

        /// <summary>
        /// Finds the Content-Type header by case-insensitive key; when none exists, FirstOrDefault
        /// yields a default pair whose Key is null, which the check below treats as not HTML.
        /// </summary>
        private bool IsHtmlContent(ProxyResponse response)
        {
            if (response.Headers == null)
                return false;

            var contentTypeHeader = response.Headers.FirstOrDefault(h =>
                h.Key.Equals("Content-Type", StringComparison.OrdinalIgnoreCase));

            if (contentTypeHeader.Key == null)
                return false;

            var contentType = contentTypeHeader.Value.FirstOrDefault();
            return contentType?.Contains("text/html") == true;
        }

        private string RewriteHtmlForProxy(string html, HttpRequest request, string targetUrl)
        {
            var targetUri = new Uri(targetUrl);
            var port = targetUri.Port;
            var scheme = targetUri.Scheme;

            // Base path for this target
            var basePath = $"/{scheme}/{port}/";

            // Replace src="/path" and href="/path" with /scheme/port/path
            html = html.Replace("src=\"/", $"src=\"{basePath}");
            html = html.Replace("href=\"/", $"href=\"{basePath}");
            html = html.Replace("src='/", $"src='{basePath}");
            html = html.Replace("href='/", $"href='{basePath}");

            // Also add a base tag to help with any remaining relative URLs
            var baseTag = $"<base href=\"{basePath}\">";
            // Only the lowercase forms "<head>" or "<head " are recognised; without either, no
            // base tag is added.
            if (html.Contains("<head>"))
            {
                html = html.Replace("<head>", $"<head>\n  {baseTag}");
            }
            else if (html.Contains("<head "))
            {
                // Handle <head with attributes
                var headStart = html.IndexOf("<head ");
                // For a head tag with attributes, the base tag goes right after the first ">"
                // following "<head ".
                var headEnd = html.IndexOf(">", headStart);
                if (headEnd != -1)
                {
                    html = html.Insert(headEnd + 1, $"\n  {baseTag}");
                }
            }

            return html;
        }

        /// <summary>
        /// Finds both files, compares their newest write time with the cached LastChange, and
        /// re-reads only when they differ. After merging, it assigns missing group ids, checks id
        /// uniqueness and stamps the file time.
        /// </summary>
        private void LoadConfiguration(string configFile)
        {
            // Find both configuration files
            var (baseConfigFile, userConfigFile) = FindConfigurationPaths(configFile);

            // Get the last modification date from both files
            var baseFileModDate = File.GetLastWriteTimeUtc(baseConfigFile);
            // A missing user file counts as DateTime.MinValue, so the base file's time decides.
            var userFileModDate = File.Exists(userConfigFile) ? File.GetLastWriteTimeUtc(userConfigFile) : DateTime.MinValue;
            var lastModDate = baseFileModDate > userFileModDate ? baseFileModDate : userFileModDate;

            if (this.Configuration != null)
            {
                if (this.Configuration.LastChange == lastModDate)
                {
                    this.Config = this.Configuration;
                    return;
                }
            }

            // Read base configuration
            var yamlBaseConfig = _fileSystemService.ReadYaml<ConfigModel>(baseConfigFile).GetAwaiter().GetResult();

            // Read user configuration if exists
            ConfigModel? yamlUserConfig = null;
            if (File.Exists(userConfigFile))
            {
                yamlUserConfig = _fileSystemService.ReadYaml<ConfigModel>(userConfigFile).GetAwaiter().GetResult();
            }

            // Merge configurations if both exist
            this.Config = MergeConfigurations(yamlBaseConfig, yamlUserConfig);

            // Ensure all groups have an ID
            this.EnsureGroupIds(this.Config);

            // Validate unique IDs
            this.ValidateUniqueIds(this.Config);

            // Stamping the file time, not the current time, lets the next call return the cache
            // while neither file has changed.
            this.Config.LastChange = lastModDate;
            this.Configuration = this.Config;
        }

        /// <summary>
        /// Values from the user file win item by item, and boolean flags are ORed. A flag that is
        /// true in the base file therefore stays true even when the user file sets it false.
        /// </summary>
        private ConfigModel MergeConfigurations(ConfigModel baseConfig, ConfigModel? userConfig)
        {
            if (userConfig == null)
            {
                return baseConfig;
            }

            var mergedConfig = new ConfigModel
            {
                ShowHeadersInConsole = userConfig.ShowHeadersInConsole || baseConfig.ShowHeadersInConsole,
                LastChange = baseConfig.LastChange
            };

            // Merge Settings
            mergedConfig.Settings = this.MergeSettings(baseConfig.Settings, userConfig.Settings);

            // Merge Overrides
            mergedConfig.Overrides = this.MergeOverrides(baseConfig.Overrides, userConfig.Overrides);

            // Merge Groups
            mergedConfig.Groups = this.MergeGroups(baseConfig.Groups, userConfig.Groups);

            // Merge Apps
            mergedConfig.Apps = this.MergeApps(baseConfig.Apps, userConfig.Apps);

            return mergedConfig;
        }

        /// <summary>
        /// With user settings present, hosts are replaced as a whole list whenever the user list
        /// has any entry, while defaults are merged field by field.
        /// </summary>
        private ConfigSettingsModel MergeSettings(ConfigSettingsModel? baseSettings, ConfigSettingsModel? userSettings)
        {
            if (userSettings == null)
            {
                return baseSettings;
            }

            var mergedSettings = new ConfigSettingsModel
            {
                Default = this.MergeDefaultSettings(baseSettings.Default, userSettings.Default),
                Hosts = userSettings.Hosts?.Any() == true ? userSettings.Hosts : baseSettings.Hosts
            };

            return mergedSettings;
        }

        /// <summary>
        /// Each user field wins only when set: Port 0, an empty string or false falls back to the
        /// base value. For example, user Port 0 and base 8080 give 8080.
        /// </summary>
        private ConfigSettingsDefaultModel MergeDefaultSettings(ConfigSettingsDefaultModel? baseDefault, ConfigSettingsDefaultModel? userDefault)
        {
            if (userDefault == null)
            {
                return baseDefault;
            }

            return new ConfigSettingsDefaultModel
            {
                Port = userDefault.Port != 0 ? userDefault.Port : baseDefault.Port,
                Url = !string.IsNullOrEmpty(userDefault.Url) ? userDefault.Url : baseDefault.Url,
                UseOverrides = userDefault.UseOverrides || baseDefault.UseOverrides,
                Protocol = !string.IsNullOrEmpty(userDefault.Protocol) ? userDefault.Protocol : baseDefault.Protocol,
                Host = !string.IsNullOrEmpty(userDefault.Host) ? userDefault.Host : baseDefault.Host,
                Cors = userDefault.Cors || baseDefault.Cors
            };
        }

        /// <summary>
        /// Merges by Id: a user override with an existing Id replaces that entry in place, and one
        /// with a new Id is appended. For example, base [a,b] and user [b',c] give [a,b',c].
        /// </summary>
        private IEnumerable<ConfigOverrideModel> MergeOverrides(IEnumerable<ConfigOverrideModel>? baseOverrides, IEnumerable<ConfigOverrideModel>? userOverrides)
        {
            if (userOverrides == null || !userOverrides.Any())
            {
                return baseOverrides;
            }

            var mergedOverrides = new List<ConfigOverrideModel>(baseOverrides);

            foreach (var userOverride in userOverrides)
            {
                var existingIndex = mergedOverrides.FindIndex(o => o.Id == userOverride.Id);
                if (existingIndex >= 0)
                {
                    // Replace existing override with user version
                    mergedOverrides[existingIndex] = userOverride;
                }
                else
                {
                    // Add new override
                    mergedOverrides.Add(userOverride);
                }
            }

            return mergedOverrides;
        }

        /// <summary>
        /// Groups with the same Id take Name and Icon from the user unless empty, and always take
        /// State and RelatedApp from the user. Their overrides are merged by Id with
        /// MergeOverrides, and new groups are appended.
        /// </summary>
        private IEnumerable<ConfigGroupModel> MergeGroups(IEnumerable<ConfigGroupModel>? baseGroups, IEnumerable<ConfigGroupModel>? userGroups)
        {
            if (userGroups == null || !userGroups.Any())
            {
                return baseGroups;
            }

            var mergedGroups = new List<ConfigGroupModel>(baseGroups);

            foreach (var userGroup in userGroups)
            {
                var existingIndex = mergedGroups.FindIndex(g => g.Id == userGroup.Id);
                if (existingIndex >= 0)
                {
                    // Merge group properties
                    var existingGroup = mergedGroups[existingIndex];
                    mergedGroups[existingIndex] = new ConfigGroupModel
                    {
                        Id = userGroup.Id,
                        Name = !string.IsNullOrEmpty(userGroup.Name) ? userGroup.Name : existingGroup.Name,
                        Icon = !string.IsNullOrEmpty(userGroup.Icon) ? userGroup.Icon : existingGroup.Icon,
                        State = userGroup.State,
                        RelatedApp = userGroup.RelatedApp,
                        Overrides = this.MergeOverrides(existingGroup.Overrides, userGroup.Overrides)
                    };
                }
                else
                {
                    // Add new group
                    mergedGroups.Add(userGroup);
                }
            }

            return mergedGroups;
        }

        /// <summary>
        /// Apps with the same Id are replaced as a whole by the user version; new ones are
        /// appended.
        /// </summary>
        private IEnumerable<ConfigAppModel> MergeApps(IEnumerable<ConfigAppModel>? baseApps, IEnumerable<ConfigAppModel>? userApps)
        {
            if (userApps == null || !userApps.Any())
            {
                return baseApps;
            }

            var mergedApps = new List<ConfigAppModel>(baseApps);

            foreach (var userApp in userApps)
            {
                var existingIndex = mergedApps.FindIndex(a => a.Id == userApp.Id);
                if (existingIndex >= 0)
                {
                    // Replace existing app with user version
                    mergedApps[existingIndex] = userApp;
                }
                else
                {
                    // Add new app
                    mergedApps.Add(userApp);
                }
            }

            return mergedApps;
        }

        /// <summary>
        /// Chooses the target file, converts HEADER data entries into headers, stamps LastChange
        /// with the current UTC time and writes Configuration. The whole object given to Save is
        /// written, so the user file then holds a full configuration that the next merge applies
        /// item by item.
        /// </summary>
        private async Task<ConfigModel> SaveConfiguration(string configFile)
        {
            string? fileName;

            // Always save to user config file
            if (configFile == _userConfigFilePath)
            {
                var userConfigDir = _commandLineService.GetUserConfigDirectory();

                if (!string.IsNullOrEmpty(userConfigDir))
                {
                    // Use custom user config directory
                    Directory.CreateDirectory(userConfigDir);
                    // With a command-line directory, the file is named "configuration.user.yml"
                    // inside it, and the directory is created first.
                    fileName = Path.Combine(userConfigDir, Path.GetFileName(_userConfigFilePath));
                }
                else
                {
                    // Use default location (next to app)
                    var baseConfigFile = this.FindConfigurationPath(_configFilePath);
                    if (baseConfigFile == null)
                    {
                        throw new Exception("Cannot find base configuration file to determine user config location");
                    }

                    var baseDir = Path.GetDirectoryName(baseConfigFile);
                    if (baseDir == null)
                    {
                        throw new Exception("Cannot determine directory of base configuration file");
                    }

                    // Gives the same path FindConfigurationPaths uses by default, because both
                    // resolve to the "data" folder next to the base file.
                    fileName = Path.Combine(baseDir, Path.GetFileName(_userConfigFilePath));
                }
            }
            else
            {
                // Save to the specified config file
                fileName = this.FindConfigurationPath(configFile);
                if (fileName == null)
                {
                    throw new Exception($"Cannot find configuration file: {configFile}");
                }
            }

            // Update headers in configuration
            this.UpdateHeadersInConfiguration();

            Configuration.LastChange = DateTime.UtcNow;

            await _fileSystemService.WriteYaml(fileName, Configuration, checkExists: false);

            return Configuration;
        }

        /// <summary>
        /// Walks up from the current directory until "data/configuration.yml" exists under it,
        /// throwing at the root. For example, from /a/b/c it tries /a/b/c/data, /a/b/data and then
        /// /a/data. The user file goes in the command-line directory or beside the base file.
        /// </summary>
        private (string baseConfigFile, string userConfigFile) FindConfigurationPaths(string configFile)
        {
            // Check for custom user config directory first
            var userConfigDir = _commandLineService.GetUserConfigDirectory();

            // Find the base configuration file
            var executingPath = Directory.GetCurrentDirectory();
            var fileName = Path.Combine(executingPath, configFile);
            while (!File.Exists(fileName))
            {
                executingPath = Path.GetDirectoryName(executingPath);
                if (executingPath == null)
                {
                    throw new Exception($"Configuration file {configFile} not found");
                }
                fileName = Path.Combine(executingPath, configFile);
            }
            var baseConfigFile = fileName;

            // Determine where to look for user config
            string userConfigFile;
            if (!string.IsNullOrEmpty(userConfigDir))
            {
                // Use custom user config directory from command line
                userConfigFile = Path.Combine(userConfigDir, Path.GetFileName(_userConfigFilePath));
            }
            else
            {
                // Use default location next to app
                userConfigFile = Path.Combine(executingPath, this._userConfigFilePath);
            }

            return (baseConfigFile, userConfigFile);
        }

        /// <summary>
        /// Returns the base file path; the search itself throws when nothing is found.
        /// </summary>
        private string? FindConfigurationPath(string configFileName)
        {
            var (baseConfigFile, _) = FindConfigurationPaths(configFileName);
            return File.Exists(baseConfigFile) ? baseConfigFile : null;
        }

        /// <summary>
        /// Gives every group with a null or empty Id a new GUID, changing the groups in place;
        /// config.Groups must not be null.
        /// </summary>
        private void EnsureGroupIds(ConfigModel config)
        {
            foreach (var group in config.Groups)
            {
                if (string.IsNullOrEmpty(group.Id))
                {
                    group.Id = Guid.NewGuid().ToString();
                }
            }
        }

        /// <summary>
        /// Throws on the first duplicate, so LoadConfiguration fails before the cache is replaced.
        /// Group, app and global override ids must be unique across the whole file, override ids
        /// only within their group, and launcher ids only within their app. The comparison is
        /// ordinal and case-sensitive.
        /// </summary>
        private void ValidateUniqueIds(ConfigModel config)
        {
            // Validate group IDs
            var groupIds = new HashSet<string>();
            foreach (var group in config.Groups)
            {
                if (!groupIds.Add(group.Id))
                {
                    throw new Exception($"Duplicate group ID found: {group.Id}");
                }

                // Validate override IDs within group
                var overrideIds = new HashSet<string>();
                foreach (var ovr in group.Overrides)
                {
                    if (!overrideIds.Add(ovr.Id))
                    {
                        throw new Exception($"Duplicate override ID found in group '{group.Name}': {ovr.Id}");
                    }
                }
            }

            // Validate app IDs
            var appIds = new HashSet<string>();
            foreach (var app in config.Apps)
            {
                if (!appIds.Add(app.Id))
                {
                    throw new Exception($"Duplicate app ID found: {app.Id}");
                }

                // Validate launcher IDs within app
                var launcherIds = new HashSet<string>();
                foreach (var launcher in app.Launchers)
                {
                    if (!launcherIds.Add(launcher.Id))
                    {
                        throw new Exception($"Duplicate launcher ID found in app '{app.Name}': {launcher.Id}");
                    }
                }
            }

            // Validate global override IDs
            var globalOverrideIds = new HashSet<string>();
            foreach (var ovr in config.Overrides)
            {
                if (!globalOverrideIds.Add(ovr.Id))
                {
                    throw new Exception($"Duplicate global override ID found: {ovr.Id}");
                }
            }
        }

        /// <summary>
        /// Converts HEADER data entries into header entries for global, host and group overrides,
        /// and drops blank host domains. The override sequences assigned here are lazy and run when
        /// the configuration is enumerated during writing.
        /// </summary>
        private void UpdateHeadersInConfiguration()
        {
            this.Configuration.Overrides = UpdateHeadersInOverrideConfiguration(this.Configuration.Overrides);

            var newHosts = new List<ConfigHostModel>();
            foreach (var host in this.Configuration.Settings.Hosts)
            {
                // Domains with null, empty or whitespace-only text are removed from the saved
                // host.
                host.Domains = host.Domains.Where(d => !string.IsNullOrWhiteSpace(d));
                if (host.Overrides != null)
                {
                    host.Overrides = UpdateHeadersInOverrideConfiguration(host.Overrides);
                }

                newHosts.Add(host);
            }
            this.Configuration.Settings.Hosts = newHosts;

            // Update headers in groups
            var newGroups = new List<ConfigGroupModel>();
            foreach (var group in this.Configuration.Groups)
            {
                if (group.Overrides != null)
                {
                    group.Overrides = UpdateHeadersInOverrideConfiguration(group.Overrides);
                }
                newGroups.Add(group);
            }
            this.Configuration.Groups = newGroups;
        }

        /// <summary>
        /// Lazy iterator that changes each override as it is enumerated. A data entry whose type
        /// equals "HEADER" in any case and whose value is "X-Env: dev" becomes header ("X-Env",
        /// "dev"), and one without a colon is dropped. A second pass finds no HEADER entries left,
        /// so headers are not added twice.
        /// </summary>
        private IEnumerable<ConfigOverrideModel> UpdateHeadersInOverrideConfiguration(IEnumerable<ConfigOverrideModel> overrides)
        {
            foreach (var ovr in overrides)
            {
                List<ConfigOverrideDataModel> newData = [];
                List<ConfigOverrideHeaderModel> newHeaders = [];

                if (ovr.Headers != null)
                {
                    foreach (var header in ovr.Headers)
                    {
                        newHeaders.Add(header);
                    }
                }

                if (ovr.Data != null)
                {
                    foreach (var data in ovr.Data)
                    {
                        if (data.Type.Equals("HEADER", StringComparison.CurrentCultureIgnoreCase))
                        {
                            var index = data.Value.IndexOf(":");
                            if (index != -1)
                            {
                                string headerName = data.Value[..index].Trim();
                                string headerValue = data.Value[(index + 1)..].Trim();
                                newHeaders.Add(new ConfigOverrideHeaderModel(headerName, headerValue));
                            }
                        }
                        else
                        {
                            newData.Add(data);
                        }
                    }
                }
                ovr.Headers = newHeaders;
                ovr.Data = newData;
                yield return ovr;
            }
        }

        /// <summary>
        /// Every field starts unset so that Init's fallbacks choose the configured defaults.
        /// </summary>
        private ConfigSettingsDefaultModel ReadParameters()
        {
            // Nothing set yet: Init takes each value from the configured defaults
            return new ConfigSettingsDefaultModel { Port = 0, Url = null!, UseOverrides = false, Protocol = null!, Host = null!, Cors = false };
        }

        /// <summary>
        /// Requires SOURCE_ROOT even when the value has no placeholder. For example,
        /// "${SOURCE_ROOT}/mock/a.json" with SOURCE_ROOT "/src" gives "/src/mock/a.json".
        /// </summary>
        public static string GetCurrentValue(string value)
        {
            var sourceRootPath = Environment.GetEnvironmentVariable("SOURCE_ROOT");
            if (string.IsNullOrEmpty(sourceRootPath))
            {
                throw new EnvironmentVariableNotSetException("SOURCE_ROOT");
            }
            // Custom variables
            value = value.Replace("${SOURCE_ROOT}", sourceRootPath);
            return value;
        }

        /// <summary>
        /// Builds the response for a matched rule by its Type: INJECT splices text into the
        /// forwarded page, FILE reads a file, MERGE combines several sources, CONTENT returns
        /// inline text, and URL forwards elsewhere. HEADER data entries and the configured Headers
        /// are added to whichever result is produced.
        /// </summary>
        public async Task<ProxyResponse> ApplyOverride(ConfigOverrideModel theOverride, PathModel requestedPath)
        {
            ProxyResponse? result = new(null, null);
            List<byte[]>? contents = null;

            byte[]? content = null;
            string? filePath = null;
            // Resolved before the switch, so any override type fails when SOURCE_ROOT is not set.
            string? value = GetCurrentValue(theOverride.Value);

            switch (theOverride.Type)
            {
                case "INJECT":
                    var targetUrl = requestedPath.ToString();
                    if (Params.Url.EndsWith("/"))
                    {
                        // Remove leading slash if host ends with '/'
                        targetUrl = targetUrl[1..];
                    }
                    targetUrl = Params.Url + targetUrl;
                    result = await MakeRealRequest(targetUrl);
                    // Each data entry reads the current content, so several injections stack in
                    // list order.
                    foreach (var overrideData in theOverride.Data)
                    {
                        var newValue = string.Empty;
                        var originalContent = string.Empty;
                        string tmpOriginalContent;
                        int startIndex = -1;

                        switch (overrideData.Type)
                        {
                            // Places the value before the whole content.
                            case "start":
                                originalContent = result.GetContent();
                                break;

                            case "head-start":
                                tmpOriginalContent = result.GetContent()!;
                                startIndex = IndexOfAny(tmpOriginalContent, ["<head>", "<head ", "<head\n"]);
                                originalContent = tmpOriginalContent;
                                // When no head tag is found, the whole content is kept as the tail
                                // and the value is placed before it.
                                if (startIndex == -1)
                                {
                                    break;
                                }

                                // Moves past the closing ">" so tag attributes stay intact. For
                                // example, "<head lang=en>" splits after its ">" and the value
                                // follows it.
                                startIndex = tmpOriginalContent.IndexOf(">", startIndex);
                                if (startIndex == -1)
                                {
                                    break;
                                }
                                startIndex++;

                                newValue = tmpOriginalContent[..startIndex];
                                originalContent = tmpOriginalContent[startIndex..];
                                break;
                            // Splits just before "</head>", so for "<head></head>" the value lands
                            // between the two tags.
                            case "head-end":
                                tmpOriginalContent = result.GetContent()!;
                                startIndex = IndexOfAny(tmpOriginalContent, ["</head>"]);
                                originalContent = tmpOriginalContent;
                                if (startIndex == -1)
                                {
                                    break;
                                }

                                newValue = tmpOriginalContent[..startIndex];
                                originalContent = tmpOriginalContent[startIndex..];
                                break;

                            case "body-start":
                                tmpOriginalContent = result.GetContent()!;
                                startIndex = IndexOfAny(tmpOriginalContent, ["<body>", "<body ", "<body\n"]);
                                originalContent = tmpOriginalContent;
                                if (startIndex == -1)
                                {
                                    break;
                                }

                                startIndex = tmpOriginalContent.IndexOf(">", startIndex);
                                if (startIndex == -1)
                                {
                                    break;
                                }
                                startIndex++;

                                newValue = tmpOriginalContent[..startIndex];
                                originalContent = tmpOriginalContent[startIndex..];
                                break;
                            case "body-end":
                                tmpOriginalContent = result.GetContent()!;
                                startIndex = IndexOfAny(tmpOriginalContent, ["</body>"]);
                                originalContent = tmpOriginalContent;
                                if (startIndex == -1)
                                {
                                    break;
                                }

                                newValue = tmpOriginalContent[..startIndex];
                                originalContent = tmpOriginalContent[startIndex..];
                                break;

                            // Places the value after the whole content.
                            case "end":
                                newValue = result.GetContent();
                                break;

                            // Added as a header after the loop
                            case "HEADER":
                                continue;
                        }
                        // For a type not listed above, both parts stay empty and the content
                        // becomes the data value alone.
                        result.SetContent(newValue + overrideData.Value + originalContent);
                    }
                    break;
                // The path is resolved by FindFile from the current directory; when nothing is
                // found, the result keeps empty content but still gets the configured headers.
                case "FILE":
                    var rootPath = Directory.GetCurrentDirectory();
                    filePath = _fileSystemService.FindFile(rootPath, value);
                    if (filePath != null)
                    {
                        content = await _fileSystemService.ReadFileByBytes(filePath);
                    }

                    if (content != null)
                    {
                        result.Content = content;
                    }
                    break;
                // Collects byte parts in data order and joins them according to the override's
                // Value ("JSON" or "TEXT"). URL parts count only on status 200, FILE parts are
                // skipped when missing, and CONTENT parts are taken as UTF-8 text.
                case "MERGE":
                    contents = [];
                    foreach (var data in theOverride.Data)
                    {
                        switch (data.Type)
                        {
                            case "URL":
                                value = GetCurrentValue(data.Value);
                                if (value.StartsWith("/"))
                                {
                                    // A root-relative URL is resolved against the target:
                                    // "/data.json" becomes Params.Url plus "data.json".
                                    value = Params.Url + value[1..];
                                }
                                // Custom variables
                                value = value.Replace("$targetUrl", Params.Url);
                                if (requestedPath.QueryParams != null)
                                {
                                    // Rebuilds the incoming query escaped, so a=1, a=2 and b="x y"
                                    // give "a=1&a=2&b=x%20y".
                                    var tmp = requestedPath.QueryParams.SelectMany(qp => qp.Value.Select(v => $"{Uri.EscapeDataString(qp.Key)}={Uri.EscapeDataString(v!)}"));
                                    value = value.Replace("$targetQueryParams", string.Join("&", tmp));
                                }

                                var theResult = await MakeRealRequest(value);
                                if (theResult.StatusCode == 200)
                                {
                                    content = theResult.Content;
                                    contents.Add(theResult.Content);
                                }
                                break;
                            case "FILE":
                                filePath = _fileSystemService.FindFile(Directory.GetCurrentDirectory(), GetCurrentValue(data.Value));
                                if (filePath == null)
                                {
                                    // This continue moves on to the next data entry, since it
                                    // belongs to the enclosing foreach.
                                    continue;
                                }
                                content = await _fileSystemService.ReadFileByBytes(filePath);
                                if (content == null)
                                {
                                    continue;
                                }
                                contents.Add(content);
                                break;
                            case "CONTENT":
                                contents.Add(Encoding.UTF8.GetBytes(data.Value));
                                break;
                        }
                    }
                    // Replaces the result, so headers and status of the fetched parts are not
                    // kept.
                    result = MergeContent(theOverride.Value, contents);
                    break;
                case "CONTENT":
                    result.SetContent(value);
                    break;
                // Forwarded with the incoming method, headers and body, as in normal proxying.
                case "URL":
                    result = await MakeRealRequest(value);
                    break;
                default:
                    break;
            }

            // HEADER entries are recognised here in any letter case, after the type-specific
            // result is complete.
            foreach (var overrideData in theOverride.Data)
            {
                if (overrideData.Type.ToUpper() == "HEADER")
                {
                    result.AddHeader(overrideData.Value);
                }
            }

            foreach (var header in theOverride.Headers)
            {
                result.AddHeader(header.Key, header.Value);
            }

            return result;
        }

        /// <summary>
        /// Returns the position of the first pattern in list order that occurs anywhere, compared
        /// with case ignored. This is not the earliest position, so with "&lt;head&gt;" absent a
        /// later "&lt;head " can win over an earlier "&lt;head\n".
        /// </summary>
        private static int IndexOfAny(string? text, params string[] values)
        {
            foreach (var value in values)
            {
                int index = text.IndexOf(value, StringComparison.CurrentCultureIgnoreCase);
                if (index != -1)
                {
                    return index;
                }
            }
            return -1;
        }

        /// <summary>
        /// JSON parts are folded one by one into an object starting from "{}" using the Merge
        /// extension, while TEXT parts are joined with "\n", so "a" and "b" give "a\nb". Any other
        /// type gives null content.
        /// </summary>
        private ProxyResponse MergeContent(string type, IEnumerable<byte[]> contents)
        {
            const string textDivider = "\n";

            byte[]? newContent = null;
            switch (type)
            {
                case "JSON":
                    // Merging objects
                    foreach (var content in contents)
                    {
                        var oldValue = newContent == null ? null : Encoding.UTF8.GetString(newContent);
                        var newValue = Encoding.UTF8.GetString(content);
                        // JsonNode.Parse throws on malformed JSON; the literal "null" yields null,
                        // and in that case the accumulated content is left unchanged.
                        var parsedValue = JsonNode.Parse(oldValue ?? "{}")!;
                        var extendedValue = JsonNode.Parse(newValue)!;

                        string? stringValue = null;
                        if (parsedValue != null && extendedValue != null)
                        {
                            parsedValue = parsedValue.Merge(extendedValue);
                            stringValue = parsedValue.ToJsonString(new() { WriteIndented = true });
                        }
                        else if (parsedValue == null && extendedValue == null)
                        {
                            stringValue = string.Empty;
                        }
                        else if (extendedValue != null)
                        {
                            stringValue = extendedValue.ToJsonString(new() { WriteIndented = true });
                        }
                        if (stringValue != null)
                        {
                            newContent = Encoding.UTF8.GetBytes(stringValue);
                        }
                    }
                    break;
                case "TEXT":
                    // Merging string
                    var divider = Encoding.UTF8.GetBytes(textDivider);
                    var finalBuffer = new List<byte>();
                    var hasPrevious = false;
                    foreach (var content in contents)
                    {
                        if (hasPrevious)
                        {
                            finalBuffer.AddRange(divider);
                        }
                        finalBuffer.AddRange(content);
                        hasPrevious = true;
                    }

                    newContent = finalBuffer.ToArray();
                    break;
            }

            return new ProxyResponse(newContent, null);
        }

        /// <summary>
        /// Prints "[ group ] path" and, on the next line, what the rule served; FILE and URL show
        /// the resolved value and other types show a short label.
        /// </summary>
        private void LogProxyRequest(string requestPath, ConfigOverrideModel theOverride)
        {
            var group = theOverride.GroupName ?? "CUSTOM";
            var to = theOverride.Type switch
            {
                "FILE" => GetCurrentValue(theOverride.Value),
                "URL" => GetCurrentValue(theOverride.Value),
                "CONTENT" => "[inline content]",
                "INJECT" => $"[inject from {Params.Url}]",
                "MERGE" => "[merged content]",
                _ => theOverride.Value
            };

            if (!GroupToSkipHeader.Contains(group))
            {
                Console.WriteLine($"[ {group} ] {requestPath}");
            }

            if (!GroupToSkipUrl.Contains(group))
            {
                Console.WriteLine($"    {to}");
            }
        }

        /// <summary>
        /// isCustom false logs under PROXY, which prints only the header line; true logs under
        /// CUSTOM, which prints both lines.
        /// </summary>
        private void LogProxyRequest(string requestPath, string targetUrl, bool isCustom)
        {
            var group = isCustom ? "CUSTOM" : "PROXY";

            if (!GroupToSkipHeader.Contains(group))
            {
                Console.WriteLine($"[ {group} ] {requestPath}");
            }

            if (!GroupToSkipUrl.Contains(group))
            {
                Console.WriteLine($"    {targetUrl}");
            }
        }

        /// <summary>
        /// Lists backup file names in the user configuration directory, newest first. The
        /// "yyyy-MM-dd-HH-mm-ss" stamp sorts in time order as plain text.
        /// </summary>
        public List<string> GetConfigBackups()
        {
            var userConfigDir = _commandLineService.GetUserConfigDirectory();
            string configDir;

            if (!string.IsNullOrEmpty(userConfigDir))
            {
                configDir = userConfigDir;
            }
            else
            {
                var (baseConfigFile, _) = this.FindConfigurationPaths(_configFilePath);
                configDir = Path.GetDirectoryName(baseConfigFile) ?? Directory.GetCurrentDirectory();
            }

            if (!Directory.Exists(configDir))
            {
                return [];
            }

            var backupFiles = Directory.GetFiles(configDir, "configuration.user-*.yml")
                .Select(Path.GetFileName)
                .Where(f => f != null)
                .Cast<string>()
                .OrderByDescending(f => f)
                .ToList();

            return backupFiles;
        }

        /// <summary>
        /// Copies the current user file to a name stamped with local time to the second; a second
        /// backup in the same second overwrites the first, and nothing happens without a user file.
        /// </summary>
        public void CreateConfigBackup()
        {
            var userConfigDir = _commandLineService.GetUserConfigDirectory();
            string configDir;

            if (!string.IsNullOrEmpty(userConfigDir))
            {
                configDir = userConfigDir;
            }
            else
            {
                var (baseConfigFile, _) = this.FindConfigurationPaths(_configFilePath);
                configDir = Path.GetDirectoryName(baseConfigFile) ?? Directory.GetCurrentDirectory();
            }

            var userConfigPath = Path.Combine(configDir, Path.GetFileName(_userConfigFilePath));

            if (File.Exists(userConfigPath))
            {
                var timestamp = DateTime.Now.ToString("yyyy-MM-dd-HH-mm-ss");
                var backupFileName = $"configuration.user-{timestamp}.yml";
                var backupPath = Path.Combine(configDir, backupFileName);
                File.Copy(userConfigPath, backupPath, overwrite: true);
            }
        }

        /// <summary>
        /// Checks that the chosen backup exists and moves the current user file to a new
        /// timestamped backup. It then copies the chosen file into place and reloads, returning the
        /// reloaded configuration in a completed task.
        /// </summary>
        public Task<ConfigModel> RestoreConfigBackup(string backupFileName)
        {
            var userConfigDir = _commandLineService.GetUserConfigDirectory();
            string configDir;

            if (!string.IsNullOrEmpty(userConfigDir))
            {
                configDir = userConfigDir;
            }
            else
            {
                var (baseConfigFile, _) = this.FindConfigurationPaths(_configFilePath);
                configDir = Path.GetDirectoryName(baseConfigFile) ?? Directory.GetCurrentDirectory();
            }

            var backupPath = Path.Combine(configDir, backupFileName);

            if (!File.Exists(backupPath))
            {
                throw new FileNotFoundException($"Backup file not found: {backupFileName}");
            }

            // Create a backup of current configuration before restoring
            var userConfigPath = Path.Combine(configDir, Path.GetFileName(_userConfigFilePath));
            if (File.Exists(userConfigPath))
            {
                var timestamp = DateTime.Now.ToString("yyyy-MM-dd-HH-mm-ss");
                var beforeRestoreBackup = Path.Combine(configDir, $"configuration.user-{timestamp}.yml");
                // Move rather than copy, so the copy below writes into a free path and the
                // previous state stays restorable.
                File.Move(userConfigPath, beforeRestoreBackup, overwrite: true);
            }

            // Copy the backup file to the current configuration
            File.Copy(backupPath, userConfigPath, overwrite: true);

            // Reload the configuration
            this.LoadConfiguration(_configFilePath);

            return Task.FromResult(this.Config);
        }
    }
}
