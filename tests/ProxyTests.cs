using System.Net;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Tests;

public class ProxyTests
{
    [Fact]
    public async Task ProxiesToMappedHostSwappingHosts()
    {
        // Captured by the remote handlers to show what the proxy forwarded.
        string? seenReferer = null, seenBack = null, seenPath = null;
        using var remote = new RemoteApp(app =>
        {
            app.MapGet("/page", (HttpContext c) =>
            {
                seenReferer = c.Request.Headers.Referer;
                seenBack = c.Request.Query["back"];
                c.Response.Headers["X-Self"] = $"http://localhost:{c.Request.Host.Port}/page";
                return Results.Content($"<!DOCTYPE html><html><head></head><body>see http://localhost:{c.Request.Host.Port}/x</body></html>", "text/html");
            });
            app.MapGet("/{name}/x", (string name) => { seenPath = name; return "wildcard"; });
        });
        // Adds a host mapping ahead of the others. '*' matches one label, '***' matches several,
        // and $1 puts the matched part into the target path. The default url is changed to end in
        // "fallback", so unmatched hosts reach /fallback/x.
        var configuration = remote.Configuration().Replace("  hosts:\n", $"  hosts:\n  - domains: ['*.test.local', '***.deep.local']\n    host: {remote.Url}$1/\n")
            .Replace($"url: {remote.Url}", $"url: {remote.Url}fallback");
        using var service = ServiceProcess.StartService(configuration);

        // The back parameter carries a service URL, so the test can see it rewritten to the remote
        // one.
        var request = new HttpRequestMessage(HttpMethod.Get, $"/page?back={Uri.EscapeDataString(service.Url + "/home?a=1&b=2")}");
        request.Headers.Referrer = new Uri(service.Url + "/");
        var answer = await service.Client.SendAsync(request);
        var body = await answer.Content.ReadAsStringAsync();

        // Service URLs in the Referer and the query are swapped for the remote's before
        // forwarding.
        Assert.Equal($"http://localhost:{remote.Port}/", seenReferer);
        Assert.Equal($"http://localhost:{remote.Port}/home?a=1&b=2", seenBack);
        // In the answer the service URL is swapped back in, in the body and in headers.
        Assert.Contains($"see {service.Url}/x", body);
        // HTML pages get the settings panel element and its script injected.
        Assert.Contains("<div proxy-settings-panel></div>", body);
        Assert.Contains("/proxy-settings-panel/main.js", body);
        Assert.Equal($"{service.Url}/page", answer.Headers.GetValues("X-Self").Single());
        Assert.Equal("*", answer.Headers.GetValues("Access-Control-Allow-Origin").Single());

        var wildcard = new HttpRequestMessage(HttpMethod.Get, "/x");
        wildcard.Headers.Host = "shop.test.local";
        Assert.Equal("wildcard", await (await service.Client.SendAsync(wildcard)).Content.ReadAsStringAsync());
        Assert.Equal("shop", seenPath);

        var deep = new HttpRequestMessage(HttpMethod.Get, "/x");
        deep.Headers.Host = "a.b.deep.local";
        await service.Client.SendAsync(deep);
        Assert.Equal("a.b", seenPath);
        // 'a.shop.test.local' has two labels before test.local, which is too many for '*'.
        // 'shop-test.local' lacks the dot.
        foreach (var other in new[] { "other.local", "a.shop.test.local", "shop-test.local" })
        {
            var unmatched = new HttpRequestMessage(HttpMethod.Get, "/x");
            unmatched.Headers.Host = other;
            Assert.Equal("wildcard", await (await service.Client.SendAsync(unmatched)).Content.ReadAsStringAsync());
            Assert.Equal("fallback", seenPath);
        }
    }

    [Fact]
    public async Task HandsOnRequestBodies()
    {
        using var remote = new RemoteApp(app => app.MapPost("/echo", async (HttpContext c) =>
        {
            if (c.Request.HasFormContentType)
            {
                var form = await c.Request.ReadFormAsync();
                return $"{form["name"]} {form.Files[0].Name}={form.Files[0].FileName}";
            }
            return $"{c.Request.ContentType} {await new StreamReader(c.Request.Body).ReadToEndAsync()}";
        }));
        using var service = ServiceProcess.StartService(remote.Configuration());

        // The text body keeps its content type, including the charset the client adds.
        var text = await service.Client.PostAsync("/echo", new StringContent("hello", null, "text/plain"));
        Assert.Equal("text/plain; charset=utf-8 hello", await text.Content.ReadAsStringAsync());
        var form = new MultipartFormDataContent { { new StringContent("joe"), "name" }, { new ByteArrayContent("data"u8.ToArray()) { Headers = { ContentType = new("image/png") } }, "avatar", "a.png" } };
        // Multipart forms arrive with field names and file names intact.
        Assert.Equal("joe avatar=a.png", await (await service.Client.PostAsync("/echo", form)).Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task HandsOnRemoteStatusRedirectsCookiesAndChunkedBodies()
    {
        string? seenCookie = null;
        using var remote = new RemoteApp(app =>
        {
            app.MapGet("/login", (HttpContext c) =>
            {
                c.Response.Headers.SetCookie = "sid=1; Path=/";
                return Results.Redirect($"http://localhost:{c.Request.Host.Port}/home");
            });
            app.MapGet("/home", (HttpContext c) => { seenCookie = c.Request.Headers.Cookie; return "home"; });
            app.MapGet("/chunked", async (HttpContext c) =>
            {
                await c.Response.WriteAsync("first ");
                await c.Response.Body.FlushAsync();
                await c.Response.WriteAsync("second");
            });
            app.MapGet("/missing", () => Results.NotFound("gone"));
            app.MapGet("/dropped", (HttpContext c) => c.Abort());
        });
        using var service = ServiceProcess.StartService(remote.Configuration());

        var login = await service.Client.GetAsync("/login");
        Assert.Equal(HttpStatusCode.Redirect, login.StatusCode);
        // The redirect is passed on rather than followed, with Location rewritten to the service.
        Assert.Equal($"{service.Url}/home", login.Headers.Location!.ToString());
        Assert.Equal("sid=1; Path=/", login.Headers.GetValues("Set-Cookie").Single());

        var home = new HttpRequestMessage(HttpMethod.Get, "/home");
        home.Headers.Add("Cookie", "sid=1");
        Assert.Equal("home", await (await service.Client.SendAsync(home)).Content.ReadAsStringAsync());
        Assert.Equal("sid=1", seenCookie);

        // A body written in two flushed parts arrives whole.
        Assert.Equal("first second", await service.Client.GetStringAsync("/chunked"));
        var missing = await service.Client.GetAsync("/missing");
        Assert.Equal(HttpStatusCode.NotFound, missing.StatusCode);
        // The remote's status and body, a JSON string, pass through unchanged.
        Assert.Equal("\"gone\"", await missing.Content.ReadAsStringAsync());
        var dropped = await service.Client.GetAsync("/dropped");
        // An aborted remote connection becomes 500, with the HTTP client's message as the body.
        Assert.Equal(HttpStatusCode.InternalServerError, dropped.StatusCode);
        Assert.Equal("An error occurred while sending the request.", await dropped.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task OverridesAnswerByType()
    {
        using var remote = new RemoteApp(app =>
        {
            app.MapGet("/page", () => Results.Content("<html><head><title>t</title></head><body><p>page</p></body></html>", "text/html"));
            app.MapGet("/other", () => "from other");
            app.MapGet("/echo", (HttpContext c) => string.Join("|", c.Request.Query["q"]));
            app.MapGet("/a.json", () => Results.Content("""{"a":1,"nested":{"x":1,"y":1}}""", "application/json"));
        });
        // Covers each override type in one list. ${SOURCE_ROOT} in the content value is expanded
        // to the service root.
        var overrides = """
            [
              {id: content, path: /content, type: CONTENT, value: 'root ${SOURCE_ROOT}', headers: [{key: Content-Type, value: text/plain}], data: [{type: HEADER, value: 'X-From: data'}, {type: HEADER, value: 'Set-Cookie: a=1'}, {type: HEADER, value: 'Set-Cookie: b=2'}, {type: HEADER, value: 'Set-Cookie: c=3; Expires=Thu, 01 Jan 2037 10:00:00 GMT'}]},
              {id: file, path: '~/static/(.+)', type: FILE, value: 'static-files/$1'},
              {id: url, path: /url, type: URL, value: 'URL_OTHER'},
              {id: inject, path: /page, type: INJECT, data: [{type: head-end, value: '<script>s</script>'}, {type: body-start, value: '<b>top</b>'}, {type: end, value: '<!--end-->'}, {type: HEADER, value: 'X-Injected: yes'}]},
              {id: json, path: /merged.json, type: MERGE, value: JSON, data: [{type: URL, value: /a.json}, {type: FILE, value: b.json}, {type: CONTENT, value: '{"nested":{"y":3},"c":[1]}'}]},
              {id: text, path: /merged.txt, type: MERGE, value: TEXT, data: [{type: CONTENT, value: one}, {type: FILE, value: b.json}, {type: URL, value: '/echo?$targetQueryParams'}]}
            ]
            """.Replace("URL_OTHER", remote.Url + "other");
        using var service = ServiceProcess.StartService(remote.Configuration(overrides));
        service.WriteFile("static-files/app.css", "body{}");
        service.WriteFile("b.json", """{"b":2,"nested":{"x":2}}""");

        var content = await service.Client.GetAsync("/content");
        Assert.Equal($"root {service.Root}", await content.Content.ReadAsStringAsync());
        Assert.Equal("text/plain", content.Content.Headers.ContentType!.MediaType);
        Assert.Equal("data", content.Headers.GetValues("X-From").Single());
        // HEADER data entries become response headers. Each Set-Cookie stays a separate header,
        // even when its value contains a comma.
        Assert.Equal(["a=1", "b=2", "c=3; Expires=Thu, 01 Jan 2037 10:00:00 GMT"], content.Headers.GetValues("Set-Cookie"));

        // A path starting with ~ is a regular expression, and $1 inserts the captured group into
        // the file path.
        Assert.Equal("body{}", await service.Client.GetStringAsync("/static/app.css"));
        Assert.Equal("from other", await service.Client.GetStringAsync("/url"));
        var page = await service.Client.GetAsync("/page");
        // head-end goes before </head>, body-start after <body>, and end after everything else.
        Assert.Equal("<html><head><title>t</title><script>s</script></head><body><b>top</b><p>page</p></body></html><!--end-->",
            await page.Content.ReadAsStringAsync());
        Assert.Equal("yes", page.Headers.GetValues("X-Injected").Single());
        var unmatched = new HttpRequestMessage(HttpMethod.Get, "/page");
        unmatched.Headers.Host = "other.local";
        // The injection also applies when the Host header matches no mapping.
        Assert.EndsWith("<!--end-->", await (await service.Client.SendAsync(unmatched)).Content.ReadAsStringAsync());

        var merged = System.Text.Json.Nodes.JsonNode.Parse(await service.Client.GetStringAsync("/merged.json"))!;
        // Sources are merged in order, with later values winning at any depth. nested.x comes from
        // b.json (2) and nested.y from the content (3). Keys keep the order in which they first
        // appeared.
        Assert.Equal("""{"a":1,"nested":{"x":2,"y":3},"b":2,"c":[1]}""", merged.ToJsonString());
        // Text parts are joined with newlines. $targetQueryParams forwards the incoming query, so
        // both q values reach /echo, with %26 decoded to &.
        Assert.Equal("one\n{\"b\":2,\"nested\":{\"x\":2}}\na&b|c", await service.Client.GetStringAsync("/merged.txt?q=a%26b&q=c"));
    }

    [Fact]
    public async Task OverrideIsPickedByPathQueryAndSource()
    {
        using var remote = new RemoteApp(app => app.MapGet("/{**any}", () => "remote"));
        // Host overrides for the same path take precedence over global ones.
        var hostOverrides = "[{id: h, path: /order, type: CONTENT, value: host}]";
        var overrides = """
            [
              {id: g1, path: /order, type: CONTENT, value: global},
              {id: g2, path: /only, type: CONTENT, value: global},
              {id: g3, method: POST, path: /post, type: CONTENT, value: posted},
              {id: g4, path: '/query?mode=on', type: CONTENT, value: query},
              {id: g5, path: '~/items/([0-9]+)', type: CONTENT, value: 'item $1'},
              {id: g6, path: '~/ten/(.)(.)(.)(.)(.)(.)(.)(.)(.)(.)', type: CONTENT, value: '$10 $1'},
              {id: g7, path: '/multi?tag=a&tag=b=c', type: CONTENT, value: multi}
            ]
            """;
        var groups = """
            [
              {id: on, state: Enabled, overrides: [{id: o1, path: /only, type: CONTENT, value: group}, {id: o2, path: /group, type: CONTENT, value: group}]},
              {id: off, state: Disabled, overrides: [{id: o3, path: /disabled, type: CONTENT, value: disabled}]}
            ]
            """;
        using var service = ServiceProcess.StartService(remote.Configuration(overrides, groups, hostOverrides: hostOverrides));

        // Host beats global, and global beats group (/only). Disabled groups are skipped.
        Assert.Equal("host", await service.Client.GetStringAsync("/order"));
        Assert.Equal("global", await service.Client.GetStringAsync("/only"));
        Assert.Equal("group", await service.Client.GetStringAsync("/group"));
        Assert.Equal("remote", await service.Client.GetStringAsync("/disabled"));
        // A method-bound override is ignored for other methods.
        Assert.Equal("remote", await service.Client.GetStringAsync("/post"));
        Assert.Equal("posted", await (await service.Client.PostAsync("/post", null)).Content.ReadAsStringAsync());
        // Query parameters in an override path must be present, but extra ones do not prevent the
        // match.
        Assert.Equal("query", await service.Client.GetStringAsync("/query?mode=on&x=1"));
        Assert.Equal("remote", await service.Client.GetStringAsync("/query?mode=off"));
        Assert.Equal("item 42", await service.Client.GetStringAsync("/items/42"));
        Assert.Equal("remote", await service.Client.GetStringAsync("/items/abc"));
        // $10 refers to the tenth group, not $1 followed by 0, so "abcdefghij" gives "j a".
        Assert.Equal("j a", await service.Client.GetStringAsync("/ten/abcdefghij"));
        // Repeated parameters and an '=' inside a value are matched as written.
        Assert.Equal("multi", await service.Client.GetStringAsync("/multi?tag=a&tag=b=c"));
    }

    [Fact]
    public async Task ServesSettingsPanelFiles()
    {
        using var remote = new RemoteApp(app => { });
        using var service = ServiceProcess.StartService(remote.Configuration());
        // Panel files are served from ClientApp under /proxy-settings-panel, with types taken from
        // the extension.
        service.WriteFile("ClientApp/main.js", "console.log(1)");
        service.WriteFile("ClientApp/icon.svg", "<svg/>");

        var script = await service.Client.GetAsync("/proxy-settings-panel/main.js");
        Assert.Equal("console.log(1)", await script.Content.ReadAsStringAsync());
        Assert.Equal("text/javascript", script.Content.Headers.ContentType!.MediaType);
        var icon = await service.Client.GetAsync("/proxy-settings-panel/icon.svg");
        Assert.Equal("image/svg+xml", icon.Content.Headers.ContentType!.MediaType);
    }

    [Fact]
    public async Task ProxiesToLocalAppByPort()
    {
        string? seenQuery = null;
        using var remote = new RemoteApp(app => app.MapGet("/app/page", (HttpContext c) =>
        {
            seenQuery = c.Request.QueryString.Value;
            return Results.Content("<html><head></head><body><img src=\"/logo.png\"><a href='/home'>h</a></body></html>", "text/html");
        }));
        using var service = ServiceProcess.StartService(remote.Configuration());

        // The /http/{port} prefix is stripped and the query is forwarded unchanged.
        var body = await service.Client.GetStringAsync($"/http/{remote.Port}/app/page?x=1");

        Assert.Equal("?x=1", seenQuery);
        // A <base> tag and the rewritten root-relative src and href keep the page's links on the
        // same prefix.
        Assert.Contains($"<head>\n  <base href=\"/http/{remote.Port}/\">", body);
        Assert.Contains($"src=\"/http/{remote.Port}/logo.png\"", body);
        Assert.Contains($"href='/http/{remote.Port}/home'", body);
    }
}
