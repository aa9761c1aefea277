/*
 * Converts secrets between SecureString, plain text and an encrypted text form. EncryptString
 * unwraps a SecureString through ToInsecureString, AES-encrypts the text with the class's fixed
 * key and IV, and returns it Base64-encoded behind an "AES:" prefix. DecryptString reverses those
 * steps and rebuilds a read-only SecureString through ToSecureString. Plain copies of a secret are
 * made through a BSTR that is zeroed and freed before the method returns.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security;
using System.Text;
using System.Runtime.InteropServices;

namespace Mivanix.EslControl;

public static class SecureStringExt
{
    private static byte[] entropy = Encoding.Unicode.GetBytes("Enter \"Password\" here...you're gonna have a bad time!");
    private static byte[] _key = Encoding.ASCII.GetBytes("REPLACE_WITH_32_BYTE_SECRET_KEY!");
    private static byte[] _IV = { 16, 15, 14, 13, 12, 11, 10, 9, 8, 7, 6, 5, 4, 3, 2, 1 };

    public static string EncryptString(this SecureString input)
    {
        // Null or empty input returns an empty string, not the "AES:" prefix on its own.
        if (input == null || input.Length <= 0)
        {
            return "";
        }
        byte[] encrypted;
        using (Aes aesAlg = Aes.Create())
        {
            aesAlg.Key = _key;
            aesAlg.IV = _IV;

            ICryptoTransform encryptor = aesAlg.CreateEncryptor(aesAlg.Key, aesAlg.IV);

            using (MemoryStream msEncrypt = new MemoryStream())
            {
                using (CryptoStream csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write))
                {
                    // With no encoding given, the writer encodes the text as UTF-8, which is the
                    // encoding the StreamReader in DecryptString reads by default.
                    using (StreamWriter swEncrypt = new StreamWriter(csEncrypt))
                    {
                        //Write all data to the stream.
                        swEncrypt.NewLine = Environment.NewLine;
                        swEncrypt.Write(ToInsecureString(input));
                    }
                    // This runs after the writer has been disposed, which also closes the
                    // CryptoStream and writes the final padded block; ToArray still works on the
                    // closed MemoryStream.
                    encrypted = msEncrypt.ToArray();
                }
            }
        }
        return "AES:" + Convert.ToBase64String(encrypted);
    }

    public static SecureString DecryptString(this string encryptedData)
    {
        // Any failure, such as bad Base64, a wrong key or bad padding, returns an empty
        // SecureString instead of throwing.
        try
        {
            if (encryptedData == null || encryptedData.Length <= 0)
            {
                return new SecureString();
            }
            // Input without the prefix is treated as bare Base64, so "AES:QUJD" and "QUJD" both
            // reach decryption as "QUJD" after the Substring(4) below.
            if (!encryptedData.StartsWith("AES:"))
            {
                encryptedData = "AES:" + encryptedData;
            }
            encryptedData = encryptedData.Substring(4);

            SecureString toReturn = new SecureString();

            using (Aes aesAlg = Aes.Create())
            {
                aesAlg.Key = _key;
                aesAlg.IV = _IV;

                ICryptoTransform decryptor = aesAlg.CreateDecryptor(aesAlg.Key, aesAlg.IV);

                using (MemoryStream msDecrypt = new MemoryStream(Convert.FromBase64String(encryptedData)))
                {
                    using (CryptoStream csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read))
                    {
                        using (StreamReader srDecrypt = new StreamReader(csDecrypt))
                        {
                            // Passing null as user means the result holds only the decrypted text.
                            toReturn = ToSecureString(null, srDecrypt.ReadToEnd());
                        }
                    }
                }
            }
            return toReturn;
        }
        catch
        {
            return new SecureString();
        }
    }

    /// <summary>
    /// Appends the characters of user and then of input into one SecureString, which is made
    /// read-only. User is skipped when it is null, empty or exactly "admin" (case-sensitive), so
    /// ("bob","pw") holds "bobpw" and ("admin","pw") holds "pw".
    /// </summary>
    public static SecureString ToSecureString(string user, string input)
    {
        SecureString ss = new SecureString();
        if (!string.IsNullOrEmpty(user))
        {
            if (!user.Equals("admin"))
            {
                foreach (char c in user)
                {
                    ss.AppendChar(c);
                }
            }
        }
        if (!string.IsNullOrEmpty(input))
        {
            foreach (char c in input)
            {
                ss.AppendChar(c);
            }
        }
        ss.MakeReadOnly();
        return ss;
    }

    public static string ToInsecureString(this SecureString input)
    {
        string returnValue = string.Empty;
        // The finally block zeroes and frees the unmanaged BSTR copy even if the conversion
        // throws, so the managed string that is returned is the only plain copy left.
        IntPtr ptr = Marshal.SecureStringToBSTR(input);
        try
        {
            returnValue = Marshal.PtrToStringBSTR(ptr);
        }
        finally
        {
            Marshal.ZeroFreeBSTR(ptr);
        }
        return returnValue;
    }

    /// <summary>
    /// This is Base64 of the UTF-8 bytes of the plain text and involves no encryption. For example,
    /// "ab" becomes "YWI=".
    /// </summary>
    public static string ToBase64InsecureString(SecureString input)
    {
        return (Convert.ToBase64String(Encoding.UTF8.GetBytes(ToInsecureString(input))));
    }

    public static string ToBase64InsecureString(string input)
    {
        return (Convert.ToBase64String(Encoding.UTF8.GetBytes((input))));
    }

    /// <exception cref="ArgumentNullException"></exception>
    public static bool SecureStringEqual(SecureString secureString1, SecureString secureString2)
    {
        if (secureString1 == null)
        {
            throw new ArgumentNullException("s1");
        }
        if (secureString2 == null)
        {
            throw new ArgumentNullException("s2");
        }

        // Secrets of different lengths return false without either one being unwrapped.
        if (secureString1.Length != secureString2.Length)
        {
            return false;
        }

        // Both pointers start as Zero, so if the second conversion throws, the finally block frees
        // only the BSTR that was allocated.
        IntPtr ss1Ptr = IntPtr.Zero;
        IntPtr ss2Ptr = IntPtr.Zero;

        try
        {
            ss1Ptr = Marshal.SecureStringToBSTR(secureString1);
            ss2Ptr = Marshal.SecureStringToBSTR(secureString2);

            string insecure1 = Marshal.PtrToStringBSTR(ss1Ptr);
            string insecure2 = Marshal.PtrToStringBSTR(ss2Ptr);
            // string.Equals compares ordinally, so the comparison is case-sensitive.
            return insecure1.Equals(insecure2);
        }
        finally
        {
            // Ensure both unmanaged strings are erased from memory.
            if (ss1Ptr != IntPtr.Zero)
            {
                Marshal.ZeroFreeBSTR(ss1Ptr);
            }
            if (ss2Ptr != IntPtr.Zero)
            {
                Marshal.ZeroFreeBSTR(ss2Ptr);
            }
        }
    }
}
