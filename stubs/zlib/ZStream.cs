// Stand-in for the zlib library's ZStream, which no registry here serves: only the members that
// pceconv calls. deflate hands on to the framework's System.IO.Compression.ZLibStream, so its
// output is the zlib format made at the level given to deflateInit.
using System;
using System.IO;
using System.IO.Compression;

namespace zlib
{
    public class zlibConst
    {
        public const int Z_STREAM_END = 1;
        public const int Z_FINISH = 4;
        public const int Z_BUF_ERROR = -5;
    }

    public class ZStream
    {
        public byte[] next_in;
        public int next_in_index;
        public int avail_in;
        public byte[] next_out;
        public int next_out_index;
        public int avail_out;

        private int m_level;

        public int deflateInit(int level)
        {
            m_level = level;
            return 0;
        }

        /// <summary>
        /// Compresses all of the input into one whole zlib stream, as with Z_FINISH, and returns
        /// Z_STREAM_END; Z_BUF_ERROR where that stream does not fit into avail_out.
        /// </summary>
        public int deflate(int flush)
        {
            MemoryStream ms = new MemoryStream();
            ZLibCompressionOptions options = new ZLibCompressionOptions { CompressionLevel = m_level };
            using (ZLibStream zs = new ZLibStream(ms, options, true))
            {
                zs.Write(next_in, next_in_index, avail_in);
            }

            int length = (int)ms.Length;
            if (length > avail_out)
            {
                return zlibConst.Z_BUF_ERROR;
            }

            Array.Copy(ms.GetBuffer(), 0, next_out, next_out_index, length);
            next_in_index += avail_in;
            avail_in = 0;
            next_out_index += length;
            avail_out -= length;
            return zlibConst.Z_STREAM_END;
        }

        public int deflateEnd()
        {
            return 0;
        }
    }
}
