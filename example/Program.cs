// Example: mint a short-lived sibling PAT, print it, then revoke it early.
// Usage: dotnet run --project example -- <baseAddress> <parentPat> <label> <lifetimeSeconds> [scope ...]
using PriroTec.Pat.Lease;

if (args.Length < 4) {
    Console.Error.WriteLine("usage: <baseAddress> <parentPat> <label> <lifetimeSeconds> [scope ...]");
    return 2;
}

var client = new PatLeaseClient(new HttpClient { BaseAddress = new Uri(args[0]) });
try {
    var lease = await client.MintAsync(new PatLeaseRequest(args[1], int.Parse(args[3]), args[2], args[4..]));
    Console.WriteLine($"token:   {lease.Token}");
    Console.WriteLine($"keyId:   {lease.KeyId}");
    Console.WriteLine($"expires: {lease.ExpiresAtUtc:O}");
    await client.RevokeAsync(args[1], lease.KeyId);
    Console.WriteLine($"revoked: {lease.KeyId}");
    return 0;
} catch (PatLeaseException ex) {
    Console.Error.WriteLine($"{ex.Code}: {ex.Message}");
    return 1;
}
