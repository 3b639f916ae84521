/*
 * Checks signed server responses for licensing and updates. An envelope carries a base64 JSON
 * payload and a base64 RSA signature. Verify checks the signature with a PEM public key and
 * deserializes the payload into a lease or release record. ValidLease and ValidRelease then
 * compare the decoded fields with the product, the installation or architecture, and the current
 * time. Verify must come first because the records alone carry no proof of origin.
 */
namespace LormeVel.Core;
using System.Security.Cryptography;
using System.Text.Json;

public sealed record SignedEnvelope(
    [property: System.Text.Json.Serialization.JsonPropertyName("payload")] string Payload,
    [property: System.Text.Json.Serialization.JsonPropertyName("signature")] string Signature);

public sealed record LicenseLease(
    string Type, string Product, string LicenseId, string InstallationId, string Edition,
    DateTimeOffset IssuedAt, DateTimeOffset ExpiresAt);

public sealed record UpdateRelease(
    string Type, string Product, string Channel, string Architecture, string Version,
    string DownloadUrl, long Size, string Sha256, DateTimeOffset IssuedAt, DateTimeOffset ExpiresAt);

public static class CommercialProtocol
{
    public const string Product = "lormevel", Origin = "https://updates.vendor.example";

    /// <summary>
    /// The snake_case policy maps the records' property names, so IssuedAt is read from
    /// "issued_at".
    /// </summary>
    public static readonly JsonSerializerOptions Json = new() { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };

    public static T Verify<T>(SignedEnvelope envelope, string publicKey) where T : class
    {
        // Length caps are checked before decoding, so oversized input is rejected before any
        // base64 or RSA work.
        if (string.IsNullOrWhiteSpace(publicKey) || envelope.Payload == null || envelope.Signature == null
            || envelope.Payload.Length > 131072 || envelope.Signature.Length > 2048)
            throw new CryptographicException("Invalid or unconfigured signing key/envelope.");
        // Malformed base64 throws FormatException here, not CryptographicException.
        var payload = Convert.FromBase64String(envelope.Payload);
        var signature = Convert.FromBase64String(envelope.Signature);
        using var key = RSA.Create();
        key.ImportFromPem(publicKey.AsSpan());
        // Keys under 3072 bits are rejected even when the signature matches; the signature is
        // PKCS#1 v1.5 with SHA-256 over the decoded payload bytes.
        if (key.KeySize < 3072 || !key.VerifyData(
            payload, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
            throw new CryptographicException("Invalid server signature.");
        // A payload of JSON null deserializes to null and is turned into InvalidDataException.
        return JsonSerializer.Deserialize<T>(payload, Json) ?? throw new InvalidDataException("Invalid signed payload.");
    }

    /// <summary>
    /// IssuedAt may be up to five minutes ahead of now to allow for clock skew: issued 10:00 passes
    /// at 9:56 but fails at 9:54.
    /// </summary>
    public static bool ValidLease(LicenseLease lease, string installation, DateTimeOffset now)
        => lease.Type == "license" && lease.Product == Product && lease.Edition == "pro"
            && lease.InstallationId == installation && !string.IsNullOrWhiteSpace(lease.LicenseId)
            && lease.IssuedAt <= now.AddMinutes(5) && lease.ExpiresAt > now
            && lease.ExpiresAt > lease.IssuedAt
            && lease.ExpiresAt - lease.IssuedAt <= TimeSpan.FromDays(31);

    public static bool ValidRelease(UpdateRelease release, string architecture, Version current, DateTimeOffset now)
    {
        // The size cap is 536870912 bytes (512 MiB). A null Sha256 makes the length test true, so
        // All is never called on null. The version must be strictly newer than current.
        if (release.Type != "update" || release.Product != Product || release.Channel != "stable"
            || release.Architecture != architecture || !Version.TryParse(release.Version, out var version)
            || version <= current || release.Size <= 0 || release.Size > 512L * 1024 * 1024
            || release.Sha256?.Length != 64 || !release.Sha256.All(Uri.IsHexDigit)
            || release.IssuedAt > now.AddMinutes(5) || release.ExpiresAt <= now
            || release.ExpiresAt <= release.IssuedAt || release.ExpiresAt - release.IssuedAt > TimeSpan.FromDays(31)) return false;
        // The download URL is pinned to HTTPS on port 443 at one host, with no user info or
        // fragment and a path under /downloads/ ending in .exe.
        return Uri.TryCreate(release.DownloadUrl, UriKind.Absolute, out var uri)
            && uri.Scheme == Uri.UriSchemeHttps && uri.Host == "updates.vendor.example"
            && uri.Port == 443 && uri.UserInfo.Length == 0
            && uri.AbsolutePath.StartsWith("/downloads/", StringComparison.Ordinal)
            && uri.AbsolutePath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
            && uri.Fragment.Length == 0;
    }
}
