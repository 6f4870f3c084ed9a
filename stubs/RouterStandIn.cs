// STAND-IN for a Teltonika router's RutOS REST API: not the device, a plain HTTPS server with
// its state in memory that serves the routes RutosClient*.cs calls, so the program's own code
// can run here. Settings Router:* (Urls, Serial, Mac, Model, Firmware, Password, LabelPassword,
// FirstLogin, Internet, Sim, RadioMacs, AcceptLua, TokenSeconds, HotspotInstalled).
// GET /stand-in/state shows the whole state.
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Nodes;

namespace Stubs;

public static class RouterStandIn
{
    private sealed class State
    {
        public required string Serial, Mac, Model, Firmware, Password, LabelPassword;
        public bool FirstLogin, Internet, Sim, AcceptLua, HotspotInstalled;
        public int TokenSeconds;
        public List<string> RadioMacs = [];
        public Dictionary<string, DateTime> Tokens = [];
        // Config lists by path ("firewall/zones/config", ...), each a list of sections with an id.
        public Dictionary<string, List<JsonObject>> Config = [];
        public Dictionary<string, string> LuaScripts = [];
        public int NextId;
    }

    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        var cfg = builder.Configuration.GetSection("Router");
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.WebHost.UseUrls((cfg["Urls"] ?? "https://127.0.0.1:8443;https://127.0.0.2:8443").Split(';'));
        var certificate = new CertificateRequest("CN=RutOS stand-in", ECDsa.Create(), HashAlgorithmName.SHA256)
            .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
        builder.WebHost.ConfigureKestrel(k => k.ConfigureHttpsDefaults(h => h.ServerCertificate = certificate));

        var s = new State
        {
            Serial = cfg["Serial"] ?? "6001234567",
            Mac = cfg["Mac"] ?? "00:1E:42:3A:5B:01",
            Model = cfg["Model"] ?? "RUTX11",
            Firmware = cfg["Firmware"] ?? "RUTX11_R_00.07.22.4",
            Password = cfg["Password"] ?? "Admin01",
            LabelPassword = cfg["LabelPassword"] ?? "8Gr?p=V4",
            FirstLogin = cfg.GetValue("FirstLogin", false),
            Internet = cfg.GetValue("Internet", true),
            Sim = cfg.GetValue("Sim", true),
            AcceptLua = cfg.GetValue("AcceptLua", true),
            HotspotInstalled = cfg.GetValue("HotspotInstalled", false),
            TokenSeconds = cfg.GetValue("TokenSeconds", 0),
            RadioMacs = [.. (cfg["RadioMacs"] ?? "00:1E:42:3A:5B:02,00:1E:42:3A:5B:03")
                .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)]
        };

        var app = builder.Build();

        // Every /api call but the login carries a live token; RutOS names the Authorization source.
        app.Use(async (ctx, next) =>
        {
            var path = ctx.Request.Path.Value ?? "";
            if (path.StartsWith("/api/") && path != "/api/login")
            {
                var token = ctx.Request.Headers.Authorization.ToString().Replace("Bearer ", "");
                bool valid;
                lock (s)
                {
                    valid = s.Tokens.TryGetValue(token, out var expires) && expires > DateTime.UtcNow;
                    if (!valid) s.Tokens.Remove(token);
                }
                if (!valid)
                {
                    await Fail(401, "Authentication required", "Authorization").ExecuteAsync(ctx);
                    return;
                }
            }
            await next();
        });

        app.MapPost("/api/login", (JsonObject body) =>
        {
            lock (s)
            {
                if (Str(body, "username") != "admin" || Str(body, "password") != s.Password)
                    return Fail(401, "Wrong username or password", "login");
                var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
                // A TokenSeconds of 0, the default, stores DateTime.MaxValue, so the token never
                // lapses and the login answers expires 0; RutOS tokens lapse after a set time.
                s.Tokens[token] = s.TokenSeconds > 0 ? DateTime.UtcNow.AddSeconds(s.TokenSeconds) : DateTime.MaxValue;
                return Ok(new { username = "admin", token, expires = s.TokenSeconds });
            }
        });

        app.MapGet("/api/system/config", () => Ok(new { firstlogin = s.FirstLogin ? "1" : "0" }));

        app.MapPost("/api/system/actions/change_password_firstlogin", (JsonObject body) =>
        {
            var data = Data(body);
            lock (s)
            {
                if (!s.FirstLogin)
                    return Fail(422, "First login is already completed", "password");
                if (Str(data, "password") is not { Length: > 0 } password || password != Str(data, "confirm_password"))
                    return Fail(422, "Passwords do not match", "confirm_password");
                (s.Password, s.FirstLogin) = (password, false);
                return Ok(new { });
            }
        });

        app.MapGet("/api/users/config", () => Ok(new[] { new { id = "cfg01", username = "admin" } }));

        app.MapPut("/api/users/config/{id}", (string id, JsonObject body) =>
        {
            var data = Data(body);
            lock (s)
            {
                if (id != "cfg01")
                    return Fail(404, "User not found", "id");
                if (Str(data, "old_password") != s.Password)
                    return Fail(422, "Wrong current password", "old_password");
                if (Str(data, "new_password") is not { Length: > 0 } password || password != Str(data, "confirm_password"))
                    return Fail(422, "Passwords do not match", "confirm_password");
                s.Password = password;
                return Ok(new { id });
            }
        });

        app.MapGet("/api/system/device/status", () =>
            Ok(new { mnfinfo = new { serial = s.Serial, mac = s.Mac, name = s.Model }, @static = new { model = s.Model } }));

        app.MapGet("/api/wireless/devices/status", () => Ok(s.RadioMacs.Select(mac => new { macaddr = mac })));

        // Only one mobile interface is reported; a real router also lists its other interfaces,
        // such as its LAN.
        app.MapGet("/api/interfaces/status", () => Ok(new[]
        {
            new { id = "mob1s1a1", up = s.Internet, route = s.Internet ? new[] { new { target = "0.0.0.0" } } : [] }
        }));

        app.MapGet("/api/modems/status", () => Ok(new[]
        {
            new { id = "1-1", pinstate = s.Sim ? "OK" : "SIM not inserted", state = s.Internet ? "Connected" : "Disconnected" }
        }));

        app.MapGet("/api/firmware/device/status", () => Ok(new { version = s.Firmware }));

        // Back to the label password, first login pending, no Hotspot and no configuration.
        app.MapPost("/api/firmware/actions/factory_reset", () =>
        {
            // The reset takes effect at once and the server keeps answering; a real router reboots
            // after a factory reset and is out of reach until it comes back up.
            lock (s)
            {
                (s.Password, s.FirstLogin, s.HotspotInstalled) = (s.LabelPassword, true, false);
                s.Tokens.Clear();
                s.Config.Clear();
                s.LuaScripts.Clear();
            }
            return Ok(new { });
        });

        app.MapGet("/api/package_manager/available_packages/status", () =>
            Ok(s.Internet ? new[] { new { name = "coova-chilli" }, new { name = "wireguard" } } : []));

        app.MapPost("/api/package_manager/actions/install_package", (JsonObject body) =>
        {
            if (!s.Internet)
                return Fail(422, "Failed to download package: no internet connection", "name");
            if (Str(Data(body), "name") != "coova-chilli")
                return Fail(404, "Package not found", "name");
            // The package counts as installed as soon as the call returns, with no download; on a
            // real router the install first downloads the package.
            s.HotspotInstalled = true;
            return Ok(new { });
        });

        // Both keys are separate random bytes, so the public key does not belong to the private
        // one, unlike a real WireGuard pair, whose public key is computed from the private key.
        app.MapPost("/api/wireguard/actions/generate_keys", () => Ok(new Dictionary<string, string>
        {
            ["private"] = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)),
            ["public"] = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32))
        }));

        // A data_to_server collection comes with its first input and its server (output).
        app.MapPost("/api/data_to_server/collections/config", (JsonObject body) =>
        {
            lock (s)
            {
                var input = Add(s, "data_to_server/data/config", new JsonObject());
                var server = Add(s, "data_to_server/servers/config", new JsonObject());
                var collection = Data(body);
                collection["input"] = new JsonArray(input["id"]!.GetValue<string>());
                collection["output"] = server["id"]!.GetValue<string>();
                return Ok(Add(s, "data_to_server/collections/config", collection));
            }
        });

        // The Lua script upload: multipart, answers the path where it was stored.
        app.MapPost("/api/data_to_server/collections/{cid}/data/config/{id}", async (string id, HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            if (!s.AcceptLua)
                return Fail(422, "Lua scripts are not supported on this device", "file");
            if (form.Files.GetFile("file") is not { } file || form["option"] != "lua_script")
                return Fail(422, "No script file", "file");
            using var reader = new StreamReader(file.OpenReadStream());
            var path = $"/usr/local/data_to_server/{id}_{file.FileName}";
            var script = await reader.ReadToEndAsync();
            lock (s) s.LuaScripts[path] = script;
            return Ok(new { path });
        });

        app.MapGet("/stand-in/state", () => { lock (s) return Results.Json(s, new System.Text.Json.JsonSerializerOptions { IncludeFields = true }); });

        // The config lists and sections, one generic store: .../config and .../config/{id}.
        app.Map("/api/{**path}", async (string path, HttpRequest request) =>
        {
            // Inputs of a collection are the data_to_server inputs under another route.
            var collection = System.Text.RegularExpressions.Regex.Match(path, "^data_to_server/collections/([^/]+)/data/config");
            if (collection.Success)
                path = "data_to_server/data/config" + path[collection.Length..];
            if (path.StartsWith("hotspot/") && !s.HotspotInstalled)
                return Fail(404, "Not found", "path");
            var body = request.HasJsonContentType() ? await request.ReadFromJsonAsync<JsonObject>() : null;
            var slash = path.LastIndexOf('/');
            lock (s)
            {
                if (path.EndsWith("/config") || path == "config")
                {
                    if (HttpMethods.IsGet(request.Method))
                        return Ok(s.Config.GetValueOrDefault(path) ?? []);
                    if (!HttpMethods.IsPost(request.Method) || body is null)
                        return Fail(405, "Method not allowed", "path");
                    var data = Data(body);
                    if (data["id"]?.GetValue<string>() is { } wanted && Find(s, path, wanted) is not null)
                        return Fail(422, "Section already exists", "id");
                    var created = Add(s, path, data);
                    if (collection.Success)
                        (Find(s, "data_to_server/collections/config", collection.Groups[1].Value)?["input"] as JsonArray)
                            ?.Add(created["id"]!.GetValue<string>());
                    return Ok(created);
                }
                if (slash < 0 || !path[..slash].EndsWith("config") || Find(s, path[..slash], path[(slash + 1)..]) is not { } section)
                    return Fail(404, "Not found", "path");
                if (HttpMethods.IsGet(request.Method))
                    return Ok(section);
                if (HttpMethods.IsDelete(request.Method))
                {
                    s.Config[path[..slash]].Remove(section);
                    s.Config.Remove(path.Replace("/config/", "/") + "/peers/config"); // an interface's peers go with it
                    return Ok(new { id = path[(slash + 1)..] });
                }
                if (!HttpMethods.IsPut(request.Method) || body is null)
                    return Fail(405, "Method not allowed", "path");
                // Any option the body holds is stored with no check on its name or value, where
                // RutOS validates the options it is given.
                foreach (var (key, value) in Data(body))
                    section[key] = value?.DeepClone();
                return Ok(section);
            }
        });

        app.MapFallback(() => Fail(404, "Not found", "path"));
        return app;
    }

    private static JsonObject Add(State s, string path, JsonObject section)
    {
        section["id"] ??= $"cfg{++s.NextId:x4}";
        if (!s.Config.TryGetValue(path, out var list))
            s.Config[path] = list = [];
        list.Add(section);
        return section;
    }

    private static JsonObject? Find(State s, string path, string id)
        => s.Config.GetValueOrDefault(path)?.FirstOrDefault(x => x["id"]?.GetValue<string>() == id);

    private static JsonObject Data(JsonObject body) => body["data"]?.DeepClone() as JsonObject ?? [];

    private static string? Str(JsonObject body, string name) => body[name]?.GetValue<string>();

    private static IResult Ok(object? data) => Results.Json(new { success = true, data });

    private static IResult Fail(int status, string error, string source)
        => Results.Json(new { success = false, errors = new[] { new { error, source } } }, statusCode: status);
}
