/*
 * Copies one stream to another in 64 KB chunks, having a BytePacer built from kbps account for
 * each chunk before it is written.
 */
using System;
using System.IO;

namespace NorviZo.Core.Transfer
{
    /// <summary>
    /// 按 kbps 限速的流拷贝：每读一块先由 BytePacer 按字节额度控制节奏，再写出。
    /// </summary>
    public static class StreamPace
    {
        public static void Copy(Stream input, Stream output, int kbps)
        {
            if (input == null) throw new ArgumentNullException("input");
            if (output == null) throw new ArgumentNullException("output");
            BytePacer pacer = new BytePacer(kbps);
            byte[] buffer = new byte[65536];
            int read;
            while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
            {
                // Only the bytes actually read are counted, so a short final chunk is charged at
                // its real size.
                pacer.Take(read);
                output.Write(buffer, 0, read);
            }
        }
    }
}
