/*
 * Tests the local handoff server on its own. Each test instance serves a fresh temp file, and
 * Dispose stops every handoff so that the next test starts clean. The tests cover a wrong token, a
 * CORS preflight, and the rule that /info answers any origin but grants the CORS header only to
 * LorraVel's origins. Get is also used by SendTests to send requests with an Origin header.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Xunit;

namespace LorraVel.Revit.Tests;

/// <summary>The handoff's rules: only its own token, and only LorraVel's origins, get the model.</summary>
public class HandoffTests : IDisposable
{
    private readonly LocalHandoff _handoff = LocalHandoff.Serve(Path.GetTempFileName(), 1);
    private readonly HttpClient _http = new();

    public void Dispose()
    {
        LocalHandoff.StopAll();
        _http.Dispose();
    }

    internal static Task<HttpResponseMessage> Get(HttpClient http, string url, string origin, string method = "GET") =>
        http.SendAsync(new HttpRequestMessage(new HttpMethod(method), url) { Headers = { { "Origin", origin } } });

    [Fact]
    public async Task AnotherToken_IsNotFound()
    {
        // The last 32 characters of BaseUrl are the token. Replacing them with zeros keeps the
        // same host and port but asks for a token the handoff did not issue.
        var guessed = _handoff.BaseUrl[..^32] + new string('0', 32);

        Assert.Equal(HttpStatusCode.NotFound, (await Get(_http, guessed + "/model.ifc", Links.Site)).StatusCode);
    }

    [Fact]
    public async Task Preflight_AllowsGetAndOptions()
    {
        var response = await Get(_http, _handoff.BaseUrl + "/model.ifc", Links.Site, "OPTIONS");

        Assert.Equal(HttpStatusCode.NoContent, response.StatusCode);
        Assert.Equal("GET, OPTIONS", string.Join(", ", response.Headers.GetValues("Access-Control-Allow-Methods")));
    }

    [Theory]
    [InlineData("https://evil.example", false)]
    [InlineData("http://localhost:5173", true)]
    public async Task Cors_IsGivenOnlyToLorraVelsOrigins(string origin, bool allowed)
    {
        var response = await Get(_http, _handoff.BaseUrl + "/info", origin);

        // The request still succeeds for a foreign origin; only the Access-Control-Allow-Origin
        // header is withheld, so a browser on that origin cannot read the reply.
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Equal(allowed, response.Headers.Contains("Access-Control-Allow-Origin"));
    }
}
