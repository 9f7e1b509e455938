using System;
using System.Linq;
using CLIWrapper;

// Prints what the hub at the URL given sends, and sends each line read ("method arg arg ...").
static class Example
{
    static void Main(string[] args)
    {
        var client = SignalRClient.SignalRClient_Instance;
        client.SetURLBase(args[0]);
        client.m_showHubMessage = Console.WriteLine;
        if (!client.RunAsync())
        {
            Console.Error.WriteLine("No hub at " + args[0]);
            Environment.Exit(1);
        }
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            var words = line.Split(' ');
            client.MessageToServer(words[0], words.Skip(1).ToArray());
        }
    }
}
