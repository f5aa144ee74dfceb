using System.Globalization;
using System.Net;
using DaldaRen.RhinoAgent.Cloud;
using DaldaRen.RhinoAgent.Core;
using Xunit;

namespace DaldaRen.RhinoAgent.Tests;

public class CloudClientTests
{
    /// <summary>
    /// Callers own the returned session and must dispose it; the default password lets later calls
    /// sign in again with the same email.
    /// </summary>
    internal static async Task<TestEnvironmentSession> SignInAsync(string email, string password = "secret-1")
    {
        var session = new TestEnvironmentSession();
        await session.LoginWithEmailAsync(email, password, CancellationToken.None);
        return session;
    }

    [Fact]
    public async Task RegisteredEmailRefusesAnotherPassword()
    {
        var email = TestServices.NewEmail();
        using var owner = await SignInAsync(email);
        using var intruder = new TestEnvironmentSession();

        // A second sign-in with the same email and another password must fail and leave the
        // owner's session untouched, still on the Free plan with zero credits.
        var refusal = await Assert.ThrowsAsync<InvalidOperationException>(
            () => intruder.LoginWithEmailAsync(email, "wrong-password", CancellationToken.None));

        Assert.Equal("Incorrect email or password.", refusal.Message);
        Assert.False(intruder.IsAuthenticated);
        var profile = await owner.GetProfileAsync();
        Assert.Equal(("Free", 0m, email), (profile.Plan, profile.Credits, profile.Email));
    }

    [Fact]
    public async Task ApiRefusesARequestWithAWrongSignature()
    {
        using var session = await SignInAsync(TestServices.NewEmail());
        // Whole Unix seconds in invariant culture. The same timestamp and nonce go into both the
        // headers and the signed parameters, so the token is the only thing that differs from a
        // valid signature.
        var timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture);
        var nonce = Guid.NewGuid().ToString("N");
        var parameters = new Dictionary<string, string> { ["timestamp"] = timestamp, ["nonce"] = nonce };
        using var request = new HttpRequestMessage(HttpMethod.Get, TestServices.Host.ApiBaseUrl + "/account/profile");
        request.Headers.Authorization = new("Bearer", session.Token);
        request.Headers.Add("X-DaldaRen-Visitor", "visitor-1");
        request.Headers.Add("X-DaldaRen-Timestamp", timestamp);
        request.Headers.Add("X-DaldaRen-Nonce", nonce);
        // Signed with another token than the one the request carries.
        request.Headers.Add(TestApiRequestSigner.CreateSignatureHeaderName("/api/account/profile"),
            TestApiRequestSigner.Sign("another-token", "visitor-1", parameters));

        using var http = new HttpClient();
        using var response = await http.SendAsync(request);

        // The bearer token belongs to a live session, so the refusal can only come from the
        // signature.
        Assert.Equal(HttpStatusCode.Forbidden, response.StatusCode);
        Assert.Contains("The request signature is invalid.", await response.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task AgentStreamCarriesTextArtifactPendingActionAndError()
    {
        var email = TestServices.NewEmail();
        using var session = await SignInAsync(email);
        // Six credits pay for exactly one Nano Banana 2 generation, so the second request below
        // meets a zero balance.
        TestServices.Host.Grant(email, credits: 6);
        using var agent = new RhinoAgentClient();
        var token = session.Token!;
        var conversation = await agent.CreateSessionAsync(token, "Rhino · Cloud test");
        // Runtime serial number 7 and the selected id must come back on the pending action
        // unchanged.
        var document = new RhinoAgentDocument(7, "Chairs.3dm", "Millimeters", new[] { "object-1" });

        var events = new List<AgentStreamEvent>();
        await agent.StreamAsync(token, conversation.Id, "Generate an image of a red chair and insert it", null, document, "en",
            "nano banana 2", events.Add);

        Assert.Contains("made with Nano Banana 2 for 6 coins", string.Concat(events.Select(item => item.Text)));
        var artifact = Assert.Single(events.SelectMany(RhinoAgentClient.ArtifactsFrom));
        Assert.Equal(("image", "png"), (artifact.Kind, artifact.Format));
        Assert.Equal(new byte[] { 0x89, 0x50, 0x4E, 0x47 }, (await agent.DownloadAsync(artifact.Url)).Take(4));
        // Events without a pending action yield null and are dropped by OfType, so exactly one
        // must remain.
        var action = Assert.Single(events.Select(RhinoAgentClient.PendingActionFrom).OfType<RhinoPendingAction>());
        Assert.Equal(("insert-image", artifact.Url, 7u), (action.Action, action.Artifact?.Url, action.Document?.RuntimeSerialNumber));
        Assert.Null(action.Destination);
        Assert.Equal(new[] { "object-1" }, action.Document!.SelectedObjectIds);

        var continuation = new List<AgentStreamEvent>();
        // Declining resumes the same conversation, and the reply starts with the declined message
        // instead of ending silently.
        await agent.ResumeActionAsync(token, action.ActionId, false, false, "The user declined the Rhino action.", 7, null, null, continuation.Add);
        Assert.StartsWith("The action was declined.", string.Concat(continuation.Select(item => item.Text)));

        var refused = new List<AgentStreamEvent>();
        await agent.StreamAsync(token, conversation.Id, "Generate an image of a blue chair", null, document, "en", "nano banana 2", refused.Add);
        // A refused generation arrives as an error event inside the stream, not as an exception.
        var error = Assert.Single(refused, item => item.Type == "error");
        Assert.Equal("Not enough credits: this generation costs 6 coins and your balance is 0.", error.Payload.GetProperty("message").GetString());
    }
}

/// <summary>
/// This collection keeps tests that move the host clock from running in parallel with each other.
/// </summary>
[Collection(ServicesClockCollection.Name)]
public class CloudSessionExpiryTests
{
    [Fact]
    public async Task ExpiredTokenLeavesTheSessionSignedOut()
    {
        using var session = await CloudClientTests.SignInAsync(TestServices.NewEmail());
        // Thirty-one days puts the token past expiry. The finally block winds the clock back so
        // later tests still get live tokens.
        TestServices.Host.AdvanceClock(TimeSpan.FromDays(31));
        try
        {
            var refusal = await Assert.ThrowsAsync<InvalidOperationException>(() => session.GetProfileAsync());

            Assert.Contains("expired", refusal.Message);
            // An expiry refusal must also sign the session out and clear its token, not only fail
            // the call.
            Assert.False(session.IsAuthenticated);
            Assert.Null(session.Token);
        }
        finally
        {
            TestServices.Host.AdvanceClock(TimeSpan.FromDays(-31));
        }
    }
}
