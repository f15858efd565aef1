// Stand-in for Concentus.Oggfile's OpusOggWriteStream (the package is not served here): encodes
// PCM with a Concentus encoder in 20 ms frames and writes the packets as an Ogg/Opus stream
// (RFC 3533 pages, RFC 7845 headers and granule positions).
using System.Buffers.Binary;
using System.Text;

namespace Concentus.Oggfile;

public sealed class OpusOggWriteStream
{
    private const int GranuleRate = 48_000; // Ogg/Opus granule positions always count 48 kHz samples
    private const int PacketsPerPage = 50; // one second of 20 ms packets
    private const int MaxSegments = 255; // lacing values one page can hold

    private readonly IOpusEncoder _encoder;
    private readonly Stream _output;
    private readonly int _frameSize;
    private readonly int _granulePerSample;
    private readonly uint _serial = (uint)Random.Shared.Next();
    private readonly List<float> _frame = new();
    private readonly List<byte[]> _pagePackets = new();
    private readonly byte[] _packet = new byte[1275]; // the largest Opus packet
    private readonly int _preSkip;
    private uint _pageSequence;
    private long _samplesIn;
    private long _framesOut;
    private bool _finished;

    public OpusOggWriteStream(IOpusEncoder encoder, Stream outputStream, OpusTags? fileTags = null, int inputSampleRate = 0)
    {
        if (inputSampleRate != 0 && inputSampleRate != encoder.SampleRate)
        {
            throw new NotSupportedException("Input must be at the encoder's sample rate.");
        }

        _encoder = encoder;
        _output = outputStream;
        _frameSize = encoder.SampleRate / 50;
        _granulePerSample = GranuleRate / encoder.SampleRate;
        _preSkip = encoder.Lookahead * _granulePerSample;

        WritePage([Head(encoder.NumChannels, _preSkip, encoder.SampleRate)], 0, 0x02);
        WritePage([Tags()], 0, 0);
    }

    /// <summary>Queues interleaved samples; every full 20 ms frame is encoded at once.</summary>
    public void WriteSamples(float[] data, int offset, int count)
    {
        var frameLength = _frameSize * _encoder.NumChannels;
        _samplesIn += count / _encoder.NumChannels;
        for (var i = offset; i < offset + count; i++)
        {
            _frame.Add(data[i]);
            if (_frame.Count == frameLength)
            {
                EncodeFrame();
            }
        }
    }

    /// <summary>
    /// Pads with silence until the encoder has given out every real sample past its look-ahead,
    /// and writes the final page, whose granule position marks where the real samples end.
    /// </summary>
    public void Finish()
    {
        if (_finished)
        {
            return;
        }

        while (_frame.Count > 0 || _framesOut * _frameSize < _samplesIn + _encoder.Lookahead)
        {
            _frame.AddRange(new float[_frameSize * _encoder.NumChannels - _frame.Count]);
            EncodeFrame();
        }

        WritePage(_pagePackets, _preSkip + _samplesIn * _granulePerSample, 0x04);
        _pagePackets.Clear();
        _output.Flush();
        _finished = true;
    }

    private void EncodeFrame()
    {
        var length = _encoder.Encode(_frame.ToArray(), _frameSize, _packet, _packet.Length);
        _frame.Clear();
        _pagePackets.Add(_packet[..length]);
        _framesOut++;
        // Each packet takes length / 255 + 1 lacing values; the next could take up to six.
        var segments = _pagePackets.Sum(p => p.Length / 255 + 1);
        if (_pagePackets.Count == PacketsPerPage || segments + 6 > MaxSegments)
        {
            // Granule positions count every decoded sample, the encoder's look-ahead included.
            WritePage(_pagePackets, _framesOut * _frameSize * _granulePerSample, 0);
            _pagePackets.Clear();
        }
    }

    private static byte[] Head(int channels, int preSkip, int inputRate)
    {
        var head = new byte[19];
        "OpusHead"u8.CopyTo(head);
        head[8] = 1; // version
        head[9] = (byte)channels;
        BinaryPrimitives.WriteUInt16LittleEndian(head.AsSpan(10), (ushort)preSkip);
        BinaryPrimitives.WriteUInt32LittleEndian(head.AsSpan(12), (uint)inputRate);
        // Output gain 0 and channel mapping family 0 (mono or stereo) stay zero.
        return head;
    }

    private static byte[] Tags()
    {
        using var tagStream = new MemoryStream();
        tagStream.Write("OpusTags"u8);
        var vendor = Encoding.UTF8.GetBytes("Concentus");
        WriteUInt32(tagStream, (uint)vendor.Length);
        tagStream.Write(vendor);
        WriteUInt32(tagStream, 0); // no user comments
        return tagStream.ToArray();
    }

    private static void WriteUInt32(Stream stream, uint value)
    {
        Span<byte> bytes = stackalloc byte[4];
        BinaryPrimitives.WriteUInt32LittleEndian(bytes, value);
        stream.Write(bytes);
    }

    /// <summary>One Ogg page holding whole packets; each packet is laced as 255-byte runs plus a remainder.</summary>
    private void WritePage(IReadOnlyList<byte[]> packets, long granule, byte flags)
    {
        var lacing = new List<byte>();
        foreach (var packet in packets)
        {
            lacing.AddRange(Enumerable.Repeat((byte)255, packet.Length / 255));
            lacing.Add((byte)(packet.Length % 255));
        }

        var body = packets.Sum(p => p.Length);
        var page = new byte[27 + lacing.Count + body];
        "OggS"u8.CopyTo(page);
        page[5] = flags;
        BinaryPrimitives.WriteInt64LittleEndian(page.AsSpan(6), granule);
        BinaryPrimitives.WriteUInt32LittleEndian(page.AsSpan(14), _serial);
        BinaryPrimitives.WriteUInt32LittleEndian(page.AsSpan(18), _pageSequence++);
        page[26] = (byte)lacing.Count;
        lacing.CopyTo(page, 27);
        var at = 27 + lacing.Count;
        foreach (var packet in packets)
        {
            packet.CopyTo(page, at);
            at += packet.Length;
        }

        BinaryPrimitives.WriteUInt32LittleEndian(page.AsSpan(22), Crc(page));
        _output.Write(page);
    }

    /// <summary>Ogg's CRC-32: polynomial 0x04C11DB7, not reflected, starting at zero.</summary>
    private static uint Crc(byte[] page)
    {
        uint crc = 0;
        foreach (var b in page)
        {
            crc ^= (uint)b << 24;
            for (var bit = 0; bit < 8; bit++)
            {
                crc = (crc & 0x80000000) != 0 ? (crc << 1) ^ 0x04C11DB7 : crc << 1;
            }
        }

        return crc;
    }
}
