/*
 * Holds the subject and body text of a diagnostics message.
 */
namespace MireVel.Models.Bd2Api;

public class DiagnosticsEmail
{
    public string Subject { get; set; }
    public string Body { get; set; }
}
