// Stand-in for the maker's FAF.Crypto and FAF.DbService libraries: Blowfish text encryption
// handed to BouncyCastle's BlowfishEngine (ECB, PKCS#7 padding, Base64 text).
using System.Linq;
using System.Text;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Paddings;
using Org.BouncyCastle.Crypto.Parameters;

namespace FAF.DbService.Interface
{
    public interface IDbCryptoProvider
    {
        string EncryptString(string szIn);
        string DecryptString(string szIn);
    }
}

namespace FAF.Crypto.Customize
{
    public class BlowfishX
    {
        // BlowfishEngine takes keys of 56 bytes at most
        private byte[] _key;

        public void SetKey(string key)
        {
            _key = Encoding.UTF8.GetBytes(key).Take(56).ToArray();
        }

        public string EncryptString(string text)
        {
            return System.Convert.ToBase64String(Run(true, Encoding.UTF8.GetBytes(text)));
        }

        public string DecryptString(string text)
        {
            return Encoding.UTF8.GetString(Run(false, System.Convert.FromBase64String(text)));
        }

        private byte[] Run(bool encrypt, byte[] data)
        {
            var cipher = new PaddedBufferedBlockCipher(new EcbBlockCipher(new BlowfishEngine()));
            cipher.Init(encrypt, new KeyParameter(_key));
            return cipher.DoFinal(data);
        }
    }
}
