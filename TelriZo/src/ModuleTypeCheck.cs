using System;
using TwoStageDFUWrapper;

namespace TelriZo
{
    public class TypeID
    {
        public const ushort NOT_SUPPORTED = 0;
        public const ushort KJW_FIRMWARE = 135;//KJW
        public const ushort HW_FIRMWARE = 147;//hopper
        public const ushort PW_FIRMWARE = 99;//passion
        public const ushort MAGNOLIA_FIRMWARE = 111;//michigan
        public const ushort RAVE_FIRMWARE = 123;//rave
        public const ushort FC_FIRMWARE = 152;//FC
        public const ushort FUTURE_FIRMWARE = 204;
        public ushort FwApp { get; private set; }

        public TypeID(ushort hidProductId)
        {
            switch (hidProductId)
            {
                case 0x1200: // KJW headphones on MF1
                    FwApp = KJW_FIRMWARE;
                    break;
                case 0x600: // Inductive units on MF2
                    FwApp = HW_FIRMWARE;
                    break;
                case 0x200: //Passion
                    FwApp = PW_FIRMWARE;
                    break;
                case 0x2000: //michigan
                    FwApp = MAGNOLIA_FIRMWARE;
                    break;
                case 0x2100: //rave ponts to 123
                    FwApp = RAVE_FIRMWARE;
                    break;
                case 0x2600: //FC
                    FwApp = FC_FIRMWARE;
                    break;
                // Any product ID not listed, including zero, maps to FUTURE_FIRMWARE; this
                // constructor never assigns NOT_SUPPORTED.
                default:
                    FwApp = FUTURE_FIRMWARE;
                    break;
            }
        }
    }
    /// <summary>
    /// Implementation of the ModuleTypeZVal.
    /// - Determines if a single ModuleType should always be considered valid (i.e. KJW)
    /// - Determines if both the Loader and Firmware become a match if they are reversed
    /// </summary>
    public class ModuleTypeCheck
    {
        public const ushort MODULE_TYPE_MASK = 0xFFFF;

        private ushort hidProductId;
        private uint numExtensions;

        public ModuleTypeCheck(ushort hidPid, uint numExt)
        {
            this.hidProductId = hidPid;
            this.numExtensions = numExt;
        }

        public bool Validate(ushort[] moduleType)
        {
            bool validate = false;

            try
            {
                switch (numExtensions)
                {
                    // A single-file update is accepted without reading moduleType, so even a null
                    // array passes.
                    case (uint)DFUFileExtension.SINGLE:
                        validate = true;
                        break;
                    case (uint)DFUFileExtension.DOUBLE:
                        // This is the wrapper's TypeID, which carries a Loader value; the TypeID
                        // class in this file has only FwApp.
                        TwoStageDFUWrapper.TypeID type = new TwoStageDFUWrapper.TypeID((uint)hidProductId);
                        // moduleType must have entries at both DevType.FW_TYPE and
                        // DevType.LOAD_TYPE; a null or shorter array throws here and ends as false
                        // through the catch below.
                        validate = ((type.FwApp == moduleType[(uint)DevType.FW_TYPE] && type.Loader == moduleType[(uint)DevType.LOAD_TYPE]) // Normal expected matchup (01/01)
                                  || (type.FwApp == moduleType[(uint)DevType.LOAD_TYPE] && type.Loader == moduleType[(uint)DevType.FW_TYPE]));   // Opposite expected matchup (00/10) - because both loader and firmware are sometimes 00/00
                                                                                                                                                  // resulting in both are identified as firmware files
                        break;
                    // Any other extension count yields false.
                    default:
                        Logger.LogError("ModuleTypeCheck.Validate unsupported number of extensions " + numExtensions);
                        break;
                }
            }
            catch(Exception e)
            {
                // The exception is logged and not rethrown, so a failed check returns false.
                Logger.LogError("Exception in ModuleCheck.Validate: " + e.Message);
            }

            return validate;
        }
    }
}
