/*
 * Checks the signed messages of the commercial protocol. Verify checks an RSA signature over a
 * base64 payload against a PEM public key, then deserializes the payload. ValidLease, ValidRelease
 * and ManagedLicense.Allows then judge a lease, an update release or a roster against an
 * installation, a version, a host and a user at a fixed moment. Every time in the rows is an
 * offset from Now, so the results never depend on the clock.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace LormeVel.Core.Tests;

public class LicenseTests
{
    /// <summary>
    /// A fixed moment makes the time windows in the rows exact.
    /// </summary>
    static readonly DateTimeOffset Now = new(2025, 6, 1, 12, 0, 0, TimeSpan.Zero);
    /// <summary>
    /// One 3072-bit key serves every test; Verify refuses a 2048-bit one.
    /// </summary>
    static readonly RSA Key = RSA.Create(3072);

    /// <summary>
    /// Signs the raw payload bytes with SHA-256 and PKCS #1 v1.5 padding, the scheme that Verify
    /// checks.
    /// </summary>
    static SignedEnvelope Sign(byte[] payload, RSA key) => new(Convert.ToBase64String(payload),
        Convert.ToBase64String(key.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)));

    /// <summary>
    /// issued and expires are minutes from Now; the defaults give a two-hour lease around it.
    /// </summary>
    static LicenseLease Lease(string edition = "pro", string installation = "inst", int issued = -60, int expires = 60) =>
        new("license", "lormevel", "L-1", installation, edition, Now.AddMinutes(issued), Now.AddMinutes(expires));

    [Fact]
    public void Verify_ReturnsTheSignedLease()
    {
        var lease = Lease();

        var verified = CommercialProtocol.Verify<LicenseLease>(
            Sign(JsonSerializer.SerializeToUtf8Bytes(lease, CommercialProtocol.Json), Key), Key.ExportSubjectPublicKeyInfoPem());

        Assert.Equal(lease, verified);
        Assert.True(CommercialProtocol.ValidLease(verified, "inst", Now));
    }

    [Fact]
    public void Verify_RefusesTamperedPayloadShortKeyAndNull()
    {
        var payload = JsonSerializer.SerializeToUtf8Bytes(Lease(), CommercialProtocol.Json);
        var pem = Key.ExportSubjectPublicKeyInfoPem();
        // The payload is swapped for one naming another installation while the old signature
        // stays, so the signature no longer matches.
        var tampered = Sign(payload, Key) with { Payload = Convert.ToBase64String(JsonSerializer.SerializeToUtf8Bytes(Lease(installation: "other"), CommercialProtocol.Json)) };
        using var shortKey = RSA.Create(2048);

        Assert.Throws<CryptographicException>(() => CommercialProtocol.Verify<LicenseLease>(tampered, pem));
        // A correct signature made with a 2048-bit key is still refused.
        Assert.Throws<CryptographicException>(() => CommercialProtocol.Verify<LicenseLease>(Sign(payload, shortKey), shortKey.ExportSubjectPublicKeyInfoPem()));
        Assert.Throws<CryptographicException>(() => CommercialProtocol.Verify<LicenseLease>(Sign(payload, Key), " "));
        // A payload that deserializes to null is refused as bad data rather than as a bad
        // signature.
        Assert.Throws<InvalidDataException>(() => CommercialProtocol.Verify<LicenseLease>(Sign("null"u8.ToArray(), Key), pem));
    }

    /// <summary>
    /// An issue time up to five minutes ahead is tolerated, so 4 passes and 6 fails. An expiry at
    /// Now is already expired. The span from issue to expiry may be exactly 31 days, 31 × 24 × 60
    /// minutes, and one minute more fails.
    /// </summary>
    [Theory]
    [InlineData("pro", "inst", 4, 60, true)]  // five minutes of clock skew
    [InlineData("pro", "inst", 6, 60, false)]
    [InlineData("pro", "inst", -60, 0, false)] // expired
    [InlineData("pro", "inst", -60, 31 * 24 * 60 - 60, true)]
    [InlineData("pro", "inst", -60, 31 * 24 * 60 - 59, false)] // over 31 days
    [InlineData("free", "inst", -60, 60, false)]
    [InlineData("pro", "other", -60, 60, false)]
    public void ValidLease_ChecksEditionInstallationAndTimes(string edition, string installation, int issued, int expires, bool valid) =>
        Assert.Equal(valid, CommercialProtocol.ValidLease(Lease(edition, installation, issued, expires), "inst", Now));

    /// <summary>
    /// A release must be newer than the installed 1.2.0 and between 1 byte and 512 MiB, which is
    /// 536,870,912 bytes. It must be downloaded over https from the expected host on its default
    /// port, without user info or a fragment, as an .exe file under /downloads/.
    /// </summary>
    [Theory]
    [InlineData("1.2.1", 1, "https://updates.vendor.example/downloads/a.exe", true)]
    [InlineData("1.2.0", 1, "https://updates.vendor.example/downloads/a.exe", false)] // not newer
    [InlineData("1.2.1", 0, "https://updates.vendor.example/downloads/a.exe", false)]
    [InlineData("1.2.1", 536870913, "https://updates.vendor.example/downloads/a.exe", false)] // over 512 MiB
    [InlineData("1.2.1", 1, "http://updates.vendor.example/downloads/a.exe", false)]
    [InlineData("1.2.1", 1, "https://updates.vendor.example:8443/downloads/a.exe", false)]
    [InlineData("1.2.1", 1, "https://u@updates.vendor.example/downloads/a.exe", false)]
    [InlineData("1.2.1", 1, "https://evil.example/downloads/a.exe", false)]
    [InlineData("1.2.1", 1, "https://updates.vendor.example/other/a.exe", false)]
    [InlineData("1.2.1", 1, "https://updates.vendor.example/downloads/a.msi", false)]
    [InlineData("1.2.1", 1, "https://updates.vendor.example/downloads/a.exe#x", false)]
    public void ValidRelease_ChecksVersionSizeAndDownloadUrl(string version, long size, string url, bool valid) =>
        Assert.Equal(valid, CommercialProtocol.ValidRelease(new UpdateRelease("update", "lormevel", "stable", "x64", version, url, size,
            new string('a', 64), Now.AddHours(-1), Now.AddDays(1)), "x64", new Version(1, 2, 0), Now));

    /// <summary>
    /// Thirty-two lowercase hex digits; the roster always carries this value, and the host passed
    /// to Allows must equal it exactly.
    /// </summary>
    const string Host = "0123456789abcdef0123456789abcdef";

    /// <summary>
    /// The rows refuse the uppercase and dashed forms of the same digits. They also refuse a user
    /// who is not listed, more listed users than seats, a duplicate user, a SID outside S-1-5-21
    /// and a roster lasting eight days.
    /// </summary>
    [Theory]
    [InlineData(Host, 2, "S-1-5-21-1,S-1-5-21-2", "S-1-5-21-2", 7, true)]
    [InlineData(Host, 2, "S-1-5-21-1,S-1-5-21-2", "S-1-5-21-3", 7, false)] // user not listed
    [InlineData("0123456789ABCDEF0123456789ABCDEF", 2, "S-1-5-21-1,S-1-5-21-2", "S-1-5-21-2", 7, false)] // case-sensitive
    [InlineData("01234567-89ab-cdef-0123-456789abcdef", 2, "S-1-5-21-1,S-1-5-21-2", "S-1-5-21-2", 7, false)]
    [InlineData(Host, 1, "S-1-5-21-1,S-1-5-21-2", "S-1-5-21-2", 7, false)] // more users than seats
    [InlineData(Host, 2, "S-1-5-21-2,S-1-5-21-2", "S-1-5-21-2", 7, false)] // duplicate
    [InlineData(Host, 2, "S-1-5-18,S-1-5-21-2", "S-1-5-21-2", 7, false)]   // not a domain user
    [InlineData(Host, 2, "S-1-5-21-1,S-1-5-21-2", "S-1-5-21-2", 8, false)] // over seven days
    public void Allows_ChecksHostSeatsUsersAndSpan(string host, int seats, string users, string user, int days, bool allowed)
    {
        var issued = Now.AddHours(-1);
        // The roster starts an hour before Now and lasts the given number of days.
        var roster = new ManagedLicenseRoster("rdp_roster", "lormevel", "L-1", Host, seats, users.Split(','), issued, issued.AddDays(days));

        Assert.Equal(allowed, ManagedLicense.Allows(roster, host, user, Now));
    }
}
