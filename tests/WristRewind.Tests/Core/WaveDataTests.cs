/*
 * Builds RIFF WAVE byte streams in memory and checks what WaveData.Read accepts and what it
 * refuses. Chunk writes a four-letter id, the body length and the body. Format lays out the fmt
 * body: format tag, channels, rate, byte rate, block and bits. Read puts the chunks after the WAVE
 * tag inside a RIFF header whose size counts that body.
 */
using System.Text;
using WristRewind.Core;

namespace WristRewind.Tests.Core;

public class WaveDataTests
{
    /// <summary>
    /// An odd-length body gets one pad byte after it, but the size field keeps the unpadded length.
    /// </summary>
    static byte[] Chunk(string id, byte[] body) =>
        [.. Encoding.ASCII.GetBytes(id), .. BitConverter.GetBytes(body.Length), .. body, .. body.Length % 2 == 1 ? new byte[1] : []];

    /// <summary>
    /// The defaults describe 16-bit mono PCM at 8000 Hz with 2-byte blocks, and the byte rate is
    /// derived as rate times block.
    /// </summary>
    static byte[] Format(int format = 1, int channels = 1, int rate = 8000, int block = 2, int bits = 16) =>
        [.. BitConverter.GetBytes((short)format), .. BitConverter.GetBytes((short)channels), .. BitConverter.GetBytes(rate),
         .. BitConverter.GetBytes(rate * block), .. BitConverter.GetBytes((short)block), .. BitConverter.GetBytes((short)bits)];

    static WaveData Read(params byte[][] chunks)
    {
        byte[] body = [.. Encoding.ASCII.GetBytes("WAVE"), .. chunks.SelectMany(c => c)];
        return WaveData.Read(new MemoryStream([.. Encoding.ASCII.GetBytes("RIFF"), .. BitConverter.GetBytes(body.Length), .. body]));
    }

    [Fact]
    public void ReadsPcmPastUnknownAndPaddedChunks()
    {
        // The 3-byte junk chunk needs its pad byte skipped, and the fmt body carries two extra
        // bytes. The little-endian samples 0x4000, 0x8000, 0x7fff and 0, divided by 32768, give
        // 0.5, -1, 32767/32768 and 0. The 8 bytes at 4 per block make 2 frames.
        var data = Chunk("data", [0x00, 0x40, 0x00, 0x80, 0xff, 0x7f, 0x00, 0x00]);
        var wave = Read(Chunk("junk", [1, 2, 3]), Chunk("fmt ", [.. Format(channels: 2, block: 4), 0, 0]), data);
        Assert.Equal((2, 8000, 2), (wave.Channels, wave.Rate, wave.Frames));
        Assert.Equal([0.5f, -1f, 32767 / 32768f, 0], wave.Samples);
    }

    [Fact]
    public void RefusesWhatItDoesNotRead()
    {
        var data = Chunk("data", [0, 0]);
        // A RIFX tag is refused, and so is a RIFF size of 99 when only four bytes follow it.
        Assert.Throws<InvalidDataException>(() => WaveData.Read(new MemoryStream(Encoding.ASCII.GetBytes("RIFX0000WAVE"))));
        Assert.Throws<InvalidDataException>(() => WaveData.Read(new MemoryStream([.. Encoding.ASCII.GetBytes("RIFF"), 99, 0, 0, 0, .. Encoding.ASCII.GetBytes("WAVE")])));
        // Refused formats: tag 3, 8 bits, rates just outside 8000 to 96000, three channels, and a
        // block of 4 that does not fit mono 16-bit.
        foreach (var format in new[] { Format(format: 3), Format(bits: 8), Format(rate: 7999), Format(rate: 96001), Format(channels: 3, block: 6), Format(block: 4) })
            Assert.Throws<InvalidDataException>(() => Read(Chunk("fmt ", format), data));
        // Also refused: a 14-byte fmt body, an empty data chunk, a missing data chunk and a
        // missing fmt chunk.
        Assert.Throws<InvalidDataException>(() => Read(Chunk("fmt ", Format()[..14]), data));
        Assert.Throws<InvalidDataException>(() => Read(Chunk("fmt ", Format()), Chunk("data", [])));
        Assert.Throws<InvalidDataException>(() => Read(Chunk("fmt ", Format())));
        Assert.Throws<InvalidDataException>(() => Read(data));
        // A 2-byte data body holds no whole stereo frame of 4 bytes. The last case cuts a trailing
        // chunk one byte into its 2-byte body.
        Assert.Throws<InvalidDataException>(() => Read(Chunk("fmt ", Format(channels: 2, block: 4)), data));
        Assert.Throws<InvalidDataException>(() => Read(Chunk("fmt ", Format()), [.. data, .. Chunk("list", [1, 2])[..9]]));
    }
}
