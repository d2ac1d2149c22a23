/*
 * Parses a RIFF/WAVE stream of 16-bit PCM, mono or stereo at 8000 to 96000 Hz, into interleaved
 * float samples. It walks the chunks inside the RIFF size, reads fmt and data, skips the rest, and
 * throws InvalidDataException on anything else.
 */
using System.Text;

namespace WristRewind.Core;

internal readonly record struct WaveData(float[] Samples, int Channels, int Rate)
{
    public int Frames => Samples.Length / Channels;

    public static WaveData Read(Stream stream)
    {
        using var reader = new BinaryReader(stream, Encoding.ASCII, true);
        if (stream.Length < 12 || Encoding.ASCII.GetString(reader.ReadBytes(4)) != "RIFF")
            throw new InvalidDataException("Invalid audio header.");
        uint riffSize = reader.ReadUInt32();
        long end = 8L + riffSize;
        if (end > stream.Length || Encoding.ASCII.GetString(reader.ReadBytes(4)) != "WAVE")
            throw new InvalidDataException("Invalid wave data.");
        int channels = 0, rate = 0;
        byte[]? data = null;
        while (stream.Position + 8 <= end)
        {
            string id = Encoding.ASCII.GetString(reader.ReadBytes(4));
            uint size = reader.ReadUInt32();
            // Chunks are padded to even length, so a 7-byte payload advances 8 bytes.
            long next = stream.Position + size + (size & 1u);
            if (next > end) throw new InvalidDataException("Truncated audio chunk.");
            if (id == "fmt ")
            {
                if (size < 16) throw new InvalidDataException("Invalid audio format.");
                ushort format = reader.ReadUInt16();
                channels = reader.ReadUInt16();
                rate = reader.ReadInt32();
                // Skips the byte-rate field.
                reader.ReadUInt32();
                ushort block = reader.ReadUInt16();
                ushort bits = reader.ReadUInt16();
                if (format != 1 || channels is < 1 or > 2 || rate is < 8000 or > 96000 || bits != 16 || block != channels * 2)
                    throw new InvalidDataException("Unsupported audio format.");
            }
            else if (id == "data")
            {
                if (size is > 4_000_000 or 0) throw new InvalidDataException("Invalid audio size.");
                data = reader.ReadBytes((int)size);
            }
            // Seeking to next also skips fmt extension bytes past the first 16.
            stream.Position = next;
        }
        // Both chunks are required and data must hold whole frames, e.g. a multiple of 4 bytes for
        // stereo.
        if (channels == 0 || data == null || data.Length % (channels * 2) != 0)
            throw new InvalidDataException("Incomplete audio data.");
        var samples = new float[data.Length / 2];
        for (int i = 0; i < samples.Length; i++)
            samples[i] = (short)(data[i * 2] | data[i * 2 + 1] << 8) / 32768f;
        return new WaveData(samples, channels, rate);
    }
}
