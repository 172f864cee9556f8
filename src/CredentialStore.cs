/*
 * Keeps the activation state in activation.bin as JSON, encrypted with Windows DPAPI under the
 * current user scope plus fixed extra entropy, so only the same Windows user can decrypt it. Load
 * returns null when the file is missing or when reading, decrypting or deserializing fails. Save
 * overwrites the whole file, and Clear deletes it.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Wallpaper.Client;

public sealed class CredentialStore
{
    /// <summary>
    /// The path is fixed when the store is constructed, and reading AppDataRoot creates the root,
    /// so a later ConfigureAppDataRoot does not move an existing store.
    /// </summary>
    private readonly string _path = Path.Combine(ClientPaths.AppDataRoot, "activation.bin");
    /// <summary>
    /// Unprotect must be given the same entropy bytes that Protect used, or decryption fails and
    /// Load returns null.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes(AppBrand.CredentialEntropy);

    public ActivationState? Load()
    {
        if (!File.Exists(_path))
        {
            return null;
        }

        try
        {
            var encrypted = File.ReadAllBytes(_path);
            var plain = ProtectedData.Unprotect(encrypted, Entropy, DataProtectionScope.CurrentUser);
            return JsonSerializer.Deserialize<ActivationState>(plain);
        }
        catch
        {
            // A corrupt file or one from another user reads the same as no activation at all.
            return null;
        }
    }

    public void Save(ActivationState state)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        var plain = JsonSerializer.SerializeToUtf8Bytes(state);
        var encrypted = ProtectedData.Protect(plain, Entropy, DataProtectionScope.CurrentUser);
        // WriteAllBytes replaces the file in place, with no temporary file as ClientProxySettings
        // uses.
        File.WriteAllBytes(_path, encrypted);
    }

    public void Clear()
    {
        if (File.Exists(_path))
        {
            File.Delete(_path);
        }
    }
}
