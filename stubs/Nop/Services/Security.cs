// Stand-in for nopCommerce's security services (nopCommerce is not available here).
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Configuration;
using Nop.Core;

namespace Nop.Services.Security
{
    /// <summary>System names of the host's standard permissions.</summary>
    public static class StandardPermission
    {
        public static class Configuration
        {
            public const string MANAGE_PLUGINS = "Configuration.ManagePlugins";
        }
    }

    public interface IPermissionService
    {
        Task<bool> AuthorizeAsync(string permissionSystemName);
    }

    /// <summary>
    /// The stand-in host has no sign-in: its one user is the store administrator, who holds every
    /// permission that has a name.
    /// </summary>
    public class PermissionService : IPermissionService
    {
        public virtual Task<bool> AuthorizeAsync(string permissionSystemName) =>
            Task.FromResult(!string.IsNullOrWhiteSpace(permissionSystemName));
    }

    public interface IEncryptionService
    {
        string CreateSaltKey(int size);

        string CreatePasswordHash(string password, string saltKey, string passwordFormat);

        string EncryptText(string plainText, string encryptionPrivateKey = "");
    }

    public class EncryptionService(IConfiguration configuration = null) : IEncryptionService
    {
        public const string EncryptionKeySetting = "Security:EncryptionKey";

        /// <summary>Random salt of <paramref name="size"/> bytes, Base64.</summary>
        public virtual string CreateSaltKey(int size) => Convert.ToBase64String(RandomNumberGenerator.GetBytes(size));

        /// <summary>Hex hash of password + salt with the named algorithm (SHA1, SHA256, SHA384, SHA512).</summary>
        public virtual string CreatePasswordHash(string password, string saltKey, string passwordFormat)
        {
            var data = Encoding.UTF8.GetBytes(string.Concat(password, saltKey));
            var hash = passwordFormat?.ToUpperInvariant() switch
            {
                "SHA1" => SHA1.HashData(data),
                "SHA256" => SHA256.HashData(data),
                "SHA384" => SHA384.HashData(data),
                "SHA512" => SHA512.HashData(data),
                _ => throw new NopException($"Unknown password hash format '{passwordFormat}'")
            };

            return Convert.ToHexString(hash);
        }

        /// <summary>AES-encrypts the text under the given key or the host's configured key; Base64 of IV + cipher text.</summary>
        public virtual string EncryptText(string plainText, string encryptionPrivateKey = "")
        {
            if (string.IsNullOrEmpty(plainText))
                return plainText;

            if (string.IsNullOrEmpty(encryptionPrivateKey))
                encryptionPrivateKey = configuration?[EncryptionKeySetting];
            if (string.IsNullOrEmpty(encryptionPrivateKey))
                throw new NopException($"No encryption key is configured ({EncryptionKeySetting})");

            using var aes = Aes.Create();
            aes.Key = SHA256.HashData(Encoding.UTF8.GetBytes(encryptionPrivateKey));
            var cipher = aes.EncryptCbc(Encoding.UTF8.GetBytes(plainText), aes.IV);

            return Convert.ToBase64String([.. aes.IV, .. cipher]);
        }
    }
}
