/*
 * Tests for PatLeaseClient that run each call against a fake HttpMessageHandler, so no network is
 * involved. The handler records the last request and its body and replies with a fixed status and
 * body. The tests then check the URL, method, Authorization header and JSON the client sent, and
 * the Code on the PatLeaseException it throws. Each test builds its own client and handler through
 * Client, so no state is shared between tests.
 */
using System.Net;
using PriroTec.Pat.Lease;

namespace PriroTec.Pat.Lease.Tests;

public class PatLeaseClientTests
{
    private const string Issued = """{"succeeded":true,"result":{"token":"child","keyId":"k1","expiresAtUtc":"2026-12-13T10:00:00+00:00"}}""";

    [Fact]
    public async Task MintPostsNormalisedBodyAndReadsLease() {
        var (client, handler) = Client(HttpStatusCode.OK, Issued);

        // The arguments are parent, lifetime, label, scopes, audience, machineId, actorRole,
        // projects, and then includeShared when given. Here the blank strings and empty lists
        // should all be sent as null.
        var lease = await client.MintAsync(new PatLeaseRequest(" parent ", 300, "ci", [], null, " ", " ", []));

        Assert.Equal(new PatLease("child", "k1", new DateTimeOffset(2026, 12, 13, 10, 0, 0, TimeSpan.Zero)), lease);
        Assert.Equal(HttpMethod.Post, handler.Request!.Method);
        // BaseAddress ends in "/api/", and the expected URL keeps that prefix in front of
        // identity/pat.
        Assert.Equal("http://id.test/api/identity/pat", handler.Request.RequestUri!.AbsoluteUri);
        // The " parent " PAT is trimmed before it goes into the Bearer header.
        Assert.Equal("Bearer parent", handler.Request.Headers.Authorization!.ToString());
        Assert.Equal("""{"machineId":null,"scopes":null,"audience":null,"label":"ci","lifetimeSeconds":300,"actorRole":null,"projects":null,"includeShared":null}""", handler.Body);

        // The handler keeps only the last request, so this second call replaces Body. The
        // assertion below checks only this call, where " ops " should be trimmed to "ops".
        await client.MintAsync(new PatLeaseRequest("parent", 60, "ci", ["read"], "aud", "m1", " ops ", ["p1"], true));

        Assert.Equal("""{"machineId":"m1","scopes":["read"],"audience":"aud","label":"ci","lifetimeSeconds":60,"actorRole":"ops","projects":["p1"],"includeShared":true}""", handler.Body);
    }

    [Fact]
    public async Task RevokeDeletesEscapedKeyAndAcceptsEmptyResult() {
        var (client, handler) = Client(HttpStatusCode.OK, """{"succeeded":true,"result":null}""");

        // The key " a/b c " should be trimmed and then escaped as one path segment, giving
        // a%2Fb%20c.
        await client.RevokeAsync(" parent ", " a/b c ");

        Assert.Equal(HttpMethod.Delete, handler.Request!.Method);
        Assert.Equal("http://id.test/api/identity/pat/a%2Fb%20c", handler.Request.RequestUri!.AbsoluteUri);
        Assert.Equal("Bearer parent", handler.Request.Headers.Authorization!.ToString());
    }

    [Fact]
    public async Task MissingInputFailsWithItsCodeBeforeSending() {
        var (client, handler) = Client(HttpStatusCode.OK, Issued);

        // Each of these calls should fail on its own blank field.
        await AssertCode("lease.parent_required", () => client.MintAsync(new PatLeaseRequest(" ", 60, "ci")));
        await AssertCode("lease.label_required", () => client.MintAsync(new PatLeaseRequest("parent", 60, " ")));
        await AssertCode("lease.parent_required", () => client.RevokeAsync("", "k1"));
        await AssertCode("lease.key_required", () => client.RevokeAsync("parent", " "));
        // A null Request shows that none of the four calls reached the handler, so the checks run
        // before any send.
        Assert.Null(handler.Request);
    }

    [Fact]
    public async Task ErrorStatusTakesServiceCodeElseHttpStatus() {
        // On a non-success status, a JSON body with a code gives that code. A non-JSON body falls
        // back to "http." followed by the numeric status.
        await AssertCode("pat.scope_exceeded", () => Client(HttpStatusCode.Forbidden, """{"succeeded":false,"code":"pat.scope_exceeded"}""").Client.RevokeAsync("parent", "k1"));
        await AssertCode("http.500", () => Client(HttpStatusCode.InternalServerError, "<html>boom</html>").Client.RevokeAsync("parent", "k1"));

        var (client, handler) = Client(HttpStatusCode.Unauthorized, "");
        handler.Challenge = "Bearer";
        // An empty 401 body gives no service code, so the error should carry the WWW-Authenticate
        // challenge in its message.
        var ex = await AssertCode("http.401", () => client.RevokeAsync("parent", "k1"));
        Assert.Contains("WWW-Authenticate=Bearer", ex.Message);
    }

    /// <summary>
    /// Each row pairs a 200 body with the code MintAsync should throw. A succeeded envelope whose
    /// result is null still fails as api.empty_result.
    /// </summary>
    [Theory]
    [InlineData("not json", "envelope.parse")]
    [InlineData("null", "envelope.null")]
    [InlineData("""{"succeeded":false,"code":"pat.denied","message":"no"}""", "pat.denied")]
    [InlineData("""{"succeeded":true,"result":null}""", "api.empty_result")]
    public async Task MintEnvelopeFaultsCarryTheirCode(string body, string code) {
        await AssertCode(code, () => Client(HttpStatusCode.OK, body).Client.MintAsync(new PatLeaseRequest("parent", 60, "ci")));
    }

    /// <summary>
    /// Returns the exception so callers can make further checks on it, such as its message.
    /// </summary>
    private static async Task<PatLeaseException> AssertCode(string code, Func<Task> call) {
        var ex = await Assert.ThrowsAsync<PatLeaseException>(call);
        Assert.Equal(code, ex.Code);
        return ex;
    }

    private static (PatLeaseClient Client, Handler Handler) Client(HttpStatusCode status, string body) {
        var handler = new Handler(status, body);
        return (new PatLeaseClient(new HttpClient(handler) { BaseAddress = new Uri("http://id.test/api/") }), handler);
    }

    /// <summary>Records the last request and its body, and answers with the status and body it was given.</summary>
    private sealed class Handler(HttpStatusCode status, string body) : HttpMessageHandler
    {
        public HttpRequestMessage? Request;
        public string? Body;
        public string? Challenge;

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) {
            Request = request;
            // The body is read here, while the content can still be read, so tests can compare the
            // exact JSON the client sent.
            Body = request.Content is null ? null : await request.Content.ReadAsStringAsync(cancellationToken);
            var response = new HttpResponseMessage(status) { Content = new StringContent(body) };
            // Challenge is set after the handler is built, so only the test that sets it gets the
            // WWW-Authenticate header.
            if (Challenge is not null) response.Headers.WwwAuthenticate.ParseAdd(Challenge);
            return response;
        }
    }
}
