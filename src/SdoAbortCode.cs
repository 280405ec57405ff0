/*
 * Maps 32-bit SDO abort codes to English texts through one static read-only dictionary, and gives
 * a fixed text for any code not in it. GetAbortCodeDescription is the only entry point. The table
 * is built once, when the class is first used, and is only read after that, so concurrent lookups
 * share it without any writes.
 */
using System.Collections.Generic;

namespace VelbeFen.Communication
{
    /// <summary>
    /// The SDO abort codes of CiA 301 and their meaning.
    /// </summary>
    public static class SdoAbortCode
    {
        /// <summary>
        /// Returned for every code missing from the table, so the lookup never yields null.
        /// </summary>
        const string unknownAbortCode = "Unknown abort code";

        /// <summary>
        /// Keys are whole 32-bit codes. A code taken from a frame must be assembled in CANopen's
        /// little-endian order before the lookup: for example, bytes 00 00 02 06 give 0x06020000,
        /// "Object does not exist in the object dictionary".
        /// </summary>
        static readonly Dictionary<uint, string> descriptions = new Dictionary<uint, string>
        {
            { 0x05030000, "Toggle bit not alternated" },
            { 0x05040000, "SDO protocol timed out" },
            { 0x05040001, "Client/server command specifier not valid or unknown" },
            { 0x05040002, "Invalid block size (block mode only)" },
            { 0x05040003, "Invalid sequence number (block mode only)" },
            { 0x05040004, "CRC error (block mode only)" },
            { 0x05040005, "Out of memory" },
            { 0x06010000, "Unsupported access to an object" },
            { 0x06010001, "Attempt to read a write only object" },
            { 0x06010002, "Attempt to write a read only object" },
            { 0x06020000, "Object does not exist in the object dictionary" },
            { 0x06040041, "Object cannot be mapped to the PDO" },
            { 0x06040042, "The number and length of the objects to be mapped would exceed PDO length" },
            { 0x06040043, "General parameter incompatibility reason" },
            { 0x06040047, "General internal incompatibility in the device" },
            { 0x06060000, "Access failed due to a hardware error" },
            { 0x06070010, "Data type does not match, length of service parameter does not match" },
            { 0x06070012, "Data type does not match, length of service parameter too high" },
            { 0x06070013, "Data type does not match, length of service parameter too low" },
            { 0x06090011, "Sub-index does not exist" },
            { 0x06090030, "Invalid value for parameter (download only)" },
            { 0x06090031, "Value of parameter written too high (download only)" },
            { 0x06090032, "Value of parameter written too low (download only)" },
            { 0x06090036, "Maximum value is less than minimum value" },
            { 0x060A0023, "Resource not available: SDO connection" },
            { 0x08000000, "General error" },
            { 0x08000020, "Data cannot be transferred or stored to the application" },
            { 0x08000021, "Data cannot be transferred or stored to the application because of local control" },
            { 0x08000022, "Data cannot be transferred or stored to the application because of the present device state" },
            { 0x08000023, "Object dictionary dynamic generation fails or no object dictionary is present" },
            { 0x08000024, "No data available" }
        };

        /// <summary>
        /// Returns the text of an abort code; a code not in the table gets one fixed text.
        /// </summary>
        public static string GetAbortCodeDescription(uint abortCode)
        {
            string description;
            // TryGetValue checks for the key and reads the value in one lookup. An unlisted code
            // such as 0x06040044 falls through to the fixed text instead of throwing
            // KeyNotFoundException, as the dictionary indexer would.
            if (descriptions.TryGetValue(abortCode, out description))
            {
                return description;
            }
            return unknownAbortCode;
        }
    }
}
