// Stand-in for the identity service's /identity/pat endpoints, not the service: it mints random
// sibling tokens, keeps them in memory per parent PAT and forgets them on revoke, so the library's
// example can run here.
using System.Collections.Concurrent;
using System.Security.Cryptography;

var leases = new ConcurrentDictionary<string, string>();
var app = WebApplication.Create(args);

app.MapPost("/identity/pat", (HttpContext context, PatIssue issue) => {
    if (Bearer(context) is not { } parent) return Challenge(context);
    if (issue.LifetimeSeconds <= 0)
        return Results.BadRequest(new Envelope(false, null, "pat.lifetime_invalid", "lifetimeSeconds must be above 0."));
    var keyId = Guid.NewGuid().ToString("N");
    leases[keyId] = parent;
    var token = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
    return Results.Ok(new Envelope(true, new PatIssued(token, keyId, DateTimeOffset.UtcNow.AddSeconds(issue.LifetimeSeconds)), null, null));
});

app.MapDelete("/identity/pat/{keyId}", (HttpContext context, string keyId) => {
    if (Bearer(context) is not { } parent) return Challenge(context);
    if (!leases.TryRemove(new KeyValuePair<string, string>(keyId, parent)))
        return Results.NotFound(new Envelope(false, null, "pat.not_found", $"No key {keyId} for this parent PAT."));
    return Results.Ok(new Envelope(true, null, null, null));
});

app.Run();

static string? Bearer(HttpContext context) {
    var header = context.Request.Headers.Authorization.ToString();
    var token = header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header[7..].Trim() : "";
    return token.Length > 0 ? token : null;
}

static IResult Challenge(HttpContext context) {
    context.Response.Headers.WWWAuthenticate = "Bearer";
    return Results.Unauthorized();
}

record PatIssue(int LifetimeSeconds);
record PatIssued(string Token, string KeyId, DateTimeOffset ExpiresAtUtc);
record Envelope(bool Succeeded, object? Result, string? Code, string? Message);
