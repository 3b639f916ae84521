using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using LormeVel.Core;

namespace LormeVel;

/// <summary>
/// Signature templates, one file each under %LOCALAPPDATA%\lormeVel\signatures. The data is
/// encrypted with AES-GCM under a key derived from the template's PIN; the name, salt, nonce, tag
/// and cipher text are then bound to the Windows profile through Transform. The name sits inside
/// the protected file, outside the PIN layer, so List can show it without a PIN.
/// </summary>
static class SignatureVault
{
    internal sealed record Entry(string Id, string Name);
    private sealed record Stored(string Name, byte[] Salt, byte[] Nonce, byte[] Tag, byte[] Cipher);

    private static readonly byte[] Entropy = SHA256.HashData("lormevel-signature-v1"u8.ToArray());
    private static readonly string Folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "lormeVel", "signatures");

    /// <summary>Windows data protection for the current user; entropy keeps the uses apart.</summary>
    internal static byte[] Transform(byte[] data, byte[] entropy, bool protect) => protect
        ? ProtectedData.Protect(data, entropy, DataProtectionScope.CurrentUser)
        : ProtectedData.Unprotect(data, entropy, DataProtectionScope.CurrentUser);

    internal static Entry[] List()
    {
        if (!Directory.Exists(Folder)) return [];
        var entries = new List<Entry>();
        // A file that cannot be read or unprotected, e.g. one copied from another profile, is
        // left out.
        foreach (var file in Directory.GetFiles(Folder, "*.sig"))
            try { entries.Add(new(Path.GetFileNameWithoutExtension(file), Read(file).Name)); } catch (Exception) { }
        return [.. entries.OrderBy(e => e.Name, StringComparer.CurrentCultureIgnoreCase).ThenBy(e => e.Id, StringComparer.Ordinal)];
    }

    internal static void Create(string name, string pin, string data, bool pro)
    {
        name = name.Trim();
        if (name.Length is 0 or > 80) throw new ArgumentException("Bitte eine Bezeichnung mit höchstens 80 Zeichen eingeben.");
        if (pin.Length is < 6 or > 32 || !pin.All(char.IsAsciiDigit)) throw new ArgumentException("Die PIN muss aus 6 bis 32 Ziffern bestehen.");
        SignaturePath.Validate(data);
        if (!pro && List().Length >= 3) throw new InvalidOperationException("Free erlaubt maximal drei Unterschriften.");
        string id = Guid.NewGuid().ToString("N");
        byte[] salt = RandomNumberGenerator.GetBytes(16), nonce = RandomNumberGenerator.GetBytes(12), tag = new byte[16];
        byte[] plain = Encoding.UTF8.GetBytes(data), cipher = new byte[plain.Length], key = Key(pin, salt);
        try { using var aes = new AesGcm(key, 16); aes.Encrypt(nonce, plain, cipher, tag, Encoding.UTF8.GetBytes(name)); }
        finally { CryptographicOperations.ZeroMemory(key); CryptographicOperations.ZeroMemory(plain); }
        byte[] bytes = Transform(JsonSerializer.SerializeToUtf8Bytes(new Stored(name, salt, nonce, tag, cipher)), Entropy, true);
        Directory.CreateDirectory(Folder);
        string temporary = Path.Combine(Folder, ".lormevel-" + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { stream.Write(bytes); stream.Flush(true); }
            if (!File.ReadAllBytes(temporary).AsSpan().SequenceEqual(bytes)) throw new IOException("Vorlage konnte nicht gespeichert werden.");
            File.Move(temporary, Path.Combine(Folder, id + ".sig"));
        }
        finally { try { File.Delete(temporary); } catch { } }
    }

    internal static void Delete(Entry entry, string pin)
    {
        // The PIN is proven by decrypting before the file goes.
        CryptographicOperations.ZeroMemory(Open(entry, pin));
        File.Delete(Path.Combine(Folder, entry.Id + ".sig"));
    }

    internal static string Unlock(Entry entry, string pin)
    {
        byte[] plain = Open(entry, pin);
        try { return Encoding.UTF8.GetString(plain); } finally { CryptographicOperations.ZeroMemory(plain); }
    }

    private static byte[] Open(Entry entry, string pin)
    {
        string file = Path.Combine(Folder, entry.Id + ".sig");
        if (!File.Exists(file)) throw new FileNotFoundException("Vorlage nicht gefunden.");
        var stored = Read(file);
        byte[] plain = new byte[stored.Cipher.Length], key = Key(pin, stored.Salt);
        try { using var aes = new AesGcm(key, 16); aes.Decrypt(stored.Nonce, stored.Cipher, stored.Tag, plain, Encoding.UTF8.GetBytes(stored.Name)); }
        catch (AuthenticationTagMismatchException) { throw new UnauthorizedAccessException("Falsche PIN."); }
        finally { CryptographicOperations.ZeroMemory(key); }
        return plain;
    }

    private static Stored Read(string file) => JsonSerializer.Deserialize<Stored>(Transform(File.ReadAllBytes(file), Entropy, false))
        ?? throw new InvalidDataException("Vorlage ist beschädigt.");

    // PBKDF2 slows guessing a short PIN; the profile binding of Transform is the first barrier.
    private static byte[] Key(string pin, byte[] salt) => Rfc2898DeriveBytes.Pbkdf2(pin, salt, 600_000, HashAlgorithmName.SHA256, 32);
}
