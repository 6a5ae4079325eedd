/*
 * Converts strings to and from base64 of their UTF-8 bytes; Decrypt is the exact inverse of
 * Encrypt.
 */
using System;
using System.Text;

public class EncryptDecrypt
{
    /// <summary>
    /// For example, "ab" gives the bytes 0x61 0x62 and the result "YWI=".
    /// </summary>
    public string Encrypt(string strpwd)
    {
        string encrypted = string.Empty;

        byte[] encode = Encoding.UTF8.GetBytes(strpwd);
        encrypted = Convert.ToBase64String(encode);
        return encrypted;
    }
    public string Decrypt(string strencryptpwd)
    {
        string decryptpwd = string.Empty;
        UTF8Encoding encodepwd = new UTF8Encoding();
        Decoder Decode = encodepwd.GetDecoder();
        // FromBase64String throws FormatException on text that is not valid base64.
        byte[] todecode_byte = Convert.FromBase64String(strencryptpwd);
        // The characters are counted first so the array is sized exactly before GetChars fills it.
        int charCount = Decode.GetCharCount(todecode_byte, 0, todecode_byte.Length);
        char[] decoded_char = new char[charCount];
        Decode.GetChars(todecode_byte, 0, todecode_byte.Length, decoded_char, 0);
        decryptpwd = new String(decoded_char);
        return decryptpwd;

    }
}
