/*
 * Keeps this installation's license lease and handles self-updates. License state lives in
 * _credentials and _lease. Load fills it from an encrypted cache file, and ActivateAsync,
 * RefreshAsync and DeactivateAsync change it under _licenseGate by posting to the server, then
 * calling Store or Clear. Every signed payload is checked against an embedded public key, either
 * the license key or the update key, before it is used. Updates run CheckUpdateAsync, then
 * QueueInstall, then LaunchPendingInstaller: the check verifies a signed manifest and downloads
 * the installer, the queue step records it in static _pending, and the launch step re-verifies the
 * file before starting it.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http.Json;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using LormeVel.Core;
using Microsoft.Win32;

namespace LormeVel;

internal sealed class CommercialServices
{
    /// <summary>
    /// The persisted pair; the lease stays in its signed envelope so Load can re-verify its
    /// signature on every start.
    /// </summary>
    private sealed record Credentials(SignedEnvelope Lease, string RefreshToken);
    /// <summary>
    /// Reply shape shared by the activate and refresh calls; Store checks it before it becomes
    /// Credentials.
    /// </summary>
    private sealed record ActivationResponse(SignedEnvelope Lease, string RefreshToken);
    /// <summary>
    /// Redirects are not followed, so a 3xx reply fails EnsureSuccessStatusCode instead of being
    /// chased; the 45-second timeout covers each request, and ReadJson and the download add their
    /// own limits on reading bodies.
    /// </summary>
    private static readonly HttpClient Http = new(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false }) { Timeout = TimeSpan.FromSeconds(45) };
    /// <summary>
    /// Used for both the cache write and the cache read; changing the label makes any existing
    /// license.bin undecodable, so Load silently falls back to unlicensed.
    /// </summary>
    private static readonly byte[] Entropy = SHA256.HashData("lormevel-license-cache-v1"u8.ToArray());
    private static readonly string Folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "lormeVel", "commercial");
    private static readonly string Cache = Path.Combine(Folder, "license.bin");
    private static readonly Version Current = typeof(CommercialServices).Assembly.GetName().Version!;
    /// <summary>
    /// Any architecture other than Arm64 is reported as x64, both in the update query and in
    /// release validation.
    /// </summary>
    private static readonly string Arch = RuntimeInformation.ProcessArchitecture == Architecture.Arm64 ? "arm64" : "x64";
    internal static bool TestBuild => false;
    internal bool IsManaged => ManagedHostLicense.IsManaged;
    /// <summary>
    /// The unmanaged Pro branch may dereference _lease because IsLicensed has just returned true;
    /// the expiry date is shown in local short-date format.
    /// </summary>
    internal string LicenseStatus => IsManaged ? (IsLicensed ? L.E("Pro · Firmenlizenz", "Pro · Organization license") : L.E("Free · zentral verwaltet", "Free · centrally managed")) : (IsLicensed ? $"Pro · {_lease!.ExpiresAt.ToLocalTime():d}" : "Free");
    /// <summary>
    /// Evaluated against the current UTC time on each read, so a lease that expires while the app
    /// runs turns this false without any refresh.
    /// </summary>
    internal bool IsLicensed => IsManaged
        ? ManagedHostLicense.IsPro(() => Key("license"))
        : _lease is not null && CommercialProtocol.ValidLease(_lease, _installation ?? "", DateTimeOffset.UtcNow);

    private CommercialServices.Credentials? _credentials;
    private LicenseLease? _lease;
    private string? _installation;
    private UpdateRelease? _release;
    private string? _downloaded;
    /// <summary>
    /// Static so the static LaunchPendingInstaller can read the queued installer; it holds a
    /// release together with its verified file path.
    /// </summary>
    private static (UpdateRelease Release, string Installer)? _pending;
    /// <summary>
    /// Separate gates keep a long update download from blocking license refresh or activation.
    /// </summary>
    private readonly SemaphoreSlim _licenseGate = new(1, 1), _updateGate = new(1, 1);
    internal string UpdateStatus { get; private set; } = "";
    internal bool HasActivation => _credentials is not null;
    /// <summary>
    /// True only after CheckUpdateAsync has verified a downloaded installer for the current release
    /// on a per-user install.
    /// </summary>
    internal bool CanInstall => !TestBuild && _release is not null && _downloaded is not null && IsInstalled;
    internal static bool IsInstalled
    {
        get
        {
            try
            {
                using RegistryKey? key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\lormeVel");
                string? location = key?.GetValue("InstallLocation") as string;
                // Both comparisons must match. Only the per-user install recorded in ARP that is
                // running from LocalApplicationData\Programs\lormeVel counts, so machine-wide or
                // portable copies report false and never self-update.
                return location is not null && Path.GetFullPath(location).TrimEnd('\\')
                    .Equals(Path.GetFullPath(AppContext.BaseDirectory).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase) &&
                    Path.GetFullPath(location).TrimEnd('\\').Equals(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "Programs", "lormeVel"), StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }
    }

    /// <summary>
    /// Loads an embedded PEM by kind and throws when it is absent; ActivateAsync calls it first so
    /// a missing key fails before any network call.
    /// </summary>
    private static string Key(string kind)
    {
        using Stream? resource = typeof(CommercialServices).Assembly.GetManifestResourceStream($"LormeVel.Trust.{kind}-public.pem");
        if (resource is null) throw new InvalidOperationException(L.E("Server-Signaturschlüssel noch nicht eingebunden.", "Server signing key has not been embedded yet."));
        using StreamReader reader = new(resource);
        return reader.ReadToEnd();
    }

    /// <summary>
    /// Returns false on any mismatch or exception. Each resource's raw bytes must hash to the
    /// expected hex, and its text must be a public-key PEM with no private key that imports as RSA
    /// of at least 3072 bits.
    /// </summary>
    internal static bool VerifyEmbeddedTrust(
        string expectedLicenseHash,
        string expectedUpdateHash)
    {
        try
        {
            List<byte[]> das = [];
            foreach ((string kind, string expected) in
                new[] { ("license", expectedLicenseHash), ("update", expectedUpdateHash) })
            {
                using Stream resource = typeof(CommercialServices).Assembly.GetManifestResourceStream(
                    $"LormeVel.Trust.{kind}-public.pem") ?? throw new InvalidOperationException();
                using MemoryStream pem = new();
                resource.CopyTo(pem);
                // ToHexString yields uppercase, and the comparison ignores case, so expected
                // hashes may be given in either case.
                if (!Convert.ToHexString(SHA256.HashData(pem.ToArray()))
                    .Equals(expected, StringComparison.OrdinalIgnoreCase))
                    return false;
                string keyPem = Key(kind);
                if (!keyPem.Contains("-----BEGIN PUBLIC KEY-----", StringComparison.Ordinal)
                    || keyPem.Contains("PRIVATE KEY", StringComparison.Ordinal))
                    return false;
                using RSA key = RSA.Create();
                key.ImportFromPem(keyPem);
                // A 2048-bit key, for example, is rejected here.
                if (key.KeySize < 3072) return false;
                // Keys are compared by their SubjectPublicKeyInfo bytes, so the same key in
                // differently formatted PEM text still counts as equal.
                das.Add(key.ExportSubjectPublicKeyInfo());
            }
            // The desktop↔server trust anchors must be independent keys.
            return !das[0].SequenceEqual(das[1]);
        }
        catch (Exception) { return false; }
    }

    /// <summary>
    /// Creates the ID once and caches it. CreateNew means only the first writer creates the file;
    /// later calls and concurrent processes hit IOException and read the existing value.
    /// </summary>
    private string Installation()
    {
        if (_installation is not null) return _installation;
        Directory.CreateDirectory(Folder);
        string file = Path.Combine(Folder, "installation-id.txt");
        try
        {
            using FileStream stream = new(
                file, FileMode.CreateNew,
                FileAccess.Write, FileShare.None);
            using StreamWriter writer = new(stream);
            // Format "N" is 32 hex digits without hyphens, the same format checked after reading.
            writer.Write(Guid.NewGuid().ToString("N"));
        }
        catch (IOException) when (File.Exists(file)) { }
        string value = File.ReadAllText(file).Trim();
        // Validate only; never overwrite an existing identifier.
        if (!Guid.TryParseExact(value, "N", out _)) throw new InvalidDataException("Invalid installation ID.");
        return _installation = value;
    }

    /// <summary>
    /// Any failure leaves the instance unlicensed rather than throwing. The lease's signature,
    /// type, product and installation are checked here, but expiry is not; IsLicensed applies that
    /// at each read.
    /// </summary>
    internal void Load()
    {
        if (IsManaged) return;
        try
        {
            if (!File.Exists(Cache)) return;
            FileInfo cacheInfo = new(Cache);
            // Files over 256 KiB (262,144 bytes) are ignored unread.
            if (cacheInfo.Length > 262_144) return;
            byte[] protectedBytes = File.ReadAllBytes(Cache);
            byte[] json = SignatureVault.Transform(protectedBytes, Entropy, false);
            try
            {
                Credentials? stored = JsonSerializer.Deserialize<Credentials>(json, CommercialProtocol.Json);
                if (stored is not null)
                {
                    LicenseLease lease = CommercialProtocol.Verify<LicenseLease>(stored.Lease, Key("license"));
                    // A cache copied from another machine carries a different installation ID and
                    // is ignored.
                    if (lease.Type == "license" && lease.Product == "lormevel" && lease.InstallationId == Installation())
                    {
                        _credentials = stored;
                        _lease = lease;
                    }
                }
            }
            finally { CryptographicOperations.ZeroMemory(json); }
        }
        catch (Exception) { _credentials = null; _lease = null; }
    }

    /// <summary>
    /// Throws before touching disk or fields when the signature, lease validity for this
    /// installation, or refresh-token length (32 to 512 characters) fails. Fields change only after
    /// the cache write succeeds, so a failed write leaves the in-memory license unchanged.
    /// </summary>
    private void Store(ActivationResponse response)
    {
        LicenseLease lease = CommercialProtocol.Verify<LicenseLease>(response.Lease, Key("license"));
        if (!CommercialProtocol.ValidLease(lease, Installation(), DateTimeOffset.UtcNow)
            || response.RefreshToken is not { Length: >= 32 and <= 512 })
            throw new InvalidDataException("Invalid license response.");
        Credentials credentials = new(response.Lease, response.RefreshToken);
        byte[] plain = JsonSerializer.SerializeToUtf8Bytes(credentials, CommercialProtocol.Json);
        try
        {
            Directory.CreateDirectory(Folder);
            // Writing to a uniquely named temp file and then moving it over the cache means
            // readers see either the old or the new file, not a partial one.
            string temporary = Cache + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.WriteAllBytes(temporary, SignatureVault.Transform(plain, Entropy, true));
                File.Move(temporary, Cache, true);
            }
            finally { if (File.Exists(temporary)) File.Delete(temporary); }
        }
        finally { CryptographicOperations.ZeroMemory(plain); }
        _credentials = credentials;
        _lease = lease;
    }

    /// <summary>
    /// Caps bodies at 262,144 bytes twice: by the declared Content-Length and by a running count,
    /// since the header may be missing or wrong. Reading the body has its own 30-second limit. A
    /// body of exactly 262,144 bytes passes; one byte more throws.
    /// </summary>
    private static async Task<T> ReadJson<T>(HttpResponseMessage response) where T : class
    {
        response.EnsureSuccessStatusCode();
        if (response.Content.Headers.ContentLength > 262_144) throw new InvalidDataException("Response too large.");
        using CancellationTokenSource limit = new(TimeSpan.FromSeconds(30));
        await using Stream stream = await response.Content.ReadAsStreamAsync(limit.Token);
        using MemoryStream data = new();
        byte[] buf = new byte[8192];
        int n;
        while ((n = await stream.ReadAsync(buf, limit.Token)) > 0)
        {
            if (data.Length + n > 262_144) throw new InvalidDataException("Response too large.");
            data.Write(buf, 0, n);
        }
        // A JSON null body deserializes to null and is turned into an exception.
        return JsonSerializer.Deserialize<T>(data.ToArray(), CommercialProtocol.Json) ?? throw new InvalidDataException("Invalid server response.");
    }

    private static async Task<HttpResponseMessage> Post(string path, object body)
    {
        using HttpRequestMessage request = new(HttpMethod.Post, "https://licensing.example/api/v1/licenses/" + path)
            { Content = JsonContent.Create(body, options: CommercialProtocol.Json) };
        // ResponseHeadersRead defers the body to ReadJson and its limits; callers dispose the
        // response.
        return await Http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
    }

    internal async Task ActivateAsync(string key)
    {
        if (IsManaged) throw new InvalidOperationException(L.E("Lizenz zentral verwaltet.", "License is centrally managed."));
        // Length is measured after trimming, so "  ABCDEFG  " counts 7 characters and is rejected.
        int length = key.Trim().Length;
        if (length is < 8 or > 256) throw new ArgumentException(L.E("Ungültiger Lizenzschlüssel.", "Invalid license key."));
        Key("license");
        await _licenseGate.WaitAsync();
        try
        {
            // Refresh and activate must not race; otherwise the old refresh token can overwrite
            // the newly rotated credential.
            if (_credentials is not null) throw new InvalidOperationException(L.E("Vorhandene Lizenz zuerst deaktivieren.", "Deactivate the existing license first."));
            using HttpResponseMessage r = await Post("activate", new { license_key = key.Trim(), installation_id = Installation(), platform = "windows", version = Current.ToString(3) });
            // The server reply goes through Store's checks; any failure throws and leaves
            // _credentials null.
            Store(await ReadJson<ActivationResponse>(r));
        }
        finally { _licenseGate.Release(); }
    }

    /// <summary>
    /// Does nothing without stored credentials. A 410 Gone clears the local license; any other
    /// non-success throws from ReadJson and keeps the current credentials.
    /// </summary>
    internal async Task RefreshAsync()
    {
        if (IsManaged) return;
        await _licenseGate.WaitAsync();
        try
        {
            if (_credentials is null) return;
            using HttpResponseMessage r = await Post(
                "refresh",
                new { refresh_token = _credentials.RefreshToken, installation_id = Installation(), version = Current.ToString(3) });
            if (r.StatusCode == HttpStatusCode.Gone) { Clear(); return; }
            Store(await ReadJson<ActivationResponse>(r));
        }
        finally { _licenseGate.Release(); }
    }

    /// <summary>
    /// A 410 Gone counts as already deactivated. Other failures throw before Clear, so the local
    /// license survives a failed call.
    /// </summary>
    internal async Task DeactivateAsync()
    {
        if (IsManaged) return;
        await _licenseGate.WaitAsync();
        try
        {
            if (_credentials is null) return;
            using HttpResponseMessage r = await Post("deactivate", new { refresh_token = _credentials.RefreshToken, installation_id = Installation() });
            if (r.StatusCode != HttpStatusCode.Gone) r.EnsureSuccessStatusCode();
            Clear();
        }
        finally { _licenseGate.Release(); }
    }

    private void Clear()
    {
        // Only the license cache is removed; installation-id.txt stays, so a later activation
        // reuses the same ID.
        if (File.Exists(Cache)) File.Delete(Cache);
        _credentials = null;
        _lease = null;
    }

    /// <summary>
    /// A 204 means up to date. Otherwise the manifest must verify with the update key and pass
    /// ValidRelease. Any exception's message becomes UpdateStatus before it is rethrown.
    /// </summary>
    internal async Task CheckUpdateAsync()
    {
        await _updateGate.WaitAsync();
        try
        {
            string key = Key("update");
            using HttpResponseMessage response = await Http.GetAsync(
                "https://licensing.example/api/v1/updates/latest?platform=windows&architecture=" + Arch + "&channel=stable&version=" + Current.ToString(3),
                HttpCompletionOption.ResponseHeadersRead);
            if (response.StatusCode == HttpStatusCode.NoContent)
            {
                _release = null; _downloaded = null; UpdateStatus = L.E("Aktuell.", "Up to date."); return;
            }
            SignedEnvelope envelope = await ReadJson<SignedEnvelope>(response);
            UpdateRelease release = CommercialProtocol.Verify<UpdateRelease>(envelope, key);
            if (!CommercialProtocol.ValidRelease(release, Arch, Current, DateTimeOffset.UtcNow))
                throw new InvalidDataException("Invalid update manifest.");
            _release = release;
            // Reset so CanInstall stays false until this release's file is verified.
            _downloaded = null;
            UpdateStatus = L.E("Update verfügbar: ", "Update available: ") + release.Version;
            if (TestBuild || !IsInstalled)
            {
                UpdateStatus += L.E(" · Zentrale oder portable Installation durch Administrator aktualisieren.", " · Administrator updates shared or portable installations.");
                return;
            }
            string updates = Path.Combine(Folder, "updates");
            Directory.CreateDirectory(updates);
            // Naming the file by its hash lets a verified earlier download of the same release be
            // reused without downloading again.
            string target = Path.Combine(updates, "setup-" + release.Sha256.ToLowerInvariant() + ".exe");
            if (!await VerifyFileAsync(target, release))
            {
                string temp = target + "." + Guid.NewGuid().ToString("N") + ".tmp";
                try
                {
                    using (HttpResponseMessage update = await Http.GetAsync(
                        release.DownloadUrl, HttpCompletionOption.ResponseHeadersRead))
                    {
                        update.EnsureSuccessStatusCode();
                        // The declared length is checked only when the server sends one; the
                        // running count below covers its absence.
                        if (update.Content.Headers.ContentLength is { } length && length != release.Size)
                            throw new InvalidDataException("Unexpected update size.");
                        using CancellationTokenSource downloadLimit = new(TimeSpan.FromMinutes(15));
                        await using Stream source = await update.Content.ReadAsStreamAsync(downloadLimit.Token);
                        await using FileStream output = new(
                            temp, FileMode.CreateNew, FileAccess.Write,
                            FileShare.None, 65_536, true);
                        byte[] buffer = new byte[65_536];
                        long total = 0;
                        int n;
                        while ((n = await source.ReadAsync(
                            buffer, downloadLimit.Token)) > 0)
                        {
                            // Counting as bytes arrive stops the download before anything past the
                            // declared size is written.
                            total += n;
                            if (total > release.Size)
                                throw new InvalidDataException("Update exceeds declared size.");
                            await output.WriteAsync(buffer.AsMemory(0, n), downloadLimit.Token);
                        }
                        if (total != release.Size) throw new InvalidDataException("Incomplete update.");
                    }
                    // The hash is checked after the using block has closed the temp file; only a
                    // matching file replaces the target.
                    if (!await VerifyFileAsync(temp, release)) throw new CryptographicException("Update hash mismatch.");
                    File.Move(temp, target, true);
                }
                finally { if (File.Exists(temp)) File.Delete(temp); }
            }
            _downloaded = target;
            UpdateStatus = L.E("Update bereit: ", "Update ready: ") + release.Version;
        }
        catch (Exception x)
        {
            UpdateStatus = x.Message;
            throw;
        }
        finally { _updateGate.Release(); }
    }

    private static async Task<bool> VerifyFileAsync(string path, UpdateRelease release)
    {
        // Size is compared first, so a wrong-length file is rejected without being hashed.
        if (!File.Exists(path)) return false;
        await using FileStream stream = File.OpenRead(path);
        return stream.Length == release.Size
            && Convert.ToHexString(await SHA256.HashDataAsync(stream))
                .Equals(release.Sha256, StringComparison.OrdinalIgnoreCase);
    }

    internal bool QueueInstall()
    {
        // ValidRelease is checked again with the current time, since the release may have stopped
        // being valid since CheckUpdateAsync.
        if (TestBuild || !CanInstall || !CommercialProtocol.ValidRelease(_release!, Arch, Current, DateTimeOffset.UtcNow)) return false;
        _pending = (_release!, _downloaded!);
        return true;
    }

    internal static void CancelPending() => _pending = null;

    internal static void LaunchPendingInstaller()
    {
        if (_pending is not (UpdateRelease release, string installer)) return;
        // Cleared before any checks, so a queued installer is attempted at most once, even if
        // verification fails.
        _pending = null;
        // Update this exact ARP installation only; never launch an unknown or stale path.
        try
        {
            if (!IsInstalled || !CommercialProtocol.ValidRelease(
                    release, Arch, Current, DateTimeOffset.UtcNow)) return;
            using FileStream check = new(installer, FileMode.Open, FileAccess.Read, FileShare.Read);
            if (check.Length != release.Size || !Convert.ToHexString(SHA256.HashData(check))
                    .Equals(release.Sha256, StringComparison.OrdinalIgnoreCase)) return;
            ProcessStartInfo psi = new(installer) { UseShellExecute = false };
            psi.ArgumentList.Add("/S"); psi.ArgumentList.Add("/CurrentUser");
            // The started process is not awaited; its handle is released at once, and any launch
            // error is swallowed.
            Process.Start(psi)?.Dispose();
        }
        catch (Exception) { }
    }
}
