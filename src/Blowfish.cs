using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;

/// <summary>
/// Blowfish (ECB, 8 바이트 블록) 제자리 암복호화. 암호 자체는 BouncyCastle 의 BlowfishEngine.
/// </summary>
public class Blowfish
{
    private const int BlockSize = 8;
    private KeyParameter _key;

    public void SetPassword(byte[] password)
    {
        // 키 스케줄은 키 바이트를 순환해 쓰므로 키를 반복해도 같은 키다 ("D" == "DDDD").
        // BlowfishEngine 은 4 바이트 미만 키를 받지 않아 그만큼 반복해 넘긴다.
        byte[] key = password;
        while (key.Length < 4)
        {
            byte[] longer = new byte[key.Length + password.Length];
            key.CopyTo(longer, 0);
            password.CopyTo(longer, key.Length);
            key = longer;
        }
        _key = new KeyParameter(key);
    }

    public void Encrypt(byte[] data, int offset, int length)
    {
        Process(true, data, offset, length);
    }

    public void Decrypt(byte[] data, int offset, int length)
    {
        Process(false, data, offset, length);
    }

    // 8 바이트 미만의 꼬리는 건드리지 않는다.
    private void Process(bool encrypt, byte[] data, int offset, int length)
    {
        var engine = new BlowfishEngine();
        engine.Init(encrypt, _key);
        for (int i = offset; i + BlockSize <= offset + length; i += BlockSize)
            engine.ProcessBlock(data, i, data, i);
    }
}
