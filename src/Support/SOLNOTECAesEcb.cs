/*
 * Static AES helpers in ECB mode: one-shot encryption or decryption of a whole array or a slice
 * through _crypt, plus encryptor, which returns a transform without padding that can be reused.
 */
using System;
using System.Security.Cryptography;

namespace SOLNOTEC.Support;

public static class SOLNOTECAesEcb {

    public static Action<string> onConsole;

    // encrypt and return encrypted copy, with PKCS7 padding by default
    public static byte[] encrypt(byte[] key, byte[] data, bool padding = true) {
        onConsole?.Invoke($"{nameof(SOLNOTECAesEcb)}.{nameof(encrypt)}(... {data?.Length ?? 0}, {padding})");
        return _crypt(key, data, 0, data.Length, encrypt: true, padding);
    }
    public static byte[] encrypt(byte[] key, byte[] data, int offset, int count, bool padding = true) {
        onConsole?.Invoke($"{nameof(SOLNOTECAesEcb)}.{nameof(encrypt)}(..., {count}, {offset}, {padding})");
        return _crypt(key, data, offset, count, encrypt: true, padding);
    }
    // decrypt and return decrypted copy, with PKCS7 padding by default
    public static byte[] decrypt(byte[] key, byte[] data, bool padding = true) {
        onConsole?.Invoke($"{nameof(SOLNOTECAesEcb)}.{nameof(decrypt)}(... {data?.Length ?? 0} {padding})");
        return _crypt(key, data, 0, data.Length, encrypt: false, padding);
    }
    public static byte[] decrypt(byte[] key, byte[] data, int offset, int count, bool padding = true) {
        onConsole?.Invoke($"{nameof(SOLNOTECAesEcb)}.{nameof(decrypt)}(..., {count}, {offset}, {padding})");
        return _crypt(key, data, offset, count, encrypt: false, padding);
    }

    /// <summary>
    /// Because there is no padding, each input must be a whole number of 16-byte blocks. The
    /// returned transform is the caller's to dispose.
    /// </summary>
    public static ICryptoTransform encryptor(byte[] key) {
        onConsole?.Invoke($"{nameof(SOLNOTECAesEcb)}.{nameof(encryptor)}(... {key?.Length ?? 0})");
        var aes = Aes.Create();
        aes.Mode = CipherMode.ECB;
        aes.Padding = PaddingMode.None;
        aes.Key = key;
        return aes.CreateEncryptor(); 
    }

    private static byte[] _crypt(byte[] key, byte[] data, int offset, int count, bool encrypt, bool padding)
    {
        onConsole?.Invoke($"{nameof(SOLNOTECAesEcb)}.{nameof(_crypt)}(..., {count}, {offset}, {encrypt}, {padding})");
        using (var aes = Aes.Create()) {
            aes.Mode = CipherMode.ECB;
            // Without padding, count must be a multiple of 16 bytes or the transform throws. With
            // PKCS7, encrypting 20 bytes gives 32, and encrypting 16 bytes gives 32 as well.
            aes.Padding = padding ? PaddingMode.PKCS7 : PaddingMode.None;
            // The key must be 16, 24 or 32 bytes long, or setting it throws.
            aes.Key = key;
            using (var crypt = encrypt ? aes.CreateEncryptor() : aes.CreateDecryptor()) {
                // Returns a new array and leaves the input unchanged; only
                // data[offset..offset+count) is read.
                return crypt.TransformFinalBlock(data, offset, count);
            }
        }
    }
}
