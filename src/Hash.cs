/*
 * Hashing for the maker's libraries: a SHA-256 of the text's UTF-8 bytes, given as Base64.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace Mirinex.Crypto;

public static class Hash
{
    public static string ComputeHashToBase64(string text)
    {
        return Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(text)));
    }
}
