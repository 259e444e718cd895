/*
 * Computes the playing time in seconds of an Ogg Vorbis byte buffer by walking its pages in order.
 * Each logical stream must open with a Vorbis identification page, which supplies the sample rate.
 * On the stream's end page, its last granule position divided by that rate is added to the total,
 * so streams chained one after another are summed. Any malformed page throws InvalidDataException.
 */
using System.Buffers.Binary;

namespace Telsaren.Studio.Services;

internal static class OggVorbisDuration
{
    internal static double Read(ReadOnlySpan<byte> data)
    {
        uint? stream = null;
        uint sampleRate = 0;
        long position = 0;
        double? seconds = null;
        // header is true while the next page must begin a new stream. It is true before the first
        // page and again after each end page.
        bool header = true;
        while (!data.IsEmpty)
        {
            if (data.Length < 27 || !data[..4].SequenceEqual("OggS"u8) || data[4] != 0)
                throw new InvalidDataException("This OGG file has an invalid page header.");
            byte flags = data[5];
            uint serial = BinaryPrimitives.ReadUInt32LittleEndian(data[14..]);
            byte segments = data[26];
            // The 27-byte fixed header is followed by one lacing byte per segment, and those bytes
            // sum to the payload length.
            int payloadStart = 27 + segments;
            if (data.Length < payloadStart) throw new InvalidDataException("This OGG file is incomplete.");
            int payload = 0;
            for (int index = 27; index < payloadStart; index++) payload += data[index];
            if (data.Length < payloadStart + payload) throw new InvalidDataException("This OGG file is incomplete.");
            ReadOnlySpan<byte> packet = data.Slice(payloadStart, payload);

            // Flag 0x2 marks the first page of a stream. A first page is rejected if one arrives
            // while a stream is still open.
            if ((flags & 0x2) != 0)
            {
                if (!header || packet.Length < 30 || packet[0] != 1 || !packet[1..7].SequenceEqual("vorbis"u8))
                    throw new InvalidDataException("Audio preview supports OGG Vorbis audio streams.");
                // The sample rate is read at offset 12 of the identification packet. It must not
                // be zero, because the duration is divided by it.
                sampleRate = BinaryPrimitives.ReadUInt32LittleEndian(packet[12..]);
                if (sampleRate == 0) throw new InvalidDataException("This OGG file has no sample rate.");
                stream = serial;
                header = false;
                position = 0;
            }
            // Every page must belong to the open stream, so interleaved streams are rejected.
            if (stream != serial || header)
                throw new InvalidDataException("This OGG file has an invalid audio stream.");

            long granule = BinaryPrimitives.ReadInt64LittleEndian(data[6..]);
            // A granule of -1 means no packet ends on this page, so the last known position is
            // kept.
            if (granule >= 0) position = granule;
            if ((flags & 0x4) != 0)
            {
                // For example, a final granule of 441000 at 44100 Hz adds 10 seconds.
                seconds = (seconds ?? 0) + (double)position / sampleRate;
                header = true;
            }
            data = data[(payloadStart + payload)..];
        }
        // The data must end just after an end page, and the total must be positive and finite.
        if (!header || seconds is not > 0 || !double.IsFinite(seconds.Value))
            throw new InvalidDataException("This OGG file contains no complete playable audio stream.");
        return seconds.Value;
    }
}
