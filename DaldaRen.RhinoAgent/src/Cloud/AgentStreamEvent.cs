using System.Text.Json;

namespace DaldaRen.RhinoAgent.Cloud;

/// <summary>
/// One server-sent event of an agent reply: its type, the payload's "text" (set for "text-delta")
/// and the payload, which is always a JSON object (empty when the event carried none), so
/// Payload.TryGetProperty never throws.
/// </summary>
internal sealed class AgentStreamEvent
{
    private static readonly JsonElement EmptyPayload = JsonDocument.Parse("{}").RootElement.Clone();

    public AgentStreamEvent(string type, string? text = null, JsonElement payload = default)
    {
        Type = type;
        Text = text;
        Payload = payload.ValueKind == JsonValueKind.Object ? payload : EmptyPayload;
    }

    public string Type { get; }

    public string? Text { get; }

    public JsonElement Payload { get; }

    /// <summary>
    /// Builds an event from its "event:" type and "data:" text; data that is not a JSON object
    /// becomes the event's text with an empty payload.
    /// </summary>
    public static AgentStreamEvent FromData(string type, string data)
    {
        try
        {
            using var document = JsonDocument.Parse(data);
            var payload = document.RootElement.Clone();
            if (payload.ValueKind != JsonValueKind.Object)
                return new AgentStreamEvent(type, data);
            var text = payload.TryGetProperty("text", out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
            return new AgentStreamEvent(type, text, payload);
        }
        catch (JsonException)
        {
            return new AgentStreamEvent(type, data);
        }
    }
}
