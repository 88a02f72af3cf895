/*
 * Builds and parses the two fixed-size datagrams of a population check: a query that carries a
 * caller-chosen token, and an answer that echoes the token with a clamped player count. Both begin
 * with the same ten-byte header: four marker bytes, a format byte, a kind byte and a 32-bit token.
 * The query is zero-padded to 32 bytes, and the answer adds a 16-bit count to reach 12 bytes.
 */
using System;

namespace GameCore
{
    /// <summary>
    /// A small population request for external server-list checks. This is not
    /// a work item and does not reserve a player/session slot.
    /// </summary>
    public static class WorldQuery
    {
        public const byte Format = 1;
        public const int QueryBytes = 32;
        public const int AnswerBytes = 12;

        const byte QueryKind = 1;
        const byte AnswerKind = 2;
        static readonly byte[] Magic = { (byte)'G', (byte)'L', (byte)'W', (byte)'Q' };

        public static int WriteQuery(byte[] buffer, uint token)
        {
            int position = WriteHeader(buffer, QueryKind, token);
            // Zeroes bytes 10 to 31, so the padding never carries leftover buffer contents. The
            // buffer must hold at least 32 bytes.
            Array.Clear(buffer, position, QueryBytes - position);
            return QueryBytes;
        }

        public static bool TryAnswer(
            byte[] data,
            int offset,
            int length,
            int population,
            byte[] answer,
            out int answerLength)
        {
            answerLength = 0;
            // The header is checked first and the full 32-byte length second, so a well-formed
            // query shorter than 32 bytes gets no answer.
            if (!TryReadHeader(data, offset, length, QueryKind, out var token) || length < QueryBytes)
                return false;

            int position = WriteHeader(answer, AnswerKind, token);
            // Clamped to 0..65535 to fit in 16 bits: 70000 is sent as 65535 and -3 as 0.
            Protocol.WriteUInt16(answer, ref position, (ushort)Math.Max(0, Math.Min(65535, population)));
            answerLength = position;
            return true;
        }

        public static bool TryReadAnswer(
            byte[] data,
            int offset,
            int length,
            out uint token,
            out int population)
        {
            population = 0;
            if (!TryReadHeader(data, offset, length, AnswerKind, out token) || length < AnswerBytes)
                return false;

            // The count occupies the last two bytes, at offset + 12 - 2 = offset + 10, right after
            // the header.
            int position = offset + AnswerBytes - sizeof(ushort);
            population = (int)Protocol.ReadUInt16(data, ref position);
            return true;
        }

        static int WriteHeader(byte[] buffer, byte kind, uint token)
        {
            // Always writes from index 0 and ignores any offset, so output is written from the
            // start of the buffer.
            int position = 0;
            for (int i = 0; i < Magic.Length; ++i)
                buffer[position++] = Magic[i];
            buffer[position++] = Format;
            buffer[position++] = kind;
            Protocol.WriteUInt32(buffer, ref position, token);
            return position;
        }

        static bool TryReadHeader(byte[] data, int offset, int length, byte kind, out uint token)
        {
            token = 0;
            // Ten bytes is the smallest possible header, and offset + length must stay within
            // data.
            if (data == null || offset < 0 || length < Magic.Length + 1 + 1 + sizeof(uint)
                || offset + length > data.Length)
                return false;
            for (int i = 0; i < Magic.Length; ++i)
                if (data[offset + i] != Magic[i])
                    return false;
            if (data[offset + Magic.Length] != Format || data[offset + Magic.Length + 1] != kind)
                return false;
            int position = offset + Magic.Length + 2;
            token = Protocol.ReadUInt32(data, ref position);
            return true;
        }
    }
}
