/*
 * Reads a binary package made of a fixed header followed by extension records, and writes each
 * extension's payload to one of two output paths. CreateTwoStageDFUFilesFromPackage reads the
 * fields strictly in file order with a BinaryReader, and it asks GetIndex which output slot each
 * extension belongs to. GetIndex builds a TypeID from the package product ID to learn the expected
 * type codes. All messages go through TwoStageLogger's static hooks, which are shared process-wide
 * and log nothing while null.
 */
using System;
using System.IO;

namespace TwoStageDFUWrapper
{
    /// <summary>
    /// Header as read in sequence: five little-endian 32-bit values, a 32-character version string,
    /// then the extension count.
    /// </summary>
    public struct PackageMetadata
    {
        public uint packageChecksum;
        public uint packageMetadataLength;
        public uint packageType;
        public uint packageProductID;
        public uint packageVersionID;
        public char[] packageVersionString;
        public uint packageNumberOfExtensions;
    }

    /// <summary>
    /// One extension record; every field except the payload is read in declaration order, and the
    /// payload size depends on extensionOddOrEven.
    /// </summary>
    public struct PackageExtensionData
    {
        public uint extensionChecksum;
        public uint extensionMetadataLength;
        public uint extensionPayloadLength;
        public uint extensionSubComponentID;
        public char[] extensionVersionString;
        public uint extensionType;
        public uint extensionOddOrEven;
        public byte[] extensionPayload;
    }

    public class TwoStageDFUFileExtractor
    {
        /// <summary>
        /// LOADER_INDEX and FWAPP_INDEX are positions in the caller's dfuFiles array, while
        /// INVALID_INDEX marks a type that matched neither.
        /// </summary>
        public const int INVALID_INDEX = -1;
        public const int LOADER_INDEX = 0;
        public const int FWAPP_INDEX = 1;
        public const int NUM_TWO_STAGE_FILES = 2;
        /// <summary>
        /// Any nonzero extensionOddOrEven value is treated as odd by the payload read below.
        /// </summary>
        public const int EXTENSION_EVEN = 0;
        public const int EXTENSION_ODD = 1;

        /// <summary>
        /// Returns true only when the header declares exactly two extensions, dfuFiles holds
        /// exactly two paths, and both extensions map to a known index. Any exception, such as a
        /// missing file or a truncated stream, is logged and yields false. Files written before a
        /// failure are left in place.
        /// </summary>
        public bool CreateTwoStageDFUFilesFromPackage(string packageFile, string [] dfuFiles)
        {
            bool success = true;

            try
            {
                PackageMetadata metaData;
                TwoStageLogger.Log("Extracting package data");
                using (BinaryReader bin = new BinaryReader(File.OpenRead(packageFile)))
                {
                    metaData.packageChecksum = bin.ReadUInt32();
                    metaData.packageMetadataLength = bin.ReadUInt32();
                    metaData.packageType = bin.ReadUInt32();
                    metaData.packageProductID = bin.ReadUInt32();
                    metaData.packageVersionID = bin.ReadUInt32();
                    // Note: This field is 32 chars wide.  
                    metaData.packageVersionString = bin.ReadChars(32);
                    metaData.packageNumberOfExtensions = bin.ReadUInt32();
                    // A package declaring 3 extensions, or a caller passing 3 paths, is rejected
                    // before any output file is created.
                    if ((metaData.packageNumberOfExtensions == NUM_TWO_STAGE_FILES) && (dfuFiles.Length == NUM_TWO_STAGE_FILES))
                    {
                        PackageExtensionData extensionData;
                        // Records are read back to back, so the metadata length fields are never
                        // used to skip ahead and the layout must match these reads exactly.
                        for (int i = 0; i < dfuFiles.Length; i++)
                        {
                            extensionData.extensionChecksum = bin.ReadUInt32();
                            extensionData.extensionMetadataLength = bin.ReadUInt32();
                            extensionData.extensionPayloadLength = bin.ReadUInt32();
                            extensionData.extensionSubComponentID = bin.ReadUInt32();
                            // Note: This field is 32 chars wide.  
                            extensionData.extensionVersionString = bin.ReadChars(32);
                            extensionData.extensionType = bin.ReadUInt32();
                            extensionData.extensionOddOrEven = bin.ReadUInt32();
                            // Extract the payload 
                            if (extensionData.extensionOddOrEven != EXTENSION_EVEN)
                            {
                                extensionData.extensionPayload = bin.ReadBytes((int)extensionData.extensionPayloadLength - 1);
                            }
                            else
                            {
                                extensionData.extensionPayload = bin.ReadBytes((int)extensionData.extensionPayloadLength);
                            }
                            // If both extensions map to the same index, File.Create truncates that
                            // path, so the second payload replaces the first.
                            int fileIndex = GetIndex(extensionData.extensionType, metaData.packageProductID);
                            if (fileIndex != INVALID_INDEX)
                            {
                                using (BinaryWriter bout = new BinaryWriter(File.Create(dfuFiles[fileIndex])))
                                {
                                    bout.Write(extensionData.extensionPayload);
                                    bout.Close();
                                }
                            }
                            else
                            {
                                TwoStageLogger.LogError("Invalid type index.  Could not create extension file");
                                success = false;
                                // Stops at the first unknown type; a file already written for the
                                // first record remains.
                                break;
                            }
                        }
                    }
                    else
                    {
                        TwoStageLogger.LogError(String.Format("Invalid number of extensions {0} or dfu file count {1}.  Could not extract DFU files", metaData.packageNumberOfExtensions, dfuFiles.Length));
                        success = false;
                    }
                    bin.Close();
                }
            }
            catch (Exception ex)
            {
                TwoStageLogger.LogError("Exception in CreateTwoStageDFUFilesFromPackage: " + ex.Message);
                success = false;
            }
            return success;
        }

        /// <summary>
        /// Only the low 16 bits of type are compared. For example, type 0x00010094 becomes 148,
        /// which with pid 0x2000 matches MAGNOLIA_LOADER and returns 0. For an unsupported pid both
        /// codes are 0, so a type whose low 16 bits are 0 returns LOADER_INDEX.
        /// </summary>
        public int GetIndex(uint type, uint pid)
        {
            // A new TypeID is built on every call, so an unsupported product ID logs its error
            // once per extension.
            TypeID typeID = new TypeID(pid);
            // Take the lower 16 bits of the type for comparison
            ushort cmpType = (ushort)(type & 0xFFFF);

            if (cmpType == typeID.Loader)
            {
                return LOADER_INDEX;
            }
            else if (cmpType == typeID.FwApp)
            {
                return FWAPP_INDEX;
            }
            return INVALID_INDEX;
        }
    }

    /// <summary>
    /// The host program assigns the public static hooks; callers here only invoke them.
    /// </summary>
    public class TwoStageLogger
    {
        public static Action<string> logHook;
        public static Action<string> logErrorHook;

        static readonly string TS_PREFIX = ">>TS>> ";

        public static void Log(string message)
        {
            if (logHook != null)
            {
                // The prefix is added only when a hook exists, and the caller's string is left
                // unchanged.
                message = TS_PREFIX + message;
                logHook(message);
            }
        }

        public static void LogError(string message)
        {
            if (logErrorHook != null)
            {
                message = TS_PREFIX + message;
                logErrorHook(message);
            }
        }
    }

    /// <summary>
    /// Maps a product ID to the pair of 16-bit extension type codes expected for its loader and
    /// firmware app.
    /// </summary>
    public class TypeID
    {
        public const ushort MAGNOLIA_LOADER = 148;
        public const ushort MAGNOLIA_FIRMWARE = 111;
        public const ushort RAVE_LOADER = 149;
        public const ushort RAVE_FIRMWARE = 123;
        public const ushort NOT_SUPPORTED = 0;

        public const ushort MAG_DEVICE_ID = 0x2000;
        public const ushort RAVE_DEVICE_ID = 0x2100;

        public ushort Loader { get; private set; }
        public ushort FwApp { get; private set; }

        public TypeID(uint productId)
        {
            // Only the exact values 0x2000 and 0x2100 are recognised; any other ID sets both codes
            // to NOT_SUPPORTED and logs an error.
            switch (productId)
            {
                case MAG_DEVICE_ID:
                    Loader = MAGNOLIA_LOADER;
                    FwApp = MAGNOLIA_FIRMWARE;
                    break;
                case RAVE_DEVICE_ID:
                    Loader = RAVE_LOADER;
                    FwApp = RAVE_FIRMWARE;
                    break;
                default:
                    Loader = NOT_SUPPORTED;
                    FwApp = NOT_SUPPORTED;
                    TwoStageLogger.LogError(String.Format("In TypeID product id {0} is not supported", productId));
                    break;
            }
        }
    }
}
