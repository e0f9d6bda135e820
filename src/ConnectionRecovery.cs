using System;
using System.Security.Cryptography;
using System.Web.Script.Serialization;

internal sealed class ConnectionProblem
{
    public string Code;
    public string Title;
    public string Help;
    public bool Retry;
    /// <summary>Null is "no problem" everywhere the form reads it.</summary>
    public static readonly ConnectionProblem None = null;

    /// <summary>
    /// Classifies by message text in this order; the first match wins, and only the unmatched case
    /// is marked as retryable.
    /// </summary>
    public static ConnectionProblem From(Exception error)
    {
        string text = error == null ? "" : error.Message;
        string lower = text.ToLowerInvariant();
        if (lower.Contains("unsupported") || lower.Contains("fingerprint"))
            return new ConnectionProblem { Code = "unsupported_build", Title = "FOOTBALL MANAGER UPDATE NOT SUPPORTED", Help = "FM is running, but its game module does not match a supported build. A ObtaVo compatibility update is required. Copy Diagnostics for support." };
        // Any message containing "access" also lands here, not just denied access.
        if (error is UnauthorizedAccessException || lower.Contains("denied") || lower.Contains("access"))
            return new ConnectionProblem { Code = "permission", Title = "CONNECTION PERMISSION NEEDED", Help = "Run FM and ObtaVo normally under the same Windows account. Close elevated copies and retry. ObtaVo does not request administrator rights." };
        if (lower.Contains("invalid records") || lower.Contains("layout"))
            return new ConnectionProblem { Code = "record_validation", Title = "PLAYER DATA COULD NOT BE VALIDATED", Help = "Pause FM, wait for loading to finish and retry. Unvalidated data was not accepted. Copy Diagnostics if it repeats." };
        return new ConnectionProblem { Code = "save_not_ready", Title = "SAVE NOT READY", Help = "FM may still be loading or changing its save. Enter the loaded save, pause FM, wait a few seconds and retry.", Retry = true };
    }
}

internal sealed class ReconnectSchedule
{
    public int Failures;
    public DateTime Due = DateTime.MinValue;
    /// <summary>
    /// Backoff doubles per failure: 5, 10, 20, 40, then 60 at four or more failures (80 is capped).
    /// </summary>
    public int Delay { get { return Math.Min(60, 5 * (1 << Math.Min(Failures, 4))); } }

    public void Failed(DateTime now)
    {
        // Failures is capped at 4 so the shift can never grow past the 60-second ceiling.
        Failures = Math.Min(4, Failures + 1);
        Due = now.AddSeconds(Delay);
    }

    public void Reset()
    {
        Failures = 0;
        Due = DateTime.MinValue;
    }
}
