// Stand-in for nopCommerce's CommonHelper (nopCommerce is not available here).
using System.Security.Cryptography;

namespace Nop.Core;

/// <summary>
/// Unlike nopCommerce's EnsureMaximumLength, this stub takes no postfix argument.
/// </summary>
public static class CommonHelper
{
    public static string EnsureMaximumLength(string str, int maxLength) =>
        string.IsNullOrEmpty(str) || str.Length <= maxLength ? str : str[..maxLength];

    public static string GenerateRandomDigitCode(int length) =>
        string.Concat(Enumerable.Range(0, length).Select(_ => RandomNumberGenerator.GetInt32(10)));
}
