/*
 * Carries the result of one status check: process presence and count, SDK availability, connection
 * state, any blocking issue, and a UTC timestamp.
 */
namespace WelreTro;

public class QbStatusResult
{
    public bool QuickBooksRunning { get; set; }
    public string ProcessName { get; set; }
    public int ProcessCount { get; set; }
    public bool SdkAvailable { get; set; }
    /// <summary>
    /// Nullable, so a result can leave these unset instead of reporting false.
    /// </summary>
    public bool? CompanyFileOpen { get; set; }
    public bool? CanConnect { get; set; }
    public string? BlockingIssue { get; set; }
    public string Message { get; set; } = "";
    public string? Details { get; set; }
    /// <summary>
    /// Defaults to construction time, in UTC.
    /// </summary>
    public DateTime CheckedAt { get; set; } = DateTime.UtcNow;
}
