/*
 * Tests the wave reader on RIFF files built byte by byte. It also tests the pure rules Visit uses
 * to accept snapshots, judge scare range and pick a chase speed.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Shepot.Tests;

public class ClipReaderTests
{
    /// <summary>
    /// A chunk is a four-letter id, a 32-bit size and a body; passing a size different from the
    /// body's length fakes padded or truncated chunks.
    /// </summary>
    private static byte[] Chunk(string id, byte[] body, int size = -1) =>
        Encoding.ASCII.GetBytes(id).Concat(BitConverter.GetBytes(size < 0 ? body.Length : size)).Concat(body).ToArray();

    /// <summary>
    /// Byte rate and block align stay at their mono 16-bit values, so each fault case changes only
    /// the field under test.
    /// </summary>
    private static byte[] Format(short channels = 1, int rate = 16000, short bits = 16) =>
        Chunk("fmt ", new byte[] { 1, 0 }.Concat(BitConverter.GetBytes(channels)).Concat(BitConverter.GetBytes(rate))
            .Concat(BitConverter.GetBytes(rate * 2)).Concat(BitConverter.GetBytes((short)2)).Concat(BitConverter.GetBytes(bits)).ToArray());

    private static byte[] Samples(params short[] samples) => Chunk("data", samples.SelectMany(BitConverter.GetBytes).ToArray());

    private static float[] Read(out int rate, params byte[][] chunks)
    {
        var body = Encoding.ASCII.GetBytes("WAVE").Concat(chunks.SelectMany(chunk => chunk)).ToArray();
        var file = Encoding.ASCII.GetBytes("RIFF").Concat(BitConverter.GetBytes(body.Length)).Concat(body).ToArray();
        return ClipReader.Read(new MemoryStream(file), out rate);
    }

    [Fact]
    public void Reads_mono_16_bit_samples_past_early_data_and_padded_chunks()
    {
        // The LIST chunk declares 3 bytes but carries 4, so the reader must skip the pad byte to
        // stay aligned. The data chunk that comes before the format chunk must not reach the
        // result.
        var odd = Chunk("LIST", new byte[] { 7, 7, 7, 0 }, 3);
        var samples = Read(out int rate, Samples(1, 1), Format(rate: 22050), odd, Samples(16384, -32768));
        Assert.Equal(22050, rate);
        // Samples scale by 32768: 16384 gives .5 and -32768 gives -1.
        Assert.Equal(new[] { .5f, -1f }, samples);
    }

    [Theory]
    [InlineData("stereo")]
    [InlineData("8-bit")]
    [InlineData("slow")]
    [InlineData("fast")]
    [InlineData("long")]
    [InlineData("truncated")]
    [InlineData("silent")]
    public void Refuses_what_is_not_a_short_mono_16_bit_clip(string fault)
    {
        // The rates sit one step past 8000 and 96000. The long clip is one sample over 30 seconds
        // at 8000 Hz. The truncated chunk declares 6 bytes but holds 4. The default case, silent,
        // has no data chunk at all.
        byte[][] chunks = fault switch
        {
            "stereo" => new[] { Format(channels: 2), Samples(1) },
            "8-bit" => new[] { Format(bits: 8), Samples(1) },
            "slow" => new[] { Format(rate: 7999), Samples(1) },
            "fast" => new[] { Format(rate: 96001), Samples(1) },
            "long" => new[] { Format(rate: 8000), Samples(new short[8000 * 30 + 1]) },
            "truncated" => new[] { Format(), Chunk("data", new byte[4], 6) },
            _ => new[] { Format(), Chunk("LIST", new byte[2]) },
        };
        Assert.Throws<InvalidDataException>(() => Read(out _, chunks));
    }
}

public class VisitTests
{
    [Fact]
    public void Snapshots_are_accepted_only_from_the_master_for_this_level_in_order_and_in_time()
    {
        // Every call passes master 1, level 3, a fixed 9000 and a last serial of 4.
        static bool Accept(int sender = 1, int level = 3, int sent = 10000, int now = 10000, int serial = 5) =>
            Visit.AcceptSnapshot(sender, 1, level, 3, sent, now, 9000, serial, 4);
        Assert.True(Accept());
        // Arrival up to 2300 after the send time passes and 2301 fails; arrival up to 250 before
        // it passes and 251 fails.
        Assert.True(Accept(now: 12300));
        Assert.False(Accept(now: 12301));
        Assert.True(Accept(now: 9750));
        Assert.False(Accept(now: 9749));
        // A non-master sender, a different level, or a serial not above the last one is refused.
        Assert.False(Accept(sender: 2));
        Assert.False(Accept(level: 2));
        Assert.False(Accept(serial: 4));
        // The send time may sit 100 below the fixed 9000, but not 101.
        Assert.True(Accept(sent: 8900, now: 8900));
        Assert.False(Accept(sent: 8899, now: 8899));
    }

    [Fact]
    public void Scare_range_and_chase_speed()
    {
        Assert.True(Visit.WithinScare(1.65f, 0, 0));
        // Horizontal reach lies between 1.65 and the roughly 1.697 of (1.2, 0, 1.2); the second
        // argument must stay under 1.6 in either sign.
        Assert.False(Visit.WithinScare(1.2f, 0, 1.2f));
        Assert.True(Visit.WithinScare(0, 1.59f, 0));
        Assert.False(Visit.WithinScare(0, 1.6f, 0));
        Assert.False(Visit.WithinScare(0, -1.6f, 0));
        // Chase speed drops from 3.8 to 1.85 once the argument reaches 4.5.
        Assert.Equal(3.8f, Visit.ChaseSpeed(4.49f));
        Assert.Equal(1.85f, Visit.ChaseSpeed(4.5f));
    }
}
