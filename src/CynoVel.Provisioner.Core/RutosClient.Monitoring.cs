/*
 * Builds the router's data_to_server monitoring setup through its REST routes: it wipes old
 * collections and inputs, creates plugin inputs inside a collection, and installs a Lua collector
 * whose script is read from an assembly resource. Every call except the multipart upload goes
 * through the shared Rest* helpers, so those calls carry the bearer token and session renewal. The
 * Lua input is built in steps (create, upload, point its config at the uploaded path, read back)
 * and is deleted again if any step fails, so the caller only gets a boolean. CreateDataPluginAsync
 * instead lets a router refusal escape as ProvisionException.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Reflection;
using System.Text;
using System.Text.Json;

namespace CynoVel.Provisioner.Core;

public partial class RutosClient
{
    /// <summary>Script Lua do coletor de telemetria do sistema, embutido no provisionador.</summary>
    internal static string VeroSystemLuaScript { get; } = LoadEmbeddedScript("vero_system.lua");

    /// <summary>
    /// The resource is looked up by the bare name, so it must be embedded with exactly that
    /// manifest name. This runs from the VeroSystemLuaScript initializer during RutosClient's
    /// static initialization, so a missing resource surfaces as a TypeInitializationException, not
    /// a plain InvalidOperationException.
    /// </summary>
    private static string LoadEmbeddedScript(string name)
    {
        using var stream = typeof(RutosClient).Assembly.GetManifestResourceStream(name)
            ?? throw new InvalidOperationException($"O script {name} nao foi embutido no provisionador.");
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }

    /// <summary>Cria o coletor Lua, envia o script e confere que o roteador o gravou.
    /// Devolve falso se qualquer passo falhar, sem lançar; o input meio criado é removido.</summary>
    private async Task<bool> TryCreateLuaPluginAsync(string collectionId, string name, string script)
    {
        // id stays null until the router has returned one, so the catch can tell whether an input
        // exists on the router that needs removing; an exception from the first POST leaves
        // nothing to clean up.
        string? id = null;
        try
        {
            // The input is created with only plugin and format. Name and script path come later by
            // PUT, because the path exists only after the upload, and the upload route needs this
            // input's id.
            var created = await RestPostAsync($"/api/data_to_server/collections/{collectionId}/data/config", new
            {
                data = new Dictionary<string, object>
                {
                    ["plugin"] = "lua",
                    ["format"] = "json"
                }
            });
            // A response without data.id makes GetProperty throw, which reaches the catch with id
            // still null.
            id = created.GetProperty("data").GetProperty("id").GetString();
            if (string.IsNullOrEmpty(id))
                return false;

            // A refused upload throws ProvisionException; the catch below then discards the
            // half-built input.
            var path = await UploadLuaScriptAsync(collectionId, id, script);
            await RestPutAsync($"/api/data_to_server/collections/{collectionId}/data/config/{id}", new
            {
                data = new Dictionary<string, object>
                {
                    ["name"] = name,
                    ["lua_script"] = path
                }
            });

            // The read-back catches a PUT that reported success but left lua_script blank; that
            // case counts as failure and the input is removed.
            var readBack = await RestGetAsync($"/api/data_to_server/collections/{collectionId}/data/config/{id}");
            if (!readBack.TryGetProperty("data", out var data) || !data.TryGetProperty("lua_script", out var luaScript)
                || string.IsNullOrWhiteSpace(luaScript.GetString()))
            {
                await DiscardInputAsync(collectionId, id);
                return false;
            }
            return true;
        }
        catch (Exception)
        {
            // Every exception ends here, including ProvisionException from the Rest helpers, so
            // the method never throws. DiscardInputAsync cannot throw either, because
            // RestDeleteAsync swallows its own errors.
            if (id != null)
                await DiscardInputAsync(collectionId, id);
            return false;
        }
    }

    /// <summary>Remove o input Lua recém-criado nas duas rotas de configuração.</summary>
    private async Task DiscardInputAsync(string collectionId, string inputId)
    {
        // Both routes are always tried. RestDeleteAsync ignores failures, so an error on the
        // collection-scoped route does not skip the global one.
        await RestDeleteAsync($"/api/data_to_server/collections/{collectionId}/data/config/{inputId}");
        await RestDeleteAsync($"/api/data_to_server/data/config/{inputId}");
    }

    /// <summary>Envia o script como upload multipart na rota do input e devolve o caminho
    /// gravado pelo roteador.</summary>
    private async Task<string> UploadLuaScriptAsync(string collectionId, string inputId, string script)
    {
        // The form has an "option" field naming the lua_script option and a "file" part with the
        // script as UTF-8 text. Name and FileName carry their own quotes, so the header reads
        // name="file" and filename="vero_system.lua".
        using var form = new MultipartFormDataContent();
        form.Add(new StringContent("lua_script"), "option");
        var scriptPart = new ByteArrayContent(Encoding.UTF8.GetBytes(script));
        scriptPart.Headers.ContentType = new MediaTypeHeaderValue("text/plain");
        scriptPart.Headers.ContentDisposition = new ContentDispositionHeaderValue("form-data")
        {
            Name = "\"file\"",
            FileName = "\"vero_system.lua\""
        };
        form.Add(scriptPart);

        // Sent straight through _http because RestWriteAsync always sends a JSON body. This call
        // therefore adds its own Bearer header and checks success itself, with no renewal and
        // retry around it.
        var message = new HttpRequestMessage(HttpMethod.Post,
            $"{_baseUrl}/api/data_to_server/collections/{collectionId}/data/config/{inputId}") { Content = form };
        message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _token);
        var response = await _http.SendAsync(message);
        var doc = await response.Content.ReadFromJsonAsync<JsonElement>();
        if (!doc.TryGetProperty("success", out var ok) || !ok.GetBoolean())
            throw new ProvisionException("O roteador recusou o envio do script: " + ErrorText(doc));
        // The returned path is what TryCreateLuaPluginAsync writes into lua_script. If data.path
        // is missing, GetProperty throws, and that caller turns the exception into false.
        return doc.GetProperty("data").GetProperty("path").GetString()!;
    }

    /// <summary>Cria um input de dados do plugin na coleção e dá nome a ele.</summary>
    private async Task CreateDataPluginAsync(string collectionId, string plugin, string name,
        Dictionary<string, object>? extra = null)
    {
        // Entries in extra are assigned after plugin and format, so an extra key with the same
        // name overrides them.
        var body = new Dictionary<string, object> { ["plugin"] = plugin, ["format"] = "json" };
        if (extra != null)
            foreach (var kvp in extra)
                body[kvp.Key] = kvp.Value;

        // Any refusal here throws out of ApplyMonitoringAsync, unlike the Lua input, whose failure
        // only clears a flag.
        var created = await RestPostAsync($"/api/data_to_server/collections/{collectionId}/data/config", new { data = body });
        var id = created.GetProperty("data").GetProperty("id").GetString()!;
        // The name is set through the global data/config route, not the collection-scoped one that
        // the Lua input uses.
        await RestPutAsync($"/api/data_to_server/data/config/{id}", new { data = new { name } });
    }

    /// <summary>Zera a estrutura data_to_server (coleções e inputs) antes de recriar.</summary>
    private async Task WipeDataToServerAsync()
    {
        // Collections go first, then every input still in the global list, so inputs not attached
        // to any collection are removed too. Any exception, such as an unreadable body, silently
        // ends the wipe; ApplyMonitoringAsync then creates its new collection anyway.
        try
        {
            var collections = await RestGetAsync("/api/data_to_server/collections/config");
            if (collections.TryGetProperty("data", out var cdata) && cdata.ValueKind == JsonValueKind.Array)
                foreach (var col in cdata.EnumerateArray())
                    if (col.TryGetProperty("id", out var cid))
                        await RestDeleteAsync($"/api/data_to_server/collections/config/{cid.GetString()}");

            // Rows without an id are skipped in both loops.
            var inputs = await RestGetAsync("/api/data_to_server/data/config");
            if (inputs.TryGetProperty("data", out var idata) && idata.ValueKind == JsonValueKind.Array)
                foreach (var inp in idata.EnumerateArray())
                    if (inp.TryGetProperty("id", out var iid))
                        await RestDeleteAsync($"/api/data_to_server/data/config/{iid.GetString()}");
        }
        catch { }
    }
}
