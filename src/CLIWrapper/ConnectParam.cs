/*
 * Holds four public string fields, with no behavior of their own.
 */
namespace CLIWrapper
{
    class ConnectParam
    {
        public string resp;
        public string message;
        public string shortlic;
        public string version;
    }
}
