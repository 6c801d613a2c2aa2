/*
 * Drives the built pceconv.dll end to end in a scratch directory. Each case writes an image, WAVE
 * files and a cue sheet, runs the program through the dotnet host, then checks the index file, the
 * copied audio files and the compressed BIN it wrote. WriteImage and WriteWave build inputs, and
 * Inflate reads a BIN back through its block table. xUnit makes a new instance per case, so each
 * gets its own directory, which Dispose removes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Text;
using Xunit;

// Each case runs the built pceconv.dll as its own process, since TrackEntry's start base is
// static and belongs to one run.
public class PceconvTests : IDisposable
{
    /// <summary>
    /// CreateTempSubdirectory makes a new, uniquely named directory, so cases never see each
    /// other's outputs.
    /// </summary>
    private readonly string m_dir = Directory.CreateTempSubdirectory("pceconv").FullName;

    public void Dispose()
    {
        // The recursive delete also clears the out subdirectory and everything pceconv wrote.
        Directory.Delete(m_dir, true);
    }

    private string Run(params string[] args)
    {
        // Relative names in the arguments resolve against m_dir. Only standard output is
        // redirected, so the message checks see nothing written to standard error.
        ProcessStartInfo psi = new ProcessStartInfo("dotnet") { WorkingDirectory = m_dir, RedirectStandardOutput = true };
        psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "pceconv.dll"));
        foreach (string a in args)
        {
            psi.ArgumentList.Add(a);
        }
        using Process p = Process.Start(psi);
        // Reading to the end before WaitForExit keeps a full output pipe from stalling the child
        // process.
        string output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return output;
    }

    private string PathOf(string name) => Path.Combine(m_dir, name);

    /// <summary>300 KiB, more than one 256 KiB block, partly compressible.</summary>
    private byte[] WriteImage(string name)
    {
        Random random = new Random(1);
        byte[] image = new byte[300 * 1024];
        for (int i = 0; i < image.Length; i++)
        {
            // Fixed seed 1 makes every run alike. Every seventh byte is random and the rest hold i
            // / 2048, which is at most 149, so the bytes compress only partly.
            image[i] = (byte)(i % 7 == 0 ? random.Next(256) : i / 2048);
        }
        File.WriteAllBytes(PathOf(name), image);
        return image;
    }

    /// <summary>A 44100 Hz stereo 16-bit WAVE file, 2352 bytes a 1/75 s frame.</summary>
    private void WriteWave(string name, int dataBytes)
    {
        using BinaryWriter w = new BinaryWriter(File.Create(PathOf(name)));
        w.Write(Encoding.ASCII.GetBytes("RIFF"));
        // The RIFF size counts all bytes after its own 8-byte header: "WAVE", the 24-byte fmt
        // chunk and the 8-byte data header (36), then the data.
        w.Write(36 + dataBytes);
        w.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
        w.Write(16);
        w.Write((short)1);
        w.Write((short)2);
        w.Write(44100);
        // 44100 samples × 4 bytes (2 channels × 16 bits) gives 176400 bytes a second, which is
        // 2352 bytes per 1/75 s frame.
        w.Write(44100 * 4);
        w.Write((short)4);
        w.Write((short)16);
        w.Write(Encoding.ASCII.GetBytes("data"));
        w.Write(dataBytes);
        w.Write(new byte[dataBytes]);
    }

    /// <summary>Reads a BIN through its block table and inflates its blocks.</summary>
    private byte[] Inflate(string name)
    {
        byte[] bin = File.ReadAllBytes(PathOf(name));
        MemoryStream image = new MemoryStream();
        // The table starts with the block count, then one offset and length pair per block, so
        // block k's pair sits at 4 + 8k.
        int count = BitConverter.ToInt32(bin, 0);
        for (int k = 0; k < count; k++)
        {
            int offset = BitConverter.ToInt32(bin, 4 + 8 * k);
            int length = BitConverter.ToInt32(bin, 8 + 8 * k);
            using ZLibStream z = new ZLibStream(new MemoryStream(bin, offset, length), CompressionMode.Decompress);
            z.CopyTo(image);
        }
        return image.ToArray();
    }

    [Fact]
    public void ConvertsCueSheet()
    {
        byte[] image = WriteImage("Game Data.iso");
        // 4705 bytes is two 2352-byte frames plus one byte, and the index expects a length of 3.
        // t3.wav holds exactly 10 frames.
        WriteWave("Track 02.wav", 4705);
        File.WriteAllText(PathOf("Track 02.at3"), "at3 of track 2");
        WriteWave("t3.wav", 2352 * 10);
        File.WriteAllText(PathOf("t3.toc"), "toc of track 3");
        File.WriteAllText(PathOf("game.cue"),
            "FILE \"Game Data.iso\" BINARY\n  TRACK 01 MODE1/2048\n    INDEX 01 00:00:00\n" +
            "FILE \"Track 02.wav\" WAVE\n  TRACK 02 AUDIO\n    PREGAP 00:02:00\n    INDEX 01 00:00:00\n" +
            "FILE \"t3.wav\" WAVE\n  TRACK 03 AUDIO\n    INDEX 01 00:00:00\n");
        Directory.CreateDirectory(PathOf("out"));

        Run("game.cue", "out/GAME.hcd");

        // The image is 307200 / 2048 = 150 sectors, starting at 150. Track 2 starts at 150 + 150 =
        // 300, plus the 00:02:00 pregap (150 frames), giving 450. Track 3 starts at 450 + 3 = 453.
        Assert.Equal(
            "track01,code ,GAME_01.BIN,000150,000150\r\n" +
            "track02,audio,GAME_02.AT3,000450,000003\r\n" +
            "track03,audio,GAME_03.AT3,000453,000010\r\n" +
            "arcade,1\r\n",
            File.ReadAllText(PathOf("out/GAME.hcd")));
        // The AT3 outputs hold the text of "Track 02.at3" and "t3.toc", the files sharing each
        // wave's base name.
        Assert.Equal("at3 of track 2", File.ReadAllText(PathOf("out/GAME_02.AT3")));
        Assert.Equal("toc of track 3", File.ReadAllText(PathOf("out/GAME_03.AT3")));
        // 300 KiB in 256 KiB blocks makes two blocks.
        Assert.Equal(2, BitConverter.ToInt32(File.ReadAllBytes(PathOf("out/GAME_01.BIN")), 0));
        Assert.Equal(image, Inflate("out/GAME_01.BIN"));
    }

    [Fact]
    public void CompressesAtTheLevelGiven()
    {
        byte[] image = WriteImage("game.iso");
        File.WriteAllText(PathOf("game.cue"), "FILE \"game.iso\" BINARY\n  TRACK 01 MODE1/2048\n");

        // "--" ends the options, so the next two arguments are taken as file names.
        Run("-l", "1", "--", "game.cue", "FAST.hcd");
        Run("game.cue", "BEST.hcd");

        // The int at byte 4 is the first block's offset, and one byte past it is the zlib header's
        // second byte.
        byte[] fast = File.ReadAllBytes(PathOf("FAST_01.BIN"));
        byte[] best = File.ReadAllBytes(PathOf("BEST_01.BIN"));
        Assert.NotEqual(fast, best);
        // The second byte of a zlib header tells its level: 0x01 for level 1, 0xDA for 7 to 9.
        Assert.Equal(0x01, fast[BitConverter.ToInt32(fast, 4) + 1]);
        Assert.Equal(0xDA, best[BitConverter.ToInt32(best, 4) + 1]);
        Assert.Equal(image, Inflate("FAST_01.BIN"));
        Assert.Equal(image, Inflate("BEST_01.BIN"));
    }

    [Theory]
    [InlineData("Must specify input and output files")]
    [InlineData("Unknown option -x", "-x", "game.cue", "out.hcd")]
    [InlineData("Invalid compression level 0", "-l", "0", "game.cue", "out.hcd")]
    [InlineData("Invalid argument to switch", "-l", "abc", "game.cue", "out.hcd")]
    public void WrongCommandLineGivesMessageAndUsage(string message, params string[] args)
    {
        // A valid image and cue sheet are written, so only the command line can cause the failure.
        WriteImage("game.iso");
        File.WriteAllText(PathOf("game.cue"), "FILE \"game.iso\" BINARY\n  TRACK 01 MODE1/2048\n");

        string output = Run(args);

        // The usage line follows the message on the next line.
        Assert.StartsWith(message + Environment.NewLine + "Usage: pceconv [options] file.cue output.hcd", output);
        Assert.False(File.Exists(PathOf("out.hcd")));
    }

    [Theory]
    [InlineData("FILE \"game.iso\" BINARY\n  TRACK 01 MODE2/2352\n", "Cannot process files other than WAVE or MODE1/2048")]
    [InlineData("FILE \"bad.wav\" WAVE\n  TRACK 01 AUDIO\n", "Invalid RIFF Header")]
    [InlineData("FILE \"missing.iso\" BINARY\n  TRACK 01 MODE1/2048\n", "missing.iso")]
    public void RefusedTrackIsReportedAndNoIndexWritten(string cue, string message)
    {
        WriteImage("game.iso");
        // Only the RIFF case reads bad.wav. missing.iso is never written, so its name must appear
        // in the report.
        File.WriteAllText(PathOf("bad.wav"), "NOT A RIFF HEADER, NOT A WAVE FILE AT ALL");
        File.WriteAllText(PathOf("game.cue"), cue);

        string output = Run("game.cue", "out.hcd");

        // A wrong data type, a bad header and an absent file all come out as FileNotFoundException
        // text on standard output.
        Assert.Contains("FileNotFoundException: ", output);
        Assert.Contains(message, output);
        Assert.False(File.Exists(PathOf("out.hcd")));
    }
}
