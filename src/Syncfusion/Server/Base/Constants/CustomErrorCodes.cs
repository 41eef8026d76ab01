/*
 * Holds fixed string codes written into log entries. Each constant's name is its value with the
 * hyphen turned into an underscore, so a code seen in a log can be found in the code.
 */
namespace Syncfusion.Server.Base.Constants
{
    /// <summary>Codes attached to log entries of the OAuth server.</summary>
    public static class CustomErrorCodes
    {
        /// <summary>
        /// These are plain strings rather than enum members, so they go straight into log text;
        /// when adding one, keep its name and value matching.
        /// </summary>
        public const string IOP_679 = "IOP-679";
        public const string IOP_680 = "IOP-680";
        public const string IOP_681 = "IOP-681";
        public const string IOP_682 = "IOP-682";
        public const string IOP_683 = "IOP-683";
        public const string IOP_684 = "IOP-684";
        public const string IOP_685 = "IOP-685";
        public const string IOP_686 = "IOP-686";
        public const string IOP_687 = "IOP-687";
        public const string IOP_688 = "IOP-688";
        public const string IOP_689 = "IOP-689";
        public const string IOP_690 = "IOP-690";
        public const string IOP_691 = "IOP-691";
        public const string IOP_692 = "IOP-692";
        public const string IOP_693 = "IOP-693";
        public const string IOP_694 = "IOP-694";
        public const string IOP_695 = "IOP-695";
        public const string IOP_698 = "IOP-698";
        public const string IOP_699 = "IOP-699";
    }
}
