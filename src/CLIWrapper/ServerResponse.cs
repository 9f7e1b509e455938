/*
 * Holds a boolean flag and a string message, with no behavior.
 */
namespace CLIWrapper
{
    class ServerResponse
    {
        public bool resp;
        public string message;
    }
}
