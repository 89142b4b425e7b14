/*
 * Records carry a lease request's inputs and a lease's token, key id and expiry, and an exception
 * attaches a string code to its message.
 */
namespace PriroTec.Pat.Lease;

public sealed record PatLeaseRequest(
    string ParentPat,
    int LifetimeSeconds,
    string Label,
    string[]? ChildScopes = null,
    string? Audience = null,
    string? MachineId = null,
    string? ActorRole = null,
    string[]? Projects = null,
    bool IncludeShared = false);

public sealed record PatLease(
    string Token,
    string KeyId,
    DateTimeOffset ExpiresAtUtc);

public sealed class PatLeaseException : Exception
{
    /// <summary>
    /// The code goes to Code and the message to the base Exception.
    /// </summary>
    public PatLeaseException(string code, string message)
        : base(message) => Code = code;

    public string Code { get; }
}
