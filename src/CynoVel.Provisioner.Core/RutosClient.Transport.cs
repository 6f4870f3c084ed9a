/*
 * HTTP layer that all router calls pass through. Each request carries the current _token as
 * Bearer, and responses are parsed as JSON; the HTTP status code is never examined. GET and write
 * calls spot an authorization error in the body, log in again with the saved credentials and
 * repeat the request once. Writes also turn any response without success true into
 * ProvisionException. Deletes check nothing, never renew and swallow every exception.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace CynoVel.Provisioner.Core;


public partial class RutosClient
{
    /// <summary>Token ausente ou expirado: o RutOS recusa com um erro cuja origem
    /// (errors[].source) é "Authorization". É o único conserto automático — nenhum outro erro
    /// do sistema é silenciado.</summary>
    private static bool SessionExpired(JsonElement doc)
    {
        // Non-object bodies, and bodies without an errors array, return false, so only an explicit
        // Authorization source triggers renewal. The match ignores case, so "authorization" counts
        // too.
        if (doc.ValueKind != JsonValueKind.Object || !doc.TryGetProperty("errors", out var errs) || errs.ValueKind != JsonValueKind.Array)
            return false;

        return errs.EnumerateArray().Any(e =>
            e.TryGetProperty("source", out var src) && string.Equals(src.GetString(), "Authorization", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Renova o token com as credenciais do login atual (sem repetir a chamada que falhou).</summary>
    private async Task<bool> RenewSessionAsync()
    {
        // Without a successful earlier LoginAsync there are no credentials, so renewal is skipped
        // and the caller gets the original error body. On success, LoginAsync replaces _token, and
        // the repeated request reads it when it builds its header.
        if (string.IsNullOrEmpty(_user) || string.IsNullOrEmpty(_password))
            return false;
        try { await LoginAsync(_user, _password); return true; }
        catch { return false; }
    }

    private async Task<JsonElement> RestGetAsync(string path)
    {
        var doc = await SendGetAsync(path);
        // At most one retry. If the second answer is still an authorization error, it is returned
        // as is, and GET callers inspect data themselves.
        if (SessionExpired(doc) && await RenewSessionAsync())
            doc = await SendGetAsync(path);
        return doc;
    }

    private async Task<JsonElement> SendGetAsync(string path)
    {
        var req = new HttpRequestMessage(HttpMethod.Get, _baseUrl + path);
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _token);
        var response = await _http.SendAsync(req);
        // A body that is not JSON makes ReadFromJsonAsync throw; the probing callers treat that as
        // a failed read in their catch blocks.
        return await response.Content.ReadFromJsonAsync<JsonElement>();
    }

    private Task<JsonElement> RestPostAsync(string path, object body) => RestWriteAsync(HttpMethod.Post, path, body);

    private Task<JsonElement> RestPutAsync(string path, object body) => RestWriteAsync(HttpMethod.Put, path, body);

    /// <summary>Escrita com renovação de sessão: se o token expirou entre etapas, renova e
    /// repete UMA vez — sem isso a etapa inteira cai com "Authentication required".</summary>
    private async Task<JsonElement> RestWriteAsync(HttpMethod method, string path, object body)
    {
        var doc = await SendWriteAsync(method, path, body);
        if (SessionExpired(doc) && await RenewSessionAsync())
            doc = await SendWriteAsync(method, path, body);
        // A body with no success property counts as a refusal, just like success false.
        if (!doc.TryGetProperty("success", out var ok) || !ok.GetBoolean())
            throw new ProvisionException($"O roteador recusou {method} {path}: {ErrorText(doc)}");
        return doc;
    }

    private async Task<JsonElement> SendWriteAsync(HttpMethod method, string path, object body)
    {
        // A new HttpRequestMessage is built on every send because HttpClient rejects resending a
        // message; this is why the retry calls SendWriteAsync again instead of reusing the
        // request.
        var req = new HttpRequestMessage(method, _baseUrl + path) { Content = JsonContent.Create(body) };
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _token);
        var response = await _http.SendAsync(req);
        return await response.Content.ReadFromJsonAsync<JsonElement>();
    }

    private async Task RestDeleteAsync(string path)
    {
        try
        {
            // Deletes neither renew an expired session nor read the response, so a refused delete
            // goes unnoticed.
            var req = new HttpRequestMessage(HttpMethod.Delete, _baseUrl + path);
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _token);
            await _http.SendAsync(req);
        }
        catch { }
    }
}
