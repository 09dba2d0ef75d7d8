using System;
using System.IO;
using System.Text;

/// <summary>
/// BOM 으로 인코딩을 판별해 텍스트 파일을 읽는다.
/// </summary>
public static class TextFileReader
{
    /// <summary>
    /// UTF-8 / UTF-16 LE / UTF-16 BE 의 BOM 을 본다. BOM 이 없으면 UTF-8 (BOM 없음).
    /// </summary>
    public static Encoding DetectEncoding(string path)
    {
        byte[] bom = new byte[3];
        int read;
        using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            read = stream.Read(bom, 0, bom.Length);

        if (read >= 3 && bom[0] == 0xEF && bom[1] == 0xBB && bom[2] == 0xBF) return new UTF8Encoding(true);
        if (read >= 2 && bom[0] == 0xFF && bom[1] == 0xFE) return Encoding.Unicode;
        if (read >= 2 && bom[0] == 0xFE && bom[1] == 0xFF) return Encoding.BigEndianUnicode;
        return new UTF8Encoding(false);
    }

    /// <summary>
    /// 인코딩은 File.ReadAllText 가 같은 BOM 으로 판별한다 (없으면 UTF-8).
    /// 실패하면 onError 를 부르고 null 을 돌려준다.
    /// </summary>
    public static string ReadAllText(string path, Action<Exception> onError)
    {
        try
        {
            return File.ReadAllText(path);
        }
        catch (Exception ex)
        {
            onError?.Invoke(ex);
            return null;
        }
    }
}
