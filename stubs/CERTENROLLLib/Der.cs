// Part of the CERTENROLLLib stand-in: the few ASN.1 DER encodings needed to build an X.509
// certificate (tag-length-value, SEQUENCE, INTEGER, OID, NULL, BIT and OCTET STRING,
// UTCTime/GeneralizedTime, explicit context tags).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace CERTENROLLLib
{
    internal static class Der
    {
        internal static byte[] Tlv(byte tag, byte[] content)
        {
            var result = new List<byte> { tag };
            int length = content.Length;
            if (length < 0x80)
            {
                result.Add((byte) length);
            }
            else
            {
                var lengthBytes = new List<byte>();
                for (int rest = length; rest > 0; rest >>= 8)
                {
                    lengthBytes.Insert(0, (byte) (rest & 0xFF));
                }

                result.Add((byte) (0x80 | lengthBytes.Count));
                result.AddRange(lengthBytes);
            }

            result.AddRange(content);
            return result.ToArray();
        }

        internal static byte[] Sequence(params byte[][] items)
        {
            return Tlv(0x30, items.SelectMany(i => i).ToArray());
        }

        internal static byte[] Explicit(int number, byte[] content)
        {
            return Tlv((byte) (0xA0 | number), content);
        }

        /// <summary>
        /// A non-negative INTEGER from unsigned big-endian bytes.
        /// </summary>
        internal static byte[] Integer(byte[] unsignedBigEndian)
        {
            var value = unsignedBigEndian.SkipWhile(b => b == 0).ToList();
            if (value.Count == 0 || value[0] >= 0x80)
            {
                value.Insert(0, 0);
            }

            return Tlv(0x02, value.ToArray());
        }

        internal static byte[] Null()
        {
            return new byte[] { 0x05, 0x00 };
        }

        internal static byte[] BitString(byte[] content)
        {
            return Tlv(0x03, new byte[] { 0 }.Concat(content).ToArray());
        }

        internal static byte[] OctetString(byte[] content)
        {
            return Tlv(0x04, content);
        }

        /// <summary>
        /// OBJECT IDENTIFIER from dotted form; throws ArgumentException for a malformed one.
        /// </summary>
        internal static byte[] Oid(string dotted)
        {
            ulong[] arcs;
            try
            {
                arcs = (dotted ?? string.Empty).Split('.').Select(a => ulong.Parse(a, NumberStyles.None, CultureInfo.InvariantCulture)).ToArray();
            }
            catch (FormatException)
            {
                throw new ArgumentException("Not an object identifier: " + dotted);
            }

            if (arcs.Length < 2 || arcs[0] > 2 || (arcs[0] < 2 && arcs[1] >= 40))
            {
                throw new ArgumentException("Not an object identifier: " + dotted);
            }

            var content = new List<byte>();
            var values = new[] { arcs[0] * 40 + arcs[1] }.Concat(arcs.Skip(2));
            foreach (ulong value in values)
            {
                var chunk = new List<byte> { (byte) (value & 0x7F) };
                for (ulong rest = value >> 7; rest > 0; rest >>= 7)
                {
                    chunk.Insert(0, (byte) (0x80 | (rest & 0x7F)));
                }

                content.AddRange(chunk);
            }

            return Tlv(0x06, content.ToArray());
        }

        /// <summary>
        /// UTCTime for years 1950 to 2049, GeneralizedTime otherwise, as X.509 requires.
        /// </summary>
        internal static byte[] Time(DateTime time)
        {
            DateTime utc = time.ToUniversalTime();
            if (utc.Year >= 1950 && utc.Year < 2050)
            {
                return Tlv(0x17, Encoding.ASCII.GetBytes(utc.ToString("yyMMddHHmmss", CultureInfo.InvariantCulture) + "Z"));
            }

            return Tlv(0x18, Encoding.ASCII.GetBytes(utc.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture) + "Z"));
        }
    }
}
