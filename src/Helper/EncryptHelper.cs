using eStation.Common.Data;
using eStation.Common.Entity;
using MessagePack;
using System.Security.Cryptography;
using System.Text;

namespace eStation.Common.Helper
{
    /// <summary>
    /// File format of the saved device info: a random IV, then AES-CBC of the MessagePack bytes
    /// </summary>
    public static class EncryptHelper
    {
        private static readonly byte[] Key = SHA256.HashData(Encoding.ASCII.GetBytes(nameof(EncryptHelper)));

        public static byte[] Encrypt(ApInfo info)
        {
            using var aes = Aes.Create();
            aes.Key = Key;
            var data = aes.EncryptCbc(MessagePackSerializer.Serialize(info, Constants.OptionPack), aes.IV);
            return aes.IV.Concat(data).ToArray();
        }

        public static T Decrypt<T>(byte[] data)
        {
            using var aes = Aes.Create();
            aes.Key = Key;
            return MessagePackSerializer.Deserialize<T>(aes.DecryptCbc(data[16..], data[..16]), Constants.OptionPack);
        }
    }
}
