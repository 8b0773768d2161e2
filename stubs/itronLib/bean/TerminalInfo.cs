// Stand-in for the maker's itronLib SDK: what a terminal tells of itself.
namespace itronLib.bean
{
    public class TerminalInfo
    {
        public int TerminalType { get; set; }
        public string FirmwareVer { get; set; }
        public string HardwareVer { get; set; }
        public string SoftVersionDate { get; set; }
        public string Tsn { get; set; }
        public string KernelVersion { get; set; }
        public string BluetoothName { get; set; }
        public string BluetoothMAC { get; set; }
        public string BluetoothVersion { get; set; }
        public string ProtocolType { get; set; }
        public string MerchaantNo { get; set; }
        public string CpuSn { get; set; }
    }
}
