/*
 * Converts a CD image described by a cue sheet into an HCD track list plus per-track files. Main
 * parses the arguments, then builds one TrackEntry per cue track in order, and each TrackEntry
 * works out its frame count and start frame. The start frames come from a static running position
 * that every TrackEntry shares. Main then writes one HCD line per track. For an audio track it
 * copies a neighbouring .at3 or .toc file if one exists. For a data track it calls
 * ConvertIsoToBin, which splits the input into zlib-deflated BlockEntry chunks and writes them
 * behind an offset/length table.
 */
using System;
using System.IO;
using System.Collections.Generic;
 
using zlib;
using CueSharp;
 
class Program
{
    /// <summary>
    /// Holds the parsed command line: the cue sheet path, the HCD output path and a zlib level from
    /// 1 to 9, which defaults to 9.
    /// </summary>
    private struct ProgramArgs
    {
        public string strCueFile;
        public string strOutputFile;
        public int iCompLevel;
    }

	#region BlockEntry
    /// <summary>
    /// Represents a single BIN to HCD block entry.
    /// </summary>
	private class BlockEntry
	{
        /// <summary>
        /// Uncompressed bytes per block (262144), so every block except possibly the last covers
        /// exactly this much input.
        /// </summary>
        private const int MAX_BLOCK = 256*1024;
	    private byte[] m_data;
	    private int m_length;

        /// <summary>
        /// Each construction consumes the next block from the shared stream position, so successive
        /// BlockEntry objects on one stream hold consecutive chunks. At end of stream it throws
        /// EndOfStreamException instead of producing an empty block.
        /// </summary>
        public BlockEntry(Stream s, int iCompLevel)
        {
            CompressBlock(s, iCompLevel);
        }

        private void CompressBlock(Stream s, int iCompLevel)
        {
            byte[] blockBuffer = new byte[MAX_BLOCK];
            // The output buffer is twice the input size, so even data that deflate expands fits,
            // and one Z_FINISH call can finish the stream.
            byte[] compBuffer = new byte[MAX_BLOCK+MAX_BLOCK];

            // Read up to 256KB of data from input stream
            int iRead = ReadBlock(s, blockBuffer);

            int retVal = 0;
            zlib.ZStream zs = new zlib.ZStream();

            // Initialise the reqd compression parameter
            zs.deflateInit( iCompLevel);

            zs.next_in = blockBuffer;
            zs.next_in_index = 0;
            zs.avail_in = iRead;

            zs.next_out = compBuffer;
            zs.next_out_index = 0;
            zs.avail_out = MAX_BLOCK+MAX_BLOCK;

            // Do compression
            retVal = zs.deflate( zlib.zlibConst.Z_FINISH );
            // With Z_FINISH and ample output space, deflate must return Z_STREAM_END in a single
            // call; any other code aborts the whole conversion.
            if (retVal != zlib.zlibConst.Z_STREAM_END)
            {
               throw new Exception(String.Format("Error compressing stream {0}", retVal));   
            }

            // Bytes produced equal buffer size minus the space left. For example, if 524288 -
            // 500000 = 24288, then m_data holds exactly those 24288 compressed bytes.
            m_length = (MAX_BLOCK+MAX_BLOCK) - zs.avail_out;
            m_data = new byte[m_length];

            // Copy the stuff across
            System.Array.Copy(compBuffer, m_data, m_length);

            // Clean up
            zs.deflateEnd();
        }
    
        /// <summary>
        /// Read up until MAX_BLOCK bytes from the input stream into
        /// the passed buffer.
        /// </summary>
        /// <param name="s">Source stream</param>
        /// <param name="block">Data destination</param>
        /// <returns>Number of bytes read</returns>
        private int ReadBlock(Stream s, byte[] block)
        {
            int iTotalRead = 0;

            // Loop round until we've read 256KB or hit EOF
            while (iTotalRead < MAX_BLOCK)
            {
                // Stream.Read may return fewer bytes than asked, so the loop keeps filling at the
                // current offset until the block is full or Read returns 0.
                int iRead = s.Read(block, iTotalRead, MAX_BLOCK - iTotalRead);
                
                if (iRead == 0)
                {
                    // Hit EOF
                    break;
                }

                // Increment buffer pos
                iTotalRead += iRead;
            }

            // Only a read that yields no bytes at all throws, and ConvertIsoToBin relies on this
            // exception to stop its loop. A short final read is still returned as a smaller last
            // block.
            if (0 == iTotalRead)
            {
                throw new EndOfStreamException("Cannot read more blocks\n");
            }

            // Return the number of bytes we read
            return iTotalRead;
        }

        public byte[] Data
        {
            get { return m_data; }
        }
        public int Length
        {
            get { return m_length; }
        }
	}
	#endregion

	#region Track Entry
    /// <summary>
    /// Describes one cue track: its resolved file path, its length in 75-per-second frames, its
    /// absolute start frame and whether it is audio. All of these are computed once in the
    /// constructor.
    /// </summary>
    public class TrackEntry
    {
        /// <summary>
        /// Note, put in some tunable, but defaults to 2 seconds of gap
        /// </summary>
        private static uint m_currbase = 150;

        private bool m_audio = false;

        private uint m_frames = 0;
        private uint m_start = 0;
        private CueSharp.Track m_track;
        private string m_path = "";
        private int m_trackno;

        public TrackEntry(Track t, string strBasePath)
        {
            m_track = t;
            m_path = Path.Combine(strBasePath, t.DataFile.Filename);

            ProcessTrack();
        }

        /// <summary>
        /// Fields are read in the order they appear in the file: chunk tag, chunk size, then the
        /// 16-byte PCM format body (24 bytes in all).
        /// </summary>
        public struct WaveFormat
        {
            public uint fmtTag;
            public uint size;
            public ushort format;
            public ushort channels;
            public uint sampleRate;
            public uint byteRate;
            public ushort blockAlign;
            public ushort bitsPerSample;

            public WaveFormat(BinaryReader r)
            {
                fmtTag = r.ReadUInt32();
                this.size = r.ReadUInt32();
                this.format = r.ReadUInt16();
                this.channels = r.ReadUInt16();
                this.sampleRate = r.ReadUInt32();
                this.byteRate = r.ReadUInt32();
                this.blockAlign = r.ReadUInt16();
                this.bitsPerSample = r.ReadUInt16();
            }
        }

        /// <summary>
        /// Checks the RIFF, WAVE, fmt and data headers in sequence and then converts the data chunk
        /// size into frames. The fmt chunk must be exactly 16 bytes of format 1, so the data chunk
        /// header must follow it directly.
        /// </summary>
        private uint GetWaveFileFrameSize()
        {
            uint uiFrames = 0;
            using (FileStream fs = new FileStream(m_path, FileMode.Open, FileAccess.Read))
            {
                try
                {
                    BinaryReader r = new BinaryReader(fs);

                    // Header
                    if (r.ReadUInt32() != 0x46464952)
                    {
                        throw new FileNotFoundException("Invalid RIFF Header");
                    }

                    // Total File Size - 8
                    if (r.ReadUInt32() != fs.Length - 8)
                    {
                        throw new FileNotFoundException("Invalid file size");
                    }

                    // Chunk Marker
                    if (r.ReadUInt32() != 0x45564157)
                    {
                        throw new FileNotFoundException("Missing WAVE Header");
                    }

                    WaveFormat fmt = new WaveFormat(r);
                    // The size of 16 and format 1 are required because the reader assumes no extra
                    // fmt bytes come before the data chunk header.
                    if (fmt.fmtTag != 0x20746d66 || fmt.format != 1 || fmt.size != 16)
                    {
                        throw new FileNotFoundException("Invalid format header");
                    }

                    if (r.ReadUInt32() != 0x61746164)
                    {
                        throw new FileNotFoundException("Invalid data header");
                    }

                    uint datasize = r.ReadUInt32();
                    // One frame is 1/75 second of audio. At 44100 Hz, 2 channels and 16 bits this
                    // gives 44100*2*16/8/75 = 2352 bytes.
                    uint bytesPerFrame = fmt.sampleRate * fmt.channels * fmt.bitsPerSample / 8 / 75;

                    // Add a fudge factor to make sure we don't round down the bytes
                    datasize += bytesPerFrame - 1;
                    // Adding bytesPerFrame - 1 first makes the division round up. For example, 4705
                    // data bytes / 2352 gives 3 frames, not 2.
                    uiFrames = datasize / bytesPerFrame;

                    // Cleanup
                    r.Close();
                }
                catch (EndOfStreamException e)
                {
                    // Truncated or unreadable files are rethrown as FileNotFoundException, the
                    // only file error type Main catches.
                    throw new FileNotFoundException("Invalid WAVE file", e);
                }
                catch (IOException e)
                {
                    throw new FileNotFoundException("Invalid WAVE file", e);
                }
                return uiFrames;
            }
        }

        private uint IndexToFrames(CueSharp.Index i)
        {
            // Converts a cue MM:SS:FF index to frames at 75 frames per second. For example,
            // 01:02:03 gives (62*75)+3 = 4653.
            return (uint)((((i.Minutes * 60) + i.Seconds) * 75) + i.Frames);
        }

        public bool IsAudio()
        {
            return m_audio;
        }

        private void ProcessTrack()
        {
            // Only MODE1/2048 data files and WAVE audio are accepted; any other combination
            // throws, which stops the whole run through Main's catch.
            if (m_track.TrackDataType == DataType.MODE1_2048)
            {
                FileInfo fi = new FileInfo(m_path);
                // The division truncates, so any trailing partial 2048-byte sector is not counted
                // as a frame.
                m_frames = (uint)(fi.Length / 2048);
                m_audio = false;
            }
            else if (m_track.TrackDataType == DataType.AUDIO && m_track.DataFile.Filetype == FileType.WAVE)
            {
                m_frames = GetWaveFileFrameSize();
                m_audio = true;
            }
            else
            {
                throw new FileNotFoundException("Cannot process files other than WAVE or MODE1/2048");
            }

            // Worked trace with no gaps: the first track starts at 150, and a 1000-frame track
            // moves the base to 1150. If the next track has a 00:02:00 pregap, it starts at
            // 1150+150 = 1300.
            m_start = m_currbase + IndexToFrames(m_track.PreGap);
            m_currbase += m_frames + IndexToFrames(m_track.PreGap) + IndexToFrames(m_track.PostGap);
            m_trackno = m_track.TrackNumber;
        }

        public string FilePath
        {
            get { return m_path; }
        }

        public uint Frames
        {
            get { return m_frames; }
        }

        public uint Start
        {
            get { return m_start; }
        }

        public Track TrackData
        {
            get { return m_track; }
        }

        public int TrackNo
        {
            get { return m_trackno; }
        }
    } 
	#endregion

    /// <summary>
    /// Signals a bad command line; Main prints its message followed by the usage text.
    /// </summary>
    public class ParseArgsException : Exception
    {
        public ParseArgsException()
        {
        }

        public ParseArgsException(string message)
            : base(message)
        {
        }

        public ParseArgsException(string message, Exception e): base(message, e)
        {
        }
    };

    /// <summary>
    /// Output layout: an int32 block count, then an int32 offset and an int32 length for each
    /// block, then the compressed blocks back to back. BinaryWriter writes these integers
    /// little-endian. All blocks are held in memory before anything is written.
    /// </summary>
    public static void ConvertIsoToBin(string strInPath, string strOutPath, int iCompLevel)
    {
        Console.WriteLine("Converting {0} to {1} using compression level {2}", strInPath, strOutPath, iCompLevel);
        
        // Read all the data from the input file
        List<BlockEntry> blockList = new List<BlockEntry>();

        using (FileStream inFile = File.OpenRead(strInPath))
        {
            try
            {
                // The loop ends only when BlockEntry throws EndOfStreamException. An empty input
                // file therefore yields zero blocks and a 4-byte output holding just the count.
                while (true)
                {
                    BlockEntry be = new BlockEntry(inFile, iCompLevel);
                    blockList.Add(be);
                }
            }
            catch (System.IO.EndOfStreamException)
            {
            }
        }

        // Write out the compressed data
        using (FileStream outFile = File.Create(strOutPath))
        {
            BinaryWriter bwOutput = new BinaryWriter(outFile);
            
            // Calculate the initial data offset - 4 bytes for num blocks + 8 bytes per block
            int iOffset = 4 + blockList.Count * 8;
            
            // Write the header
            bwOutput.Write(blockList.Count);

            // Write the block list
            foreach (BlockEntry be in blockList)
            {
                // Offsets are absolute file positions. With 3 blocks the first starts at 4+3*8 =
                // 28, and a first block 1000 bytes long puts the second at 1028.
                bwOutput.Write(iOffset);
                bwOutput.Write(be.Length);
                iOffset += be.Length;
            }

            // Write the blocks themselves
            foreach (BlockEntry be in blockList)
            {
                bwOutput.Write(be.Data);
            }

            bwOutput.Close();
        }
    }

    public static void Main(string[] args)
    {
        try
        {
            // Parse command args
            ProgramArgs pa = ParseArgs(args);

            // Load the cue sheet
            CueSheet cs = new CueSheet(pa.strCueFile);
            String strSrcDir = Path.GetDirectoryName(pa.strCueFile);
            List<TrackEntry> trackList = new List<TrackEntry>();

            // Find the track entries
            Console.WriteLine("There are {0} tracks in this cue file.", cs.Tracks.Length);
            // Tracks are built in cue order, which fixes each Start value through the shared
            // static base.
            foreach (Track t in cs.Tracks)
            {
                TrackEntry te = new TrackEntry(t, strSrcDir);
                trackList.Add(te);
            }

            Console.WriteLine("Generating {0} file", pa.strOutputFile);
            using (StreamWriter sw = File.CreateText(pa.strOutputFile))
            {
                // output the HCD lines
                string strOutputDir = Path.GetDirectoryName(pa.strOutputFile);
                string strBase = Path.GetFileNameWithoutExtension(pa.strOutputFile);

                foreach (TrackEntry te in trackList)
                {
                    string strTrackType;

                    if (te.IsAudio())
                    {
                        strTrackType = "audio";
                    }
                    else
                    {
                        // The trailing space makes both type strings five characters wide.
                        strTrackType = "code ";
                    }

                    string strFilename = "";
                                       
                    // First try to find the AT3 file
                    if (te.IsAudio())
                    {
                        // The name is the output file's base name plus the two-digit track number,
                        // e.g. GAME_03.AT3 in the output directory.
                        strFilename = String.Format("{0}_{1:d02}.AT3", strBase, te.TrackNo);

                        // To save time, go look for an AT3 file instead of converting
                        string strTrackName = Path.ChangeExtension(te.FilePath, "at3");
                        // An .at3 file beside the source is preferred and a .toc file is the
                        // fallback. If neither exists, nothing is copied but the HCD line is still
                        // written.
                        if (! File.Exists(strTrackName))
                        {
                            strTrackName = Path.ChangeExtension(te.FilePath, "toc");
                        }
                        
                        try
                        {
                            if (File.Exists(strTrackName))
                            {
                                // Just copy the at3 file
                                Console.WriteLine("Copying {0} to {1}", strTrackName, Path.Combine(strOutputDir, strFilename));
                                File.Copy(strTrackName, Path.Combine(strOutputDir, strFilename), true);
                            }
                        }
                        catch (FileNotFoundException)
                        {
                            // Ignore
                        }
                    }

                    // Audio tracks always have a name set by this point, so only data tracks reach
                    // the conversion.
                    if (strFilename == "")
                    {
                        // Data track, convert
                        strFilename = String.Format("{0}_{1:d02}.BIN", strBase, te.TrackNo);
                        ConvertIsoToBin(te.FilePath, Path.Combine(strOutputDir, strFilename), pa.iCompLevel);
                    }

                    // Write the HCD file entry
                    object[] hcdFields = new object[] { te.TrackNo, strTrackType, strFilename, te.Start, te.Frames };
                    // Example line: track01,code ,GAME_01.BIN,000150,001000, giving track number,
                    // type, file, start frame and frame count.
                    sw.Write("track{0:d02},{1},{2},{3:d06},{4:d06}\r\n", hcdFields);
                }
                // Write the arcade card flag
                sw.Write("arcade,1\r\n");
            }
        }
        catch (FileNotFoundException e)
        {
            // Invalid or missing track files end the run here with the full exception text; lines
            // already written stay in the HCD file.
            Console.WriteLine(e.ToString());
        }
        catch (ParseArgsException e)
        {
            Console.WriteLine(e.Message);
            PrintHelp();
        }
    }

    /// <summary>
    /// Switches come first. Parsing stops at "--" or at the first argument not starting with '-',
    /// and the next two arguments are the cue sheet and the output file. Any further arguments are
    /// ignored.
    /// </summary>
    private static ProgramArgs ParseArgs(string[] args)
    {
        ProgramArgs pa = new ProgramArgs();
        pa.iCompLevel = 9;

        int i = 0;
        for (; i < args.Length; i++)
        {
            if (args[i] == "-l")
            {
                // Compression level
                if ((args.Length - i) > 1)
                {
                    try
                    {
                        pa.iCompLevel = Int32.Parse(args[i + 1]);
                        // This ParseArgsException is not caught by the two handlers below, so it
                        // reaches Main with the level in its message.
                        if ((pa.iCompLevel < 1) || (pa.iCompLevel > 9))
                        {
                            throw new ParseArgsException(String.Format("Invalid compression level {0}", pa.iCompLevel));
                        }
                    }
                    catch (FormatException)
                    {
                        throw new ParseArgsException("Invalid argument to switch");
                    }
                    catch (OverflowException)
                    {
                        throw new ParseArgsException("Invalid argument to switch");
                    }
                    
                    // Step over the value
                    i++;
                }
            }
            else if ((args[i] == "--") || (args[i][0] != '-'))
            {
                // No more to switches to find; a "--" itself is stepped over
                if (args[i] == "--")
                {
                    i++;
                }
                break;
            }
            else
            {
                // Found a bad switch
                throw new ParseArgsException(String.Format("Unknown option {0}", args[i]));
            }
        }

        // A "-l" with no value falls through to this check too, because the loop ends with nothing
        // left for the two file names.
        if ((args.Length - i) < 2)
        {
            throw new ParseArgsException("Must specify input and output files");
        }

        pa.strCueFile = args[i];
        pa.strOutputFile = args[i + 1];

        return pa;
    }

    private static void PrintHelp()
    {
        Console.WriteLine("Usage: pceconv [options] file.cue output.hcd");
        Console.WriteLine("Options:");
        Console.WriteLine("-l d       : Specify compression level 1 = store, 9 = max");
    }
}
