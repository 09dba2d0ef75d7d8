using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

/// <summary>SHA1/MD5/SHA256 计算扩展</summary> 
public static class HashAlgorithmExtensions
{
    /// <summary>
    /// Reads in 4096-byte chunks so a large stream is never held in memory whole.
    /// </summary>
    public static async Task<byte[]> ComputeHashAsync(this HashAlgorithm hash, Stream inputStream, CancellationToken cancellationToken = default(CancellationToken))
    {
        if (hash == null) throw new ArgumentNullException("hash");
        if (inputStream == null) throw new ArgumentNullException("inputStream");

        byte[] buffer = new byte[4096];
        int count;
        while ((count = await inputStream.ReadAsync(buffer, 0, buffer.Length, cancellationToken)) != 0)
        {
            hash.TransformBlock(buffer, 0, count, null, 0);
        }
        // An empty final block closes the hash after all data has gone through TransformBlock.
        hash.TransformFinalBlock(buffer, 0, 0);
        return hash.Hash;
    }

    /// <summary>
    /// Hashes all arrays as one continuous input in list order and returns lowercase hex, e.g. a
    /// 20-byte SHA1 result gives 40 characters.
    /// </summary>
    public static string MultiComputeHash(this HashAlgorithm hash, List<byte[]> fileByteArrayList)
    {
        string result = null;
        StringBuilder sb = new StringBuilder();

        fileByteArrayList.ForEach(fileByteArray =>
        {
            hash.TransformBlock(fileByteArray, 0, fileByteArray.Length, null, 0);
        });

        hash.TransformFinalBlock(new byte[0], 0, 0);

        byte[] bytes = hash.Hash;

        for (int i = 0; i < bytes.Length; i++)
            sb.Append(bytes[i].ToString("x2"));

        result = sb.ToString();

        sb.Clear();
        sb = null;

        return result;
    }
}
