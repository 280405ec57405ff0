/*
 * Checks the SDO rules the library builds on without any bus: the header bytes SdoHeaderbyte makes
 * and reads, CanOpen.CanToSdo decoding a received frame, and the texts SdoAbortCode gives for
 * abort codes. The assembly attribute turns off parallel test runs for the whole test assembly, so
 * tests that each build a StandIn run one at a time.
 */
using VelbeFen.Communication;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VelbeFen.Communication.Tests
{
    public class SdoRulesTests
    {
        [Fact]
        public void HeaderBytesFollowCiA301()
        {
            // An expedited download header is 0x20 | (4 - size) << 2 | 0x03: for 2 bytes that is
            // 0x20 | 0x08 | 0x03 = 0x2B.
            Assert.Equal(0x23, SdoHeaderbyte.MakeInitExpSdoDlReq(4));
            Assert.Equal(0x2B, SdoHeaderbyte.MakeInitExpSdoDlReq(2));
            Assert.Equal(0x2F, SdoHeaderbyte.MakeInitExpSdoDlReq(1));
            Assert.Equal(0x21, SdoHeaderbyte.MakeInitNormSdoDlReq());
            Assert.Equal(0x40, SdoHeaderbyte.MakeInitSdoUlReq());
            Assert.Equal(0x60, SdoHeaderbyte.MakeSegSdoUlReq(false));
            Assert.Equal(0x70, SdoHeaderbyte.MakeSegSdoUlReq(true));
            Assert.Equal(0x00, SdoHeaderbyte.MakeSegSdoDlReq(false, 7, false));
            // Toggle 1 gives 0x10, 3 bytes leave 4 unused (4 << 1 = 0x08), and the last-segment
            // flag is 0x01, so the header is 0x19; 7 bytes with no flags give 0x00.
            Assert.Equal(0x19, SdoHeaderbyte.MakeSegSdoDlReq(true, 3, true));
            Assert.Equal(SdoCmdSpecifiers.Abort, SdoHeaderbyte.ExtractCmdSpecifier(0x80));
            Assert.Equal(SdoCmdSpecifiers.InitSdoUlResp, SdoHeaderbyte.ExtractCmdSpecifier(0x4B));

            SdoHeaderbyte.SdoSegHeaderbyte seg = new SdoHeaderbyte.SdoSegHeaderbyte();
            // 0x1B has the toggle bit 0x10 and the last bit 0x01 set; 0x0A has neither.
            seg.Value = 0x1B;
            Assert.Equal(1, seg.T);
            Assert.Equal(1, seg.C);
            seg.Value = 0x0A;
            Assert.Equal(0, seg.T);
            Assert.Equal(0, seg.C);

            SdoHeaderbyte.InitSdoUlDlHeaderbyte init = new SdoHeaderbyte.InitSdoUlDlHeaderbyte();
            // 0x41 has the size bit set but not the expedited bit, the reply that starts a
            // segmented upload; 0x4B has both.
            init.Value = 0x41;
            Assert.Equal(0, init.E);
            Assert.Equal(1, init.S);
            init.Value = 0x4B;
            Assert.Equal(1, init.E);
        }

        [Fact]
        public void CanToSdoDecodesIndexLengthAndLittleEndianData()
        {
            SdoPacket sdo = new SdoPacket();
            // 0x4B announces two valid bytes, so only 0x34 0x12 count and form 0x1234 little
            // endian; the index is read low byte first from 0x17 0x10.
            new CanOpen(CanTransportProtocolType.CanOverHorch).CanToSdo(0x581, new byte[] { 0x4B, 0x17, 0x10, 0x02, 0x34, 0x12, 0, 0 }, 8, sdo);
            Assert.Equal(0x581, sdo.CobId);
            Assert.Equal(0x1017, sdo.Index);
            Assert.Equal(2, sdo.Subindex);
            Assert.Equal(2, sdo.DataLength);
            Assert.Equal(0x1234, sdo.Data);

            // The bytes past the announced length are padding, whatever their value.
            new CanOpen(CanTransportProtocolType.CanOverHorch).CanToSdo(0x581, new byte[] { 0x4F, 0x00, 0x20, 0x01, 0x7F, 0x55, 0x55, 0x55 }, 8, sdo);
            Assert.Equal(1, sdo.DataLength);
            Assert.Equal(0x7F, sdo.Data);
        }

        [Fact]
        public void AbortCodesHaveTheirTextAndUnknownOnesOneText()
        {
            Assert.Contains("does not exist", SdoAbortCode.GetAbortCodeDescription(0x06020000));
            Assert.Contains("read only", SdoAbortCode.GetAbortCodeDescription(0x06010002));
            // Two unlisted codes share one fallback text, while a listed code such as 0x08000000
            // gets a different one.
            Assert.Equal(SdoAbortCode.GetAbortCodeDescription(0x12345678), SdoAbortCode.GetAbortCodeDescription(0x0BADC0DE));
            Assert.NotEqual(SdoAbortCode.GetAbortCodeDescription(0x12345678), SdoAbortCode.GetAbortCodeDescription(0x08000000));
        }
    }
}
