using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Renvinex.Utilities.Cryptography.Asn1Processor
{
    /// <summary>
    /// A node of an ASN.1 tree that takes children.
    /// </summary>
    public interface IAsn1Node
    {
        void AddChild(IAsn1Node child);
    }

    /// <summary>
    /// An ASN.1 value: its tag and either its content (<see cref="Data"/>) or its children, written in
    /// DER (<see cref="SaveData"/>).
    /// </summary>
    public class Asn1Node : IAsn1Node
    {
        public enum Asn1Types : byte
        {
            Integer = 0x02,
            Bitstring = 0x03,
            Null = 0x05,
            Oid = 0x06,
            PrintString = 0x13,
            Sequence = 0x30,
            Set = 0x31,
            OptionContextArray0 = 0xA0
        }

        private readonly List<Asn1Node> children = new List<Asn1Node>();

        public byte Tag { get; set; }

        public byte[] Data { get; set; }

        public void AddChild(IAsn1Node child)
        {
            children.Add((Asn1Node)child);
        }

        /// <summary>Writes the node in DER: tag, length, content.</summary>
        public void SaveData(Stream output)
        {
            byte[] content = GetContent();
            output.WriteByte(Tag);
            WriteLength(output, content.Length);
            output.Write(content, 0, content.Length);
        }

        private byte[] GetContent()
        {
            using (var content = new MemoryStream())
            {
                if (Tag == (byte)Asn1Types.Bitstring)
                {
                    // No unused bits in the last byte
                    content.WriteByte(0);
                }

                if (Data != null)
                {
                    if (Tag == (byte)Asn1Types.Integer && Data.Length > 0 && (Data[0] & 0x80) != 0)
                    {
                        // A leading zero keeps an unsigned value positive
                        content.WriteByte(0);
                    }
                    content.Write(Data, 0, Data.Length);
                }

                foreach (Asn1Node child in children)
                {
                    child.SaveData(content);
                }
                return content.ToArray();
            }
        }

        private static void WriteLength(Stream output, int length)
        {
            if (length < 0x80)
            {
                output.WriteByte((byte)length);
                return;
            }
            var bytes = new List<byte>();
            for (int value = length; value > 0; value >>= 8)
            {
                bytes.Insert(0, (byte)value);
            }
            output.WriteByte((byte)(0x80 | bytes.Count));
            output.Write(bytes.ToArray(), 0, bytes.Count);
        }
    }

    /// <summary>
    /// Object identifiers in their DER content form.
    /// </summary>
    public class Oid
    {
        /// <summary>The content bytes of an OID written in dotted form, e.g. "2.5.4.3" gives 55 04 03.</summary>
        public byte[] Encode(string oid)
        {
            string[] parts = oid.Split('.');
            if (parts.Length < 2)
            {
                throw new ArgumentException("An OID has at least two parts", nameof(oid));
            }
            var result = new List<byte>();
            AddBase128(result, ulong.Parse(parts[0]) * 40 + ulong.Parse(parts[1]));
            for (int i = 2; i < parts.Length; i++)
            {
                AddBase128(result, ulong.Parse(parts[i]));
            }
            return result.ToArray();
        }

        private static void AddBase128(List<byte> output, ulong value)
        {
            var groups = new Stack<byte>();
            groups.Push((byte)(value & 0x7F));
            for (value >>= 7; value > 0; value >>= 7)
            {
                groups.Push((byte)(0x80 | (value & 0x7F)));
            }
            output.AddRange(groups);
        }
    }
}
