// Stand-in for the vendor's firmware packages: built on the fly by the web-service stand-in (Server.cs).
using System;
using System.IO;
using System.Text;

namespace ZentatroServer
{
    partial class Server
    {
        /// <summary>
        /// A BCD zip, or a .dfu package in TwoStageDFUFileExtractor's layout: one extension
        /// (single-stage) or loader + application with the TypeID types of the product.
        /// </summary>
        private static byte[] Package(Product p)
        {
            if (p.Kind == "bcd")
            {
                return Zip(p.CodeName + "_" + p.FirmwareId + "/" + p.CodeName + ".bin", Payload(p, "APP"));
            }
            TwoStageDFUWrapper.TypeID types = new TwoStageDFUWrapper.TypeID((uint)p.Pid);
            bool two = p.Kind == "dfu2";
            using (MemoryStream ms = new MemoryStream())
            {
                BinaryWriter w = new BinaryWriter(ms);
                w.Write(0u);
                w.Write(56u);
                w.Write(two ? 2u : 1u);
                w.Write((uint)p.Pid);
                w.Write(uint.Parse(p.FirmwareId));
                w.Write(Chars32(p.Version));
                w.Write(two ? 2u : 1u);
                if (two)
                {
                    Extension(w, 0, types.Loader, Payload(p, "LOADER"), p.Version);
                }
                Extension(w, 1, types.FwApp, Payload(p, "APP"), p.Version);
                byte[] file = ms.ToArray();
                BitConverter.GetBytes(Checksum(file, 4, file.Length - 4)).CopyTo(file, 0);
                return file;
            }
        }

        private static void Extension(BinaryWriter w, uint sub, uint type, byte[] payload, string version)
        {
            w.Write(Checksum(payload, 0, payload.Length));
            w.Write(56u);
            w.Write((uint)payload.Length);
            w.Write(sub);
            w.Write(Chars32(version));
            w.Write(type);
            w.Write(0u);
            w.Write(payload);
        }

        private static byte[] Chars32(string text)
        {
            byte[] field = new byte[32];
            Encoding.ASCII.GetBytes(text).CopyTo(field, 0);
            return field;
        }

        private static uint Checksum(byte[] data, int start, int count)
        {
            uint sum = 0;
            for (int i = start; i < start + count; i++)
            {
                sum += data[i];
            }
            return sum;
        }

        /// <summary>
        /// The marker line the device stand-in reads: an APP image brings the device back with this
        /// firmware id and version, a LOADER image brings it back in DFU mode.
        /// </summary>
        private static byte[] Payload(Product p, string kind)
        {
            string line = "TELRIZO-FW KIND=" + kind + (kind == "APP" ? " FWID=" + p.FirmwareId + " VERSION=" + p.Version : "");
            return Encoding.ASCII.GetBytes(line + "\n");
        }
    }
}
