namespace VelbeFen.Communication
{
    /// <summary>
    /// The CAN adapters that CanOpen can connect through.
    /// </summary>
    public enum CanTransportProtocolType
    {
        CanOverBep2,
        CanOverHorch,
        CanOverIxxat,
        CanOverHid
    }

    /// <summary>
    /// NMT command specifiers of CiA 301.
    /// </summary>
    public enum NmtCommands
    {
        StartRemoteNode = 0x01,
        StopRemoteNode = 0x02,
        EnterPreOperational = 0x80,
        ResetNode = 0x81,
        ResetCommunication = 0x82
    }

    /// <summary>
    /// Function codes of the COB-IDs in use; the node id is added to them.
    /// </summary>
    public static class CanOpenFunctionCodes
    {
        public const int NmtHost = 0x000;
        /// <summary>SDO from the device to the host.</summary>
        public const int SdoTx = 0x580;
        /// <summary>SDO from the host to the device.</summary>
        public const int SdoRx = 0x600;
    }

    /// <summary>
    /// Server command specifiers of CiA 301, found in bits 7-5 of an SDO reply's first byte.
    /// </summary>
    public static class SdoCmdSpecifiers
    {
        public const int SegUlResp = 0;
        public const int SegDlResp = 1;
        public const int InitSdoUlResp = 2;
        public const int InitSdoDlResp = 3;
        public const int Abort = 4;
    }

    /// <summary>
    /// An expedited SDO frame decoded by CanOpen.CanToSdo.
    /// </summary>
    public class SdoPacket
    {
        public int CobId;
        public byte Headerbyte;
        public int Index;
        public int Subindex;
        public int DataLength;
        public int Data;
    }

    /// <summary>
    /// One segment of a segmented SDO transfer: header byte plus up to seven data bytes.
    /// </summary>
    public class SdoSegment
    {
        public int CobId;
        public byte Headerbyte;
        public int DataLength;
        public byte[] Data = new byte[7];
    }
}
