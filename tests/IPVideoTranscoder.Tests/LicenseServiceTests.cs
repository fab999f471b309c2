/*
 * Tests LicenseService with an HttpClient whose handler answers every request with one fixed
 * status and body, so nothing leaves the process. The checks cover input validation that throws
 * before any request, the server's error message surfacing through LicenseApiException, local
 * refusal of malformed keys, and a system signature persisted in the data folder so a second
 * service on that folder returns the same value.
 */
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using IPVideoTranscoder.Licensing;
using IPVideoTranscoder.Models;

namespace IPVideoTranscoder.Tests;

public sealed class LicenseServiceTests : IDisposable
{
    private readonly string _folder = TestFolder.Create();

    public void Dispose() => TestFolder.Delete(_folder);

    /// <summary>The licensing service here refuses every request, as the unreachable one does.</summary>
    private LicenseService Create(HttpStatusCode status = HttpStatusCode.Forbidden, string body = "") =>
        new(_folder, new HttpClient(new RefusingHandler(status, body)) { BaseAddress = new Uri("https://licensing.invalid") },
            Convert.ToBase64String(new byte[32]), "test-key");

    [Fact]
    public async Task RegistrationRejectsBadInputBeforeAnyRequest()
    {
        var service = Create();
        // Each call breaks one rule: a blank name, an address not shaped like an email, a country
        // that is not a two-letter code, a phone number with spaces, and a verification code
        // containing letters. Any request would get 403 and a LicenseApiException, so an
        // ArgumentException shows the check ran first.
        await Assert.ThrowsAsync<ArgumentException>(() => service.RegisterTrialAsync(" ", "", "a@b.io", "IN", "+91", "9876543210"));
        await Assert.ThrowsAsync<ArgumentException>(() => service.RegisterTrialAsync("Ann", "", "not-an-email", "IN", "+91", "9876543210"));
        await Assert.ThrowsAsync<ArgumentException>(() => service.RegisterTrialAsync("Ann", "", "a@b.io", "India", "+91", "9876543210"));
        await Assert.ThrowsAsync<ArgumentException>(() => service.RegisterTrialAsync("Ann", "", "a@b.io", "IN", "+91", "12 3"));
        await Assert.ThrowsAsync<ArgumentException>(() => service.VerifyTrialEmailAsync("id", "12ab56"));
    }

    [Fact]
    public async Task ActivationRefusedCarriesTheServerMessageAndLeavesTheStateUnregistered()
    {
        // The message is taken from error.message in the JSON body and the HTTP status is kept on
        // the exception.
        var service = Create(HttpStatusCode.Forbidden, "{\"error\":{\"message\":\"License key revoked.\"}}");
        var error = await Assert.ThrowsAsync<LicenseApiException>(() => service.ActivateAsync("ABCDEF-123456-GHIJKL"));
        Assert.Equal("License key revoked.", error.Message);
        Assert.Equal(HttpStatusCode.Forbidden, error.StatusCode);
        var status = await service.GetStatusAsync();
        Assert.Equal(LicenseState.Unregistered, status.State);
        Assert.False(service.IsRegistered);
        // A 502 during trial registration also surfaces as LicenseApiException rather than some
        // other exception type.
        await Assert.ThrowsAsync<LicenseApiException>(() => Create(HttpStatusCode.BadGateway).RegisterTrialAsync("Ann", "", "a@b.io", "IN", "+91", "9876543210"));
    }

    [Fact]
    public async Task AMalformedKeyIsRefusedWithoutARequest()
    {
        var service = Create();
        // A request here would be refused and throw, so a plain false shows that keys not in the
        // form of three six-character groups are rejected locally.
        Assert.False(await service.ActivateAsync("ABC-123"));
        Assert.False(await service.ActivateAsync("ABCDEF-123456-GHIJKL-MNO"));
    }

    [Fact]
    public async Task SystemSignatureIsStableAcrossRestarts()
    {
        var first = await Create().GetSystemSignatureAsync();
        // The signature is IPT- followed by four groups of eight upper-case hex digits, and a new
        // service on the same folder reads back the same value.
        Assert.Matches(new Regex("^IPT-[0-9A-F]{8}-[0-9A-F]{8}-[0-9A-F]{8}-[0-9A-F]{8}$"), first);
        Assert.Equal(first, await Create().GetSystemSignatureAsync());
        Assert.True(File.Exists(Path.Combine(_folder, "license-v2.dat")));
    }

    /// <summary>
    /// Returns the given status and JSON body for every request, attaching the request so error
    /// handling can read it.
    /// </summary>
    internal sealed class RefusingHandler(HttpStatusCode status, string body) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            Task.FromResult(new HttpResponseMessage(status) { Content = new StringContent(body, Encoding.UTF8, "application/json"), RequestMessage = request });
    }
}
