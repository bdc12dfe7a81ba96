/*
 * Holds the fixed pieces of text that the slots, terminals, log viewer and editors put around
 * their data: hex formats, separators, brackets, the line ending, the record terminator and the
 * prompt. Each is a method, so callers read it as Texts.Name().
 */
namespace ZenraTra
{
    /// <summary>
    /// Shared text fragments
    /// </summary>
    public static class Texts
    {
        /// <summary>
        /// Format of one byte as two hex digits
        /// </summary>
        public static string ByteHex() { return "X2"; }

        /// <summary>
        /// Separator between hex bytes
        /// </summary>
        public static string ByteSeparator() { return " "; }

        /// <summary>
        /// Line ending of sent commands and shown lines
        /// </summary>
        public static string LineEnd() { return "\r\n"; }

        /// <summary>
        /// Start of a slot's name, as in Slot[3]
        /// </summary>
        public static string SlotName() { return "Slot["; }

        /// <summary>
        /// Path separator of property names
        /// </summary>
        public static string PathSeparator() { return "/"; }

        /// <summary>
        /// Closing bracket of slot names, array indexes and log tags
        /// </summary>
        public static string CloseBracket() { return "]"; }

        /// <summary>
        /// Opening bracket of array indexes, as in name[0]
        /// </summary>
        public static string IndexOpen() { return "["; }

        /// <summary>
        /// Opening bracket of a log filter tag, as in [MODULE]
        /// </summary>
        public static string FilterOpen() { return "["; }

        /// <summary>
        /// Closing bracket of a log filter tag
        /// </summary>
        public static string FilterClose() { return "]"; }

        /// <summary>
        /// End of one log record
        /// </summary>
        public static string Terminator() { return ";"; }

        /// <summary>
        /// Prompt before a typed command
        /// </summary>
        public static string Prompt() { return "> "; }

        /// <summary>
        /// Hex number format
        /// </summary>
        public static string Hex() { return "X"; }

        /// <summary>
        /// Binary digit one
        /// </summary>
        public static string one() { return "1"; }

        /// <summary>
        /// Binary digit zero
        /// </summary>
        public static string zero() { return "0"; }
    }
}
