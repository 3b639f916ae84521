/*
 * Decides whether a managed roster grants a given user on a given host at a given moment. Every
 * condition must hold, and any failure returns false rather than throwing.
 */
using System.Text.Json;
using System.Security.Cryptography.X509Certificates;

namespace LormeVel.Core;

public sealed record ManagedLicenseRoster(string Type, string Product, string LicenseId, string HostId, int Seats, string[] UserSids, DateTimeOffset IssuedAt, DateTimeOffset ExpiresAt);
public static class ManagedLicense
{
    /// <summary>
    /// hostId must be a 32-digit GUID without dashes and equal the roster's HostId. IssuedAt may be
    /// up to five minutes after now, and the lifetime may be at most seven days. The SIDs must be
    /// unique, non-null domain SIDs of at most 184 characters, and no more than Seats. For example,
    /// Seats 3 with four SIDs is refused.
    /// </summary>
    public static bool Allows(ManagedLicenseRoster r, string hostId, string userSid, DateTimeOffset now) =>
        r.Type == "rdp_roster"
        && r.Product == "lormevel"
        && !string.IsNullOrWhiteSpace(r.LicenseId)
        && Guid.TryParseExact(hostId, "N", out _)
        && string.Equals(r.HostId, hostId, StringComparison.Ordinal)
        && r.Seats is > 0 and <= 1000
        && r.UserSids is not null
        && r.UserSids.Length <= r.Seats
        && r.UserSids.All(s => s is not null && s.StartsWith("S-1-5-21-", StringComparison.Ordinal) && s.Length <= 184)
        && r.UserSids.Distinct(StringComparer.Ordinal).Count() == r.UserSids.Length
        && r.IssuedAt <= now.AddMinutes(5)
        && r.ExpiresAt > now
        && r.ExpiresAt > r.IssuedAt
        && r.ExpiresAt - r.IssuedAt <= TimeSpan.FromDays(7)
        && r.UserSids.Contains(userSid, StringComparer.Ordinal);
}
