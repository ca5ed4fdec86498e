using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;

namespace LostWithin.Launcher;

/// <summary>
/// Access control against the site's machine registry. The launcher sends its machine hash
/// and the key hash; the site registers the machine or rejects the key.
/// 
/// The machine hash is the SHA-256 of the UUID from Win32_ComputerSystemProduct (SMBIOS),
/// prefixed "SMBIOS:". For a machine that reports no usable SMBIOS UUID, the launcher falls
/// back to the registry MachineGuid, prefixed "MG:", then "NAME:" + computer name as a last
/// resort, so the hash is a hash, never nothing.
/// </summary>
public static class AccessControl
{
    /// <summary>
    /// Short timeout, so a dead server shows up as Unreachable within ten seconds.
    /// </summary>
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };

    static string? _machine;
    /// <summary>
    /// Computed on first use and then reused for the process lifetime, so every request sends the
    /// same hash.
    /// </summary>
    public static string MachineId => _machine ??= ComputeMachineId();

    /// <summary>First 8 of the hash, uppercased — the form shown for support.</summary>
    public static string MachineShort => MachineId[..8].ToUpperInvariant();

    /// <summary>
    /// SMBIOS UUID hash, or — when that yields nothing — a fallback hashed the same way:
    /// "MG:" + registry MachineGuid, then "NAME:" + computer name. Labelled, so the schemes
    /// can never collide.
    /// </summary>
    static string ComputeMachineId()
    {
        string? basis = null;

        try
        {
            using var s = new System.Management.ManagementObjectSearcher("SELECT UUID FROM Win32_ComputerSystemProduct");
            // If several rows report a usable UUID, the last one wins.
            foreach (System.Management.ManagementBaseObject o in s.Get())
            {
                string? u = o["UUID"]?.ToString()?.Trim().ToUpperInvariant();
                if (!string.IsNullOrEmpty(u)
                    && Guid.TryParse(u, out Guid g) && g != Guid.Empty
                    && u != "FFFFFFFF-FFFF-FFFF-FFFF-FFFFFFFFFFFF"   // unprogrammed, per SMBIOS
                    && u != "03000200-0400-0500-0006-000700080009")  // placeholder many boards report
                    basis = "SMBIOS:" + u;
            }
        }
        catch { }

        // No usable SMBIOS UUID — fall back so every machine still gets a hash.
        if (basis is null)
        {
            try
            {
                // The 64-bit registry view is forced so a 32-bit process reads the same
                // MachineGuid as a 64-bit one.
                using var key = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine,
                                    Microsoft.Win32.RegistryView.Registry64)
                               .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                string? guid = key?.GetValue("MachineGuid")?.ToString();
                if (!string.IsNullOrEmpty(guid))
                    basis = "MG:" + guid.ToUpperInvariant();
            }
            catch { }
        }
        if (basis is null)
            basis = "NAME:" + Environment.MachineName;

        // The "LostWithinMachine:" prefix and the scheme labels are part of the hash, so changing
        // either gives every machine a new identity and the server no longer recognises it.
        byte[] bytes = SHA256.HashData(Encoding.UTF8.GetBytes("LostWithinMachine:" + basis));
        // Always 64 lowercase hex characters, so MachineShort's [..8] cannot run out.
        return Convert.ToHexStringLower(bytes);
    }

    /// <summary>Register this machine — sends the key hash.</summary>
    public static Task<ActivationResult> ActivateAsync(string url, string keyHash, CancellationToken ct)
        => CallAsync(url, "activate", keyHash, ct);

    /// <summary>Check without registering.</summary>
    public static Task<ActivationResult> CheckAsync(string url, string keyHash, CancellationToken ct)
        => CallAsync(url, "check", keyHash, ct);

    static async Task<ActivationResult> CallAsync(string url, string action, string keyHash, CancellationToken ct)
    {
        try
        {
            // The anonymous member names are the JSON field names the server reads; renaming one
            // changes the payload.
            using var resp = await Http.PostAsJsonAsync(url,
                new { action, keyHash, machine = MachineId }, ct);
            // Any non-success status counts as unreachable, whatever the body says.
            if (!resp.IsSuccessStatusCode) return ActivationResult.Unreachable;

            var r = await resp.Content.ReadFromJsonAsync<Response>(ct);
            if (r is null) return ActivationResult.Unreachable;
            if (r.ok) return ActivationResult.Ok;

            // An error code not listed here is also reported as unreachable, not as a key problem.
            return r.error switch
            {
                "invalid" => ActivationResult.Invalid,
                "used"    => ActivationResult.Used,
                "revoked" => ActivationResult.Revoked,
                _         => ActivationResult.Unreachable,
            };
        }
        // A caller cancel (window closing) is not reported as "unreachable".
        catch (Exception) when (!ct.IsCancellationRequested) { return ActivationResult.Unreachable; }
    }

    sealed class Response
    {
        public bool ok { get; set; }
        public string? error { get; set; }
    }
}
