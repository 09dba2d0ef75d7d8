using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

public static class HashAlgorithmExtensions
{
    /// <summary>
    /// 
    /// HashAlgorithm [MD5 , SHA256] 파일별 ByteArray -> MultiHash Function
    /// 
    /// </summary>
    public static async Task<byte[]> ComputeHashAsync(this HashAlgorithm hash, Stream inputStream, System.Threading.CancellationToken cancellationToken = default)
    {
        if (hash == null) throw new ArgumentNullException("hash");
        if (inputStream == null) throw new ArgumentNullException("inputStream");

        byte[] buffer = new byte[4096];
        int receivedLength;

        while ((receivedLength = await inputStream.ReadAsync(buffer, 0, buffer.Length, cancellationToken)) != 0)
        {
            hash.TransformBlock(buffer, 0, receivedLength, null, 0);
        }
        hash.TransformFinalBlock(buffer, 0, 0);

        return hash.Hash;
    }

    public static string MultiComputeHash(this HashAlgorithm hash, List<byte[]> fileByteArrayList)
    {
        string hashResult = null;
        StringBuilder hashSb = new StringBuilder();

        //파일별 read Byte을 HashAlgorithm으로 처리하고 마지막 TransformFinalBlock 처리전
        fileByteArrayList.ForEach(fileByteArray =>
        {
            hash.TransformBlock(fileByteArray, 0, fileByteArray.Length, null, 0);
        });
        hash.TransformFinalBlock(new byte[0], 0, 0);
        byte[] hashByteArr = hash.Hash;

        //바이트 배열(해시)을 문자열로 변환
        for (int i = 0; i < hashByteArr.Length; i++)
        {
            hashSb.Append(hashByteArr[i].ToString("x2"));
        }

        hashResult = hashSb.ToString();
        hashSb.Clear();
        hashSb = null;
        return hashResult;
    }
}
