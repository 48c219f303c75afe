/*
 * String tokens for silent setup: start, step and end markers for actions, tokens for cancelling
 * and for enabling or disabling cancel, and the '|' separator used in action messages.
 */
namespace zaldeRia.Setup
{
    public static class SilentSetupConstants
    {
        public const string ActionStart = "ACTION_START";
        public const string ActionStep = "ACTION_STEP";
        public const string ActionEnd = "ACTION_END";
        public const string Cancel = "CANCEL";
        public const string CancelEnabled = "CANCEL_ENABLED";
        public const string CancelDisabled = "CANCEL_DISABLED";
        public const char ActionMessageSeparator = '|';
    }
}
