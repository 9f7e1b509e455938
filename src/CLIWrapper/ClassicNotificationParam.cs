/*
 * Plain public fields holding one string and three integers, with no behavior.
 */
namespace CLIWrapper
{
    class ClassicNotificationParam
    {
        public string strParam;
        public int lParam;
        public int lParam2;
        public int lParam3;
    }
}
