/*
 * Carries one call notification from the call monitor to its consumers; direction and state are
 * plain strings compared case-insensitively.
 */
namespace Egw3cxApp.Models;

public class CallEvent
{
    public string EventType { get; set; } = "";
    public string CallId { get; set; } = "";
    public string CallerNumber { get; set; } = "";
    public string CallerName { get; set; } = "";
    public string CalledNumber { get; set; } = "";
    public string Direction { get; set; } = "";
    public int Duration { get; set; }
    /// <summary>
    /// Defaults to local time at construction, and Duration defaults to 0.
    /// </summary>
    public DateTime Timestamp { get; set; } = DateTime.Now;

    public bool IsIncoming => Direction.Equals(
        "Inbound", StringComparison.OrdinalIgnoreCase);

    public bool IsRinging => EventType.Equals(
        "Ringing", StringComparison.OrdinalIgnoreCase);
}
