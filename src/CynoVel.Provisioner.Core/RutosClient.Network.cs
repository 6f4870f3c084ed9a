/*
 * Firewall zone helpers that ApplyVpnAsync runs before it recreates its zone, plus the shared
 * reader of router error bodies. Removing zones by name swallows every failure. Detaching an
 * interface rewrites each zone's network list through RestPutAsync, so refusals there throw.
 * ErrorText supplies the reason text for the ProvisionException thrown by the write helper and by
 * the script upload.
 */
using System.Text.Json;

namespace CynoVel.Provisioner.Core;

public partial class RutosClient
{
    /// <summary>Apaga as zonas de firewall com o nome dado. Falha silenciosa.</summary>
    private async Task DeleteFirewallZoneByNameAsync(string name)
    {
        // Every zone with a matching name is deleted, so duplicates all go; zones without an id
        // are skipped.
        try
        {
            var zones = await RestGetAsync("/api/firewall/zones/config");
            if (zones.TryGetProperty("data", out var list) && list.ValueKind == JsonValueKind.Array)
                foreach (var zone in list.EnumerateArray())
                    if (zone.TryGetProperty("name", out var zoneName) && zoneName.GetString() == name
                        && zone.TryGetProperty("id", out var id))
                        await RestDeleteAsync($"/api/firewall/zones/config/{id.GetString()}");
        }
        catch { }
    }

    /// <summary>Tira a interface da lista network das zonas que a citam, antes de (re)criar.</summary>
    private async Task DetachInterfaceFromZonesAsync(string iface)
    {
        // Not wrapped in try, so a failed read or a refused PUT propagates to ApplyVpnAsync.
        var zones = await RestGetAsync("/api/firewall/zones/config");
        if (!zones.TryGetProperty("data", out var list) || list.ValueKind != JsonValueKind.Array)
            return;
        foreach (var row in list.EnumerateArray())
        {
            if (!row.TryGetProperty("network", out var nets) || nets.ValueKind != JsonValueKind.Array)
                continue;
            // Example: network ["lan","vero_wg"] with iface "vero_wg" gives kept ["lan"] and found
            // true, so the zone is written back with ["lan"]. Null entries are dropped from kept,
            // and zones that never list iface get no PUT.
            var kept = new List<string>();
            var found = false;
            foreach (var n in nets.EnumerateArray())
            {
                var v = n.GetString();
                if (v == iface) found = true;
                else if (v != null) kept.Add(v);
            }
            // When iface was the zone's only network, the zone is kept and written back with an
            // empty list, not deleted.
            if (found && row.TryGetProperty("id", out var id))
                await RestPutAsync($"/api/firewall/zones/config/{id.GetString()}",
                    new { data = new { network = kept.ToArray() } });
        }
    }

    /// <summary>Todo erro de escrita volta num destes formatos (firmware atual e build antigo)
    /// — devolve qual foi o motivo.</summary>
    private static string ErrorText(JsonElement doc)
    {
        // The errors array wins: the first entry with an error field supplies the text, and a null
        // text becomes "erro".
        if (doc.TryGetProperty("errors", out var errs) && errs.ValueKind == JsonValueKind.Array)
            foreach (var err in errs.EnumerateArray())
                if (err.TryGetProperty("error", out var t))
                    return t.GetString() ?? "erro";
        // Otherwise the non-blank data.messages[].message texts are joined with spaces. For
        // example, messages "a", "" and "b" give "a b". When neither form has any text, the fixed
        // fallback string is returned.
        if (doc.TryGetProperty("data", out var data)
            && data.ValueKind == JsonValueKind.Object
            && data.TryGetProperty("messages", out var messages)
            && messages.ValueKind == JsonValueKind.Array)
        {
            var texts = messages.EnumerateArray()
                .Select(m => m.TryGetProperty("message", out var t) ? t.GetString() : null)
                .Where(t => !string.IsNullOrWhiteSpace(t))
                .ToList();
            if (texts.Count > 0)
                return string.Join(" ", texts);
        }
        return "erro desconhecido";
    }
}
