/*
 * Accumulates a proxied or mocked HTTP response (body bytes, MIME type, status and multi-valued
 * headers), and ProxyResult writes it to ASP.NET Core. Headers arrive as raw header lines or as
 * dictionaries and are appended rather than replaced, so a repeated name keeps every value. Merge
 * copies an upstream response in and injects the settings panel assets into HTML documents. When
 * both RemoteHost and LocalHost are set, ProxyResult replaces the remote host with the local one
 * in header values and in the UTF-8 body before sending.
 */
using System.Text;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Primitives;

namespace App.Model.Response
{
    public class ProxyResponse
    {
        public bool IsFile { get; set; }

        public byte[] Content { get; set; }

        public string MimeType { get; set; }

        public int StatusCode { get; set; }

        public Dictionary<string, StringValues>? Headers { get; set; }

        public string? LocalHost { get; set; }

        public string? RemoteHost { get; set; }

        /// <summary>
        /// With no arguments this gives an empty text/html response with status 200.
        /// </summary>
        public ProxyResponse(byte[]? content = null, string? mimeType = null, int? statusCode = null)
        {
            Content = content ?? new byte[] { };
            MimeType = mimeType ?? "text/html";
            StatusCode = statusCode ?? 200;
        }

        public ProxyResponse Merge(ProxyResponse response)
        {
            // Body, type and status are overwritten, but headers are merged onto the existing
            // ones.
            Content = response.Content;
            MimeType = response.MimeType;
            StatusCode = response.StatusCode;
            MergeHeaders(response.Headers);

            // Injection depends on the copied MimeType, not on any Content-Type header.
            if (MimeType == "text/html")
            {
                Content = AttachControlPanel(Content!);
            }

            return this;
        }

        public ProxyResponse SetContent(string content)
        {
            Content = Encoding.UTF8.GetBytes(content);
            return this;
        }

        public string GetContent()
        {
            return Encoding.UTF8.GetString(Content);
        }

        public byte[] AttachControlPanel(byte[] content)
        {
            var html = Encoding.UTF8.GetString(content);
            // Only bodies whose doctype appears within the first 100 characters are changed: a
            // doctype at index 0 qualifies, one after a long preamble does not. Any other body is
            // returned as the original bytes.
            var index = html.IndexOf("<!DOCTYPE HTML", StringComparison.CurrentCultureIgnoreCase);
            if (index == -1 || index > 100)
            {
                return content;
            }

            // Every occurrence of </head> and </body> is replaced case-sensitively, so an
            // upper-case </BODY> gets no panel.
            html = html.Replace("</head>", "\n        <link rel=\"stylesheet\" href=\"/proxy-settings-panel/styles.css\" />\n        </head>");

            html = html.Replace("</body>", "\n        <div proxy-settings-panel></div>\n        <script src=\"/proxy-settings-panel/polyfills.js\" type=\"module\"></script>\n        <script src=\"/proxy-settings-panel/main.js\" type=\"module\"></script>\n        </body>");
            return Encoding.UTF8.GetBytes(html);
        }

        public ProxyResponse MergeHeaders(Dictionary<string, StringValues>? headers = null)
        {
            if (headers == null)
            {
                return this;
            }

            foreach (var header in headers)
            {
                // Null entries are dropped, and a header left with no values is skipped entirely.
                var values = header.Value.Where(v => v != null);
                if (values.Any())
                {
                    AddHeader(header.Key, values.ToArray()!);
                }
            }

            return this;
        }

        public ProxyResponse AddHeader(string header)
        {
            // A line such as "Content-Type: text/html" splits at its first colon into a trimmed
            // name and a trimmed value.
            var split = header.Split(":", 2);
            if (split.Length == 2)
            {
                AddHeader(split[0].Trim(), split[1].Trim());
            }

            // A status line such as "HTTP/1.1 404 Not Found" has no colon, so it adds no header
            // and sets StatusCode from its second space-separated part.
            if (header.StartsWith("HTTP/1"))
            {
                var parts = header.Split(" ");
                if (int.TryParse(parts[1], out var output))
                {
                    StatusCode = output;
                }
            }

            return this;
        }

        public ProxyResponse AddHeader(string header, string value)
        {
            return AddHeader(header, new string[] { value });
        }

        public ProxyResponse AddHeader(string header, string[] values)
        {
            // New values are appended after any existing values for the key; the dictionary
            // compares keys case-sensitively, so differently cased names stay separate.
            Headers = Headers ?? new Dictionary<string, StringValues>();

            var vals = new List<string>();
            if (Headers.ContainsKey(header))
            {
                vals.AddRange(Headers[header]!);
            }
            vals.AddRange(values);

            Headers[header] = vals.ToArray();

            return this;
        }
    }

    public class ProxyResult : ActionResult
    {
        readonly ProxyResponse Response;

        public ProxyResult(ProxyResponse response)
        {
            this.Response = response;
        }

        public override async Task ExecuteResultAsync(ActionContext context)
        {
            var res = context.HttpContext.Response;
            res.StatusCode = Response.StatusCode;

            if (Response.Headers != null)
            {
                foreach (var header in Response.Headers)
                {
                    if (header.Key != null)
                    {
                        if (header.Key.ToLower() == "content-type")
                        {
                            // A Content-Type header overrides MimeType, and MimeType is what
                            // finally sets res.ContentType.
                            Response.MimeType = header.Value;
                        }

                        var values = header.Value.ToArray();

                        if (Response.RemoteHost != null && Response.LocalHost != null)
                        {
                            var list = new List<string>();
                            foreach (var value in values)
                            {
                                if (value != null)
                                {
                                    // Plain substring replacement: a Location header naming
                                    // RemoteHost, for example, is rewritten to name LocalHost.
                                    var newValue = value.Replace(Response.RemoteHost, Response.LocalHost);
                                    list.Add(newValue);
                                }
                            }

                            values = list.ToArray();
                        }

                        // TryAdd leaves a response header that is already present untouched.
                        res.Headers.TryAdd(header.Key, values);
                    }
                }
            }

            if (Response.RemoteHost != null && Response.LocalHost != null)
            {
                var content = Encoding.UTF8.GetString(Response.Content);

                // The body is decoded as UTF-8 whatever its type, and it is re-encoded only when
                // the remote host actually occurs in it.
                if (content.Contains(Response.RemoteHost))
                {
                    content = content.Replace(Response.RemoteHost, Response.LocalHost);
                    Response.Content = Encoding.UTF8.GetBytes(content);
                }
            }

            res.ContentType = Response.MimeType;

            var noBodyStatusCodes = new int[] { 204, 304 };
            // A 204 or 304 response gets neither a body nor a Content-Length.
            if (!noBodyStatusCodes.Contains(res.StatusCode))
            {
                res.Headers.ContentLength = Response.Content.Length;
                await res.Body.WriteAsync(Response.Content, 0, Response.Content.Length);
            }
        }
    }
}
