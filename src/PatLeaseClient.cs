/*
 * Mints and revokes short-lived sibling PATs over HTTP, each call sending the caller's own PAT as
 * a Bearer token. MintAsync checks the request, builds a wire record with blank optional fields
 * set to null, posts it and turns the unwrapped result into a PatLease, while RevokeAsync sends a
 * DELETE for one key id. Both pass the response to ReadEnvelopeAsync, which raises
 * PatLeaseException with a code for any HTTP failure, unreadable body or unsuccessful envelope.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace PriroTec.Pat.Lease;

/// <summary>
/// mint + revoke over <c>/identity/pat</c>.
/// The parent caller authenticates as Bearer with its OWN PAT. Envelope <c>{"Succeeded","Result","Code","Message"}</c>;
/// PatIssueResponse <c>{"Token","KeyId","ExpiresAtUtc"}</c>.
/// </summary>
public sealed class PatLeaseClient : IPatLeaseClient
{
    /// <summary>
    /// Web defaults write camelCase property names and read them case-insensitively, so the
    /// PascalCase envelope and wire records still bind.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly HttpClient _httpClient;
    /// <summary>
    /// Relative path with no leading slash, resolved against the injected HttpClient's BaseAddress.
    /// </summary>
    private const string PatPath = "identity/pat";

    public PatLeaseClient(HttpClient httpClient) {
        _httpClient = httpClient;
    }

    public async Task<PatLease> MintAsync(PatLeaseRequest request, CancellationToken cancellationToken = default) {
        ArgumentNullException.ThrowIfNull(request);
        if (string.IsNullOrWhiteSpace(request.ParentPat))
            throw new PatLeaseException("lease.parent_required", "ParentPat zorunlu (Bearer auth).");
        if (string.IsNullOrWhiteSpace(request.Label))
            throw new PatLeaseException("lease.label_required", "Label zorunlu.");

        // Blank strings and empty arrays become null, and IncludeShared false becomes null too, so
        // only a true value is sent; ChildScopes goes out as Scopes.
        var wire = new PatIssueWire(
            string.IsNullOrWhiteSpace(request.MachineId) ? null : request.MachineId,
            request.ChildScopes is { Length: > 0 } ? request.ChildScopes : null,
            string.IsNullOrWhiteSpace(request.Audience) ? null : request.Audience,
            request.Label,
            request.LifetimeSeconds,
            string.IsNullOrWhiteSpace(request.ActorRole) ? null : request.ActorRole.Trim(),
            request.Projects is { Length: > 0 } ? request.Projects : null,
            request.IncludeShared ? true : null
        );

        using var httpRequest = new HttpRequestMessage(HttpMethod.Post, PatPath) {
            Content = JsonContent.Create(wire, options: Json)
        };
        // The token is trimmed because the check above only rejects all-whitespace values, not
        // padded ones.
        httpRequest.Headers.Authorization = new AuthenticationHeaderValue("Bearer", request.ParentPat.Trim());

        using var response = await _httpClient.SendAsync(httpRequest, cancellationToken);
        var result = await ReadEnvelopeAsync<PatIssueWireResponse>(response, "mint", cancellationToken, requireResult: true);
        return new PatLease(result.Token, result.KeyId, result.ExpiresAtUtc);
    }

    public async Task RevokeAsync(string parentPat, string keyId, CancellationToken cancellationToken = default) {
        if (string.IsNullOrWhiteSpace(parentPat))
            throw new PatLeaseException("lease.parent_required", "ParentPat zorunlu (Bearer auth).");
        if (string.IsNullOrWhiteSpace(keyId))
            throw new PatLeaseException("lease.key_required", "KeyId zorunlu.");

        // The key id is trimmed and escaped so a slash or space in it stays inside one path
        // segment.
        using var httpRequest = new HttpRequestMessage(HttpMethod.Delete, $"{PatPath}/{Uri.EscapeDataString(keyId.Trim())}");
        httpRequest.Headers.Authorization = new AuthenticationHeaderValue("Bearer", parentPat.Trim());

        using var response = await _httpClient.SendAsync(httpRequest, cancellationToken);
        // Revoke needs no payload, so a successful envelope with a null Result is accepted and the
        // value discarded.
        await ReadEnvelopeAsync<object>(response, "revoke", cancellationToken, requireResult: false);
    }

    /// <summary>
    /// The body is read before the status check so that error responses can also supply their text
    /// and code.
    /// </summary>
    private static async Task<T> ReadEnvelopeAsync<T>(HttpResponseMessage response, string context, CancellationToken cancellationToken, bool requireResult = true) {
        var body = await response.Content.ReadAsStringAsync(cancellationToken);

        if (!response.IsSuccessStatusCode) {
            // An empty error body falls back to the reason phrase plus the WWW-Authenticate
            // header, e.g. "Unauthorized; WWW-Authenticate=Bearer".
            var detail = string.IsNullOrWhiteSpace(body) ? $"{response.ReasonPhrase}; WWW-Authenticate={response.Headers.WwwAuthenticate}" : Trim(body);
            // The code comes from the error body's envelope if it has one, otherwise from the
            // status, e.g. "http.403".
            throw new PatLeaseException(ExtractCode(body) ?? $"http.{(int)response.StatusCode}", $"HTTP {(int)response.StatusCode} {context} :: {detail}");
        }

        ServiceResponseEnvelope<T>? envelope;
        try {
            envelope = JsonSerializer.Deserialize<ServiceResponseEnvelope<T>>(body, Json);
        } catch (JsonException ex) {
            throw new PatLeaseException("envelope.parse", $"{context} zarf cozulemedi: {Trim(body)} :: {ex.Message}");
        }
        if (envelope is null) throw new PatLeaseException("envelope.null", $"Bos zarf: {context}");
        if (!envelope.Succeeded) throw new PatLeaseException(envelope.Code ?? "api.fail", envelope.Message ?? $"{context} basarisiz");
        if (requireResult && envelope.Result is null) throw new PatLeaseException("api.empty_result", $"{context} succeeded ama result bos");
        return envelope.Result!;
    }

    private static string? ExtractCode(string body) {
        if (string.IsNullOrWhiteSpace(body)) return null;
        // Errors here are swallowed so that a non-JSON error body still yields the http.{status}
        // code above.
        try { return JsonSerializer.Deserialize<ServiceResponseEnvelope<object>>(body, Json)?.Code; } catch (JsonException) { return null; }
    }

    /// <summary>
    /// Caps text in exception messages: a 500-character body becomes its first 300 characters plus
    /// "...".
    /// </summary>
    private static string Trim(string s) { return s.Length > 300 ? s[..300] + "..." : s; }

    private sealed record ServiceResponseEnvelope<T>(bool Succeeded, T? Result, string? Code, string? Message);

    private sealed record PatIssueWire(
        string? MachineId,
        string[]? Scopes,
        string? Audience,
        string Label,
        int LifetimeSeconds,
        string? ActorRole,
        string[]? Projects,
        bool? IncludeShared
    );
    private sealed record PatIssueWireResponse(string Token, string KeyId, DateTimeOffset ExpiresAtUtc);
}
