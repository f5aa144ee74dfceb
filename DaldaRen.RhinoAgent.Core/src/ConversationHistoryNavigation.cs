namespace DaldaRen.RhinoAgent.Core;

/// <summary>
/// Tracks which agent conversation the window shows. Every navigation (a new conversation, a
/// created session, a history pick) bumps Revision and cancels the restore it replaces, so work
/// started for an earlier conversation can tell it is stale and drop its results.
/// </summary>
public sealed class ConversationHistoryNavigation : IDisposable
{
    private RestoreRequest? _restore;

    public bool IsRestoring => _restore is not null;

    public string? SessionId { get; private set; }

    public int Revision { get; private set; }

    public void StartNewConversation() => Navigate(null, null);

    public void UseCreatedSession(string sessionId) => Navigate(sessionId, null);

    /// <summary>
    /// Returns null, leaving everything as it is, when the session is the one already shown or
    /// being restored.
    /// </summary>
    public RestoreRequest? SelectHistory(string sessionId)
    {
        if (sessionId == SessionId)
            return null;
        var request = new RestoreRequest();
        Navigate(sessionId, request);
        return request;
    }

    public bool IsCurrent(RestoreRequest request) =>
        ReferenceEquals(_restore, request) && !request.CancellationToken.IsCancellationRequested;

    /// <summary>
    /// Ends the restore if it is still the current one; the restored session stays selected.
    /// </summary>
    public void Complete(RestoreRequest request)
    {
        if (ReferenceEquals(_restore, request))
            _restore = null;
    }

    public void Dispose() => _restore = Cancel(_restore);

    private void Navigate(string? sessionId, RestoreRequest? restore)
    {
        Cancel(_restore);
        _restore = restore;
        SessionId = sessionId;
        Revision++;
    }

    private static RestoreRequest? Cancel(RestoreRequest? request)
    {
        // The source is cancelled but not disposed: a superseded restore may still read its token.
        request?.Source.Cancel();
        return null;
    }

    public sealed class RestoreRequest
    {
        internal CancellationTokenSource Source { get; } = new();

        public CancellationToken CancellationToken => Source.Token;
    }
}
