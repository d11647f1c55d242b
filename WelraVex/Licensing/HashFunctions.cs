/*
 * Computes a SHA-1 digest of a string's UTF-8 bytes and returns it as uppercase hex.
 */
using System.Security.Cryptography;
using System.Text;

namespace WelraVex.Licensing
{
  internal static class HashFunctions
  {
    private static byte[] GetHash(string inputString)
    {
      HashAlgorithm algorithm = SHA1.Create();
      return algorithm.ComputeHash(Encoding.UTF8.GetBytes(inputString));
    }

    internal static string GetHashString(string inputString)
    {
      var str = new StringBuilder();
      foreach (byte b in GetHash(inputString))
        str.Append(b.ToString("X2"));
      return str.ToString();
    }
  }
}
