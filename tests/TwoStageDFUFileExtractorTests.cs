/*
 * Writes small two-stage DFU packages to temp files and checks how TwoStageDFUFileExtractor splits
 * them into a loader output and an application output. Package writes a header with a product id
 * and an extension count, then each extension's header and payload. The extractor reads these and
 * writes each payload to the output slot that its type and the product id select, or returns false
 * when the package does not fit.
 */
using System;
using System.IO;
using System.Text;
using TwoStageDFUWrapper;
using Xunit;

namespace TelriZo.Tests
{
    public class TwoStageDFUFileExtractorTests
    {
        static void Extension(BinaryWriter w, uint type, byte[] payload, bool odd)
        {
            // Extension header: two zero words, the payload length, a zero word, a 32-byte
            // NUL-padded version, the type, then a word that is 1 when odd is set. With odd set,
            // the stated length is one more than the bytes written, and the loader test expects
            // only the payload bytes back.
            w.Write(0u); w.Write(0u);
            w.Write((uint)payload.Length + (odd ? 1u : 0u));
            w.Write(0u); w.Write(Encoding.ASCII.GetBytes("1.0".PadRight(32, '\0')));
            w.Write(type); w.Write(odd ? 1u : 0u);
            w.Write(payload);
        }

        static string Package(uint pid, uint count, params (uint type, byte[] payload, bool odd)[] exts)
        {
            string path = Path.GetTempFileName();
            using (var w = new BinaryWriter(File.Create(path)))
            {
                // Header: two zero words, 2, the product id and 7, then a 32-byte version; count
                // is the number of extensions the reader will expect.
                w.Write(0u); w.Write(0u); w.Write(2u); w.Write(pid); w.Write(7u);
                w.Write(Encoding.ASCII.GetBytes("7.0".PadRight(32, '\0')));
                w.Write(count);
                foreach (var e in exts) Extension(w, e.type, e.payload, e.odd);
            }
            return path;
        }

        static string[] Outputs() => new[] { Path.GetTempFileName(), Path.GetTempFileName() };

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void SplitsLoaderAndAppIntoTheirSlotsInEitherOrder(bool appFirst)
        {
            byte[] loader = { 1, 2, 3 }, app = { 9, 8, 7, 6 };
            // The loader type has 0x10000 added to it and still lands in the loader slot, so the
            // extra bit does not stop it being recognised.
            var l = (TwoStageDFUWrapper.TypeID.MAGNOLIA_LOADER | 0x10000u, loader, true);
            var a = ((uint)TwoStageDFUWrapper.TypeID.MAGNOLIA_FIRMWARE, app, false);
            string pkg = appFirst ? Package(0x2000, 2, a, l) : Package(0x2000, 2, l, a);
            var outs = Outputs();
            Assert.True(new TwoStageDFUFileExtractor().CreateTwoStageDFUFilesFromPackage(pkg, outs));
            Assert.Equal(loader, File.ReadAllBytes(outs[TwoStageDFUFileExtractor.LOADER_INDEX]));
            Assert.Equal(app, File.ReadAllBytes(outs[TwoStageDFUFileExtractor.FWAPP_INDEX]));
        }

        [Fact]
        public void RefusesWrongExtensionCountAndUnknownType()
        {
            var x = new TwoStageDFUFileExtractor();
            string one = Package(0x2100, 1, (TwoStageDFUWrapper.TypeID.RAVE_LOADER, new byte[] { 1 }, false));
            // A package with only one extension is refused, even though its count says 1.
            Assert.False(x.CreateTwoStageDFUFilesFromPackage(one, Outputs()));
            string unknown = Package(0x2100, 2, (TwoStageDFUWrapper.TypeID.RAVE_LOADER, new byte[] { 1 }, false), (55u, new byte[] { 2 }, false));
            // An extension type of 55 is not a known type, so the whole package is refused.
            Assert.False(x.CreateTwoStageDFUFilesFromPackage(unknown, Outputs()));
            // The MAGNOLIA firmware type has no slot under product 0x2100, which the RAVE packages
            // use.
            Assert.Equal(TwoStageDFUFileExtractor.INVALID_INDEX, x.GetIndex(TwoStageDFUWrapper.TypeID.MAGNOLIA_FIRMWARE, 0x2100));
        }
    }
}
