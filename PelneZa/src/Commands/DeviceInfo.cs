/*
 * Plain holder for the device details that ConnectCommand collects during the handshake.
 */
namespace PelneZa.Commands
{
    public class DeviceInfo
    {
        public string FirmwareId { get; set; }
        public string SerialNo { get; set; }
        public string Color { get; set; }
        public System.Version Version { get; set; }
    }
}
