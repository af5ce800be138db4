/*
 * Parses a RIFF/WAVE stream into float samples and reports its sample rate, accepting only mono
 * 16-bit PCM between 8 and 96 kHz and at most 30 seconds long. It walks the chunks in order, reads
 * the format from the fmt chunk, and returns as soon as a data chunk appears after a valid format;
 * anything else throws InvalidDataException.
 */
namespace Shepot;

using System.IO;
using System.Text;

static class ClipReader
{
    internal static float[] Read(Stream stream, out int rate)
    {
        using var r = new BinaryReader(stream, Encoding.ASCII, true);
        string Tag() => Encoding.ASCII.GetString(r.ReadBytes(4));
        if (Tag() != "RIFF")
            throw new InvalidDataException("Invalid RIFF header.");
        // Skips the RIFF size field; chunk bounds are checked against the real stream length
        // instead.
        r.ReadUInt32();
        if (Tag() != "WAVE")
            throw new InvalidDataException("Invalid WAV header.");
        rate = 0;
        while (stream.Position + 8 <= stream.Length)
        {
            string id = Tag();
            uint size = r.ReadUInt32();
            long next = stream.Position + size;
            if (next > stream.Length)
                throw new InvalidDataException("Truncated WAV chunk.");
            if (id == "fmt ")
            {
                // The first two fields are the format tag, which must be 1 for PCM, and the
                // channel count, which must be 1.
                if (size < 16 || r.ReadUInt16() != 1 || r.ReadUInt16() != 1)
                    throw new InvalidDataException("Expected mono PCM.");
                rate = r.ReadInt32();
                // Skips the byte rate and block align fields.
                r.ReadUInt32();
                r.ReadUInt16();
                if (r.ReadUInt16() != 16 || rate is < 8000 or > 96000)
                    throw new InvalidDataException("Expected 16-bit PCM at 8–96 kHz.");
            }
            // A data chunk seen before fmt is skipped because rate is still 0; if no later one
            // follows, the loop ends in the missing-data error.
            if (id == "data" && rate > 0)
            {
                // The limit is 30 seconds of 2-byte samples, for example 44100 × 2 × 30 =
                // 2,646,000 bytes.
                if (size < 2 || size % 2 != 0 || size > rate * 2L * 30L)
                    throw new InvalidDataException("Invalid voice clip length.");
                var samples = new float[size / 2];
                for (int i = 0; i < samples.Length; i++)
                    samples[i] = r.ReadInt16() / 32768f;
                return samples;
            }
            // RIFF chunks are padded to even length, so an odd size skips one extra byte.
            stream.Position = next + (size & 1);
        }
        throw new InvalidDataException("Missing voice data.");
    }
}
