/*
 * Feeds data to a HashAlgorithm in pieces with TransformBlock and closes it with an empty
 * TransformFinalBlock. One helper reads a stream asynchronously in 4096-byte chunks and returns
 * the raw hash. The other hashes several byte arrays as one continuous input and returns lowercase
 * hex.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

using IOPath = System.IO.Path;

public static class HashAlgorithmExtensions
{
    public static async Task<byte[]> ComputeHashAsync(this HashAlgorithm hash, Stream inputStream, System.Threading.CancellationToken cancellationToken = default(System.Threading.CancellationToken))
    {
        if (hash == null)
        {
            throw new ArgumentNullException(nameof(hash));
        }

        if (inputStream == null)
        {
            throw new ArgumentNullException(nameof(inputStream));
        }

        var buffer = new byte[4096];
        int bytesRead;
        while ((bytesRead = await inputStream.ReadAsync(buffer, 0, buffer.Length, cancellationToken)) != 0)
        {
            hash.TransformBlock(buffer, 0, bytesRead, null, 0);
        }

        // An empty final block completes the hash after all bytes have been fed, which makes Hash
        // readable.
        hash.TransformFinalBlock(buffer, 0, 0);

        return hash.Hash;
    }

    public static string MultiComputeHash(this HashAlgorithm hash, List<byte[]> fileByteArrayList)
    {
        StringBuilder sb = new StringBuilder();

        // The arrays are hashed in list order, so reordering them changes the result.
        fileByteArrayList.ForEach((fileByteArray) =>
        {
            hash.TransformBlock(fileByteArray, 0, fileByteArray.Length, null, 0);
        });
        hash.TransformFinalBlock(new byte[0], 0, 0);
        byte[] hashInBytes = hash.Hash;

        for (int i = 0; i < hashInBytes.Length; i++)
            sb.Append(hashInBytes[i].ToString("x2"));

        return sb.ToString();
    }
}
