/*
 * Holds the library's user-facing message texts as public static string fields, grouped by what
 * they report: SDO transfer faults, connection state, buffer and length checks, and parse or error
 * reports from the Horch, IXXAT and HID adapters. The fields are not readonly, so any code can
 * replace a text at run time, and every message built after that uses the new text.
 */
namespace VelbeFen.Communication
{
    /// <summary>
    /// The library's message texts.
    /// </summary>
    public static class strings
    {
        /// <summary>
        /// Texts that end in a colon, or without a full stop as this one does, read as lead-ins to
        /// a value placed after them. The gateway tests expect the gateway's own words, such as
        /// "bus off", in the reported message.
        /// </summary>
        public static string AbortTransferException = "The device aborted the SDO transfer with abort code";
        public static string AlreadyConnected = "CanOpen is already connected; call Stop first.";
        public static string BadBufferSize = "The data buffer is too small for the received CAN message.";
        /// <summary>
        /// The rule this text states is what AdapterTests checks when SendCan with length 3 over a
        /// 2-byte buffer throws ArgumentException.
        /// </summary>
        public static string BadCanDataLen = "The CAN data length must not exceed 8 bytes or the length of the data buffer.";
        public static string CanOpenTimeoutException = "The device did not answer within the timeout.";
        public static string CmdSpecifierException = "The device answered with an unexpected SDO command specifier";
        public static string HorchCobIdNotFound = "Horch gateway: the CAN identifier of the received message was not found.";
        public static string HorchBadHex = "Horch gateway: the received message holds a field that is not hexadecimal:";
        public static string HorchErrorRx = "Horch gateway reported an error:";
        public static string HorchStartPosInvalid = "Horch gateway: the received message does not start with a CAN identifier.";
        public static string HorchTooMuchCanBytes = "Horch gateway: the received message has more than 8 data bytes.";
        public static string InvalidSdoUlLength = "The uploaded length differs from the length the device announced.";
        public static string IxxatBadHex = "IXXAT gateway: the received message holds a field that is not hexadecimal:";
        public static string IxxatErrorMsg = "IXXAT gateway reported an error:";
        public static string IxxatExtCanMsg = "IXXAT gateway: received a message that is not a standard data frame:";
        public static string IxxatIncorrectCanSize = "IXXAT gateway: the received message has an invalid data length:";
        public static string IxxatPacketSize = "IXXAT gateway: the received message does not hold the number of data bytes it announces.";
        public static string ToggleBitError = "The toggle bit of the SDO segment was not alternated.";
        /// <summary>
        /// The HID test expects Open(300) to throw ArgumentException, while Open(125) is accepted.
        /// </summary>
        public static string HidBadBaudrate = "The HID CAN adapter does not support this CAN baudrate.";
        public static string HidErrorReply = "The HID CAN adapter refused the command.";
    }
}
