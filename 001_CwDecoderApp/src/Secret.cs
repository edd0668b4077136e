using System.Security.Cryptography;
using System.Text;

namespace CwDecoder.App;

/// <summary>
/// Klucze dostępu: w INI nie trzyma się tekstu jawnego.
/// Windows: szyfrowanie DPAPI (kluczem jest konto systemowe — odczyt
/// ustawień z innego konta to nie klucze). Linux/macOS: AES-GCM z kluczem
/// 256 bitów w ~/.config/dekoder-cw/klucz, liczony przy pierwszym zapisie
/// hasła.
///
/// Koszt: przeniesienie INI na inny komputer czyści hasła.
/// </summary>
public static class Secret
{
    /// <summary>tekst w postaci składowanej (pusty tekst → pusty wynik)</summary>
    public static string Protect(string plain)
    {
        if (plain.Length == 0) return "";
        if (OperatingSystem.IsWindows())
            return Convert.ToBase64String(ProtectedData.Protect(
                Encoding.UTF8.GetBytes(plain), null, DataProtectionScope.CurrentUser));
        try
        {
            var key = Key(create: true);
            var nonce = RandomNumberGenerator.GetBytes(12);
            var data = Encoding.UTF8.GetBytes(plain);
            var cipher = new byte[data.Length];
            var tag = new byte[16];
            using (var gcm = new AesGcm(key!, 16)) gcm.Encrypt(nonce, data, cipher, tag);
            return "gcm:" + Convert.ToBase64String(
                nonce.Concat(tag).Concat(cipher).ToArray());
        }
        catch { return ""; }   // brak możliwości → klucz pusty (nie zapisuje jawnego tekstu)
    }

    /// <summary>postać składowana → tekst (pusta przy zepsutej/obcej wartości)</summary>
    public static string Unprotect(string stored)
    {
        if (stored.Length == 0) return "";
        try
        {
            if (!stored.StartsWith("gcm:"))      // ciąg DPAPI to czysty base64
                return OperatingSystem.IsWindows()
                    ? Encoding.UTF8.GetString(ProtectedData.Unprotect(
                        Convert.FromBase64String(stored), null, DataProtectionScope.CurrentUser))
                    : "";
            var key = Key(create: false);
            if (key is null) return "";
            var data = Convert.FromBase64String(stored[4..]);
            var cipher = new byte[data.Length - 28];
            using var gcm = new AesGcm(key, 16);
            gcm.Decrypt(data[..12], data[28..], data[12..28], cipher);
            return Encoding.UTF8.GetString(cipher);
        }
        catch { return ""; }
    }

    /// <summary>Klucz AES z ~/.config/dekoder-cw/klucz; create to zapisanie nowego.</summary>
    private static byte[]? Key(bool create)
    {
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            ".config", "dekoder-cw");
        var f = Path.Combine(dir, "klucz");
        if (File.Exists(f))
        {
            var k = File.ReadAllBytes(f);
            return k.Length == 32 ? k : null;   // niepełny → tak jakby go nie było
        }
        if (!create) return null;
        Directory.CreateDirectory(dir);
        var key = RandomNumberGenerator.GetBytes(32);
        File.WriteAllBytes(f, key);
        if (!OperatingSystem.IsWindows())       // windows: domyślne ACL folderu configu wystarczają
            File.SetUnixFileMode(f, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        return key;
    }
}
