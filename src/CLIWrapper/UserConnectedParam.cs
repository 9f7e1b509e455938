/*
 * Holds two public string fields, Name and Id, with no behavior.
 */
namespace CLIWrapper
{
    class UserConnectedParam
    {
        public string Name;
        public string Id;
    }
}
