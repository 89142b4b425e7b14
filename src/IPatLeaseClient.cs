namespace PriroTec.Pat.Lease;

/// <summary>
/// Kısa ömürlü kardeş-PAT (lease) kiralayan client. Çağıran, KENDİ PAT'ı ile (Bearer) daha dar kapsamlı
/// kısa ömürlü bir kardeş-PAT ister; yüzey yalnız mint + (opsiyonel) revoke.
/// </summary>
public interface IPatLeaseClient
{
    /// <summary>
    /// <see cref="PatLeaseRequest.ParentPat"/> (kiralayan) ile <c>POST /identity/pat</c> üzerinden kardeş-PAT'ı mint'le.
    /// </summary>
    Task<PatLease> MintAsync(PatLeaseRequest request, CancellationToken cancellationToken = default);

    /// <summary>
    /// İsteğe bağlı erken iade — <c>DELETE /identity/pat/{keyId}</c> (Bearer = ParentPat).
    /// </summary>
    Task RevokeAsync(string parentPat, string keyId, CancellationToken cancellationToken = default);
}
