// Stand-in for the CueSharp cue sheet reader, which no registry here serves: only the members
// that pceconv calls. It reads the FILE, TRACK, PREGAP and POSTGAP lines of a cue sheet and passes
// over the other commands.
using System;
using System.Collections.Generic;
using System.IO;

namespace CueSharp
{
    public enum DataType { AUDIO, CDG, MODE1_2048, MODE1_2352, MODE2_2336, MODE2_2352, CDI_2336, CDI_2352 }

    public enum FileType { BINARY, MOTOROLA, AIFF, WAVE, MP3 }

    /// <summary>
    /// A time in the cue sheet's mm:ss:ff form, ff in 1/75 s frames.
    /// </summary>
    public struct Index
    {
        public int Minutes;
        public int Seconds;
        public int Frames;

        public Index(string mmssff)
        {
            string[] parts = mmssff.Split(':');
            Minutes = Int32.Parse(parts[0]);
            Seconds = Int32.Parse(parts[1]);
            Frames = Int32.Parse(parts[2]);
        }
    }

    public class AudioFile
    {
        public string Filename;
        public FileType Filetype;
    }

    public class Track
    {
        public int TrackNumber;
        public DataType TrackDataType;
        public AudioFile DataFile;
        public Index PreGap;
        public Index PostGap;
    }

    public class CueSheet
    {
        public Track[] Tracks;

        public CueSheet(string path)
        {
            List<Track> tracks = new List<Track>();
            AudioFile file = null;
            Track track = null;

            foreach (string rawLine in File.ReadAllLines(path))
            {
                string line = rawLine.Trim();
                string[] words = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0)
                {
                    continue;
                }

                switch (words[0].ToUpperInvariant())
                {
                    case "FILE":
                        // The name stands in double quotes and may hold spaces; the type follows it.
                        int open = line.IndexOf('"');
                        int close = line.LastIndexOf('"');
                        file = new AudioFile();
                        file.Filename = line.Substring(open + 1, close - open - 1);
                        file.Filetype = Enum.Parse<FileType>(line.Substring(close + 1).Trim(), true);
                        break;
                    case "TRACK":
                        track = new Track();
                        track.TrackNumber = Int32.Parse(words[1]);
                        track.TrackDataType = Enum.Parse<DataType>(words[2].Replace('/', '_'), true);
                        track.DataFile = file;
                        tracks.Add(track);
                        break;
                    case "PREGAP":
                        track.PreGap = new Index(words[1]);
                        break;
                    case "POSTGAP":
                        track.PostGap = new Index(words[1]);
                        break;
                }
            }

            Tracks = tracks.ToArray();
        }
    }
}
