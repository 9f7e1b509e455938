/*
 * Holds three public string fields, plus Doc, which wraps one such object.
 */
namespace CLIWrapper
{
    class ExecuteCallParam
    {
        public string reponse;
        public string message;
        public string idcom;
    }

    class Doc
    {
        public ExecuteCallParam document;
    }

}
