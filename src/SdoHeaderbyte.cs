namespace VelbeFen.Communication
{
    /// <summary>
    /// Builds and decodes byte 0 of an SDO frame (CiA 301). The command specifier is in bits 7-5.
    /// </summary>
    public static class SdoHeaderbyte
    {
        const int ccsInitDl = 1;
        const int ccsInitUl = 2;
        const int ccsSegUl = 3;
        const int ccsSegDl = 0;

        /// <summary>
        /// Initiate expedited download with size indicated: n = 4 - length unused bytes, e = 1, s = 1.
        /// For example, 4 bytes give 0x23, 2 bytes 0x2B and 1 byte 0x2F.
        /// </summary>
        public static int MakeInitExpSdoDlReq(int length)
        {
            return (ccsInitDl << 5) | (((4 - length) & 3) << 2) | 0x02 | 0x01;
        }

        /// <summary>
        /// Initiate segmented download with the size in bytes 4-7: e = 0, s = 1, which gives 0x21.
        /// </summary>
        public static int MakeInitNormSdoDlReq()
        {
            return (ccsInitDl << 5) | 0x01;
        }

        /// <summary>
        /// Initiate upload: 0x40.
        /// </summary>
        public static int MakeInitSdoUlReq()
        {
            return ccsInitUl << 5;
        }

        /// <summary>
        /// Upload segment request with the toggle bit in bit 4: 0x60 or 0x70.
        /// </summary>
        public static int MakeSegSdoUlReq(bool toggleBit)
        {
            return (ccsSegUl << 5) | (toggleBit ? 0x10 : 0);
        }

        /// <summary>
        /// Download segment request: toggle bit in bit 4, n = 7 - dataLength unused bytes in bits
        /// 3-1, and c (last segment) in bit 0.
        /// </summary>
        public static int MakeSegSdoDlReq(bool lastSeg, int dataLength, bool toggleBit)
        {
            return (ccsSegDl << 5) | (toggleBit ? 0x10 : 0) | (((7 - dataLength) & 7) << 1) | (lastSeg ? 1 : 0);
        }

        /// <summary>
        /// Returns the command specifier, bits 7-5 of the header byte.
        /// </summary>
        public static int ExtractCmdSpecifier(byte headerbyte)
        {
            return (headerbyte >> 5) & 7;
        }

        /// <summary>
        /// The header byte of a segment: toggle bit T (bit 4) and last-segment bit C (bit 0).
        /// </summary>
        public class SdoSegHeaderbyte
        {
            public byte Value;

            public int T
            {
                get { return (Value >> 4) & 1; }
            }

            public int C
            {
                get { return Value & 1; }
            }
        }

        /// <summary>
        /// The header byte of an initiate upload or download: expedited bit E (bit 1) and size
        /// indicated bit S (bit 0).
        /// </summary>
        public class InitSdoUlDlHeaderbyte
        {
            public byte Value;

            public int E
            {
                get { return (Value >> 1) & 1; }
            }

            public int S
            {
                get { return Value & 1; }
            }
        }
    }
}
