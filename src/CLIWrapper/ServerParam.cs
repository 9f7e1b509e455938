/*
 * Holds five public string fields, with no behavior of their own.
 */
namespace CLIWrapper
{
    class ServerParam
    {
        public string Ip;
        public string servername;
        public string dbname;
        public string ident;
        public string Password;
    }
}
