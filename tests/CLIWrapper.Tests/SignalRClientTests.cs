/*
 * Tests the SignalRClient against a hub process that CocHubFixture starts once for the test class,
 * on a free loopback port, and kills on dispose. Each test makes its own clients, whose hub
 * messages go into a BlockingCollection. Connect takes the first message as the connection id.
 * Next waits at most 10 s and gives null on timeout, so a missing message fails an assertion
 * rather than hanging. Users reads a group's members by asking the hub and taking the next
 * message.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNet.SignalR.Client;
using Xunit;

namespace CLIWrapper.Tests
{
    // Runs the stand-in hub (stubs/CocHub) on a free port of 127.0.0.1 for the tests.
    public class CocHubFixture : IDisposable
    {
        public readonly string Url = FreeUrl();
        readonly Process hub;

        public CocHubFixture()
        {
            hub = Run("CocHub.exe");
            // Blocks until the hub prints its address, which happens after its listener has
            // started, so no test connects too early.
            hub.StandardOutput.ReadLine();
        }

        /// <summary>
        /// Port 0 makes the OS choose a free port. The listener is stopped so the hub can bind that
        /// port itself.
        /// </summary>
        public static string FreeUrl()
        {
            var port = new TcpListener(IPAddress.Loopback, 0);
            port.Start();
            string url = "http://127.0.0.1:" + ((IPEndPoint)port.LocalEndpoint).Port + "/cocmanager/";
            port.Stop();
            return url;
        }

        public Process Run(string program)
        {
            // Standard input and output are redirected so a test can type lines into Example.exe
            // and read what it prints.
            return Process.Start(new ProcessStartInfo("mono", program + " " + Url) { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true });
        }

        public void Dispose()
        {
            hub.Kill();
        }
    }

    public class SignalRClientTests : IClassFixture<CocHubFixture>
    {
        readonly CocHubFixture hub;

        public SignalRClientTests(CocHubFixture hub)
        {
            this.hub = hub;
        }

        /// <summary>
        /// Records each new state in the order StateChanged reports them, so a test can compare the
        /// whole sequence.
        /// </summary>
        class WatchedConnection : MyHubConnection
        {
            public readonly ConcurrentQueue<ConnectionState> States = new ConcurrentQueue<ConnectionState>();

            public WatchedConnection(string url) : base(url)
            {
            }

            public override void StateChanged(StateChange change)
            {
                States.Enqueue(change.NewState);
            }
        }

        // The hub's first message to a client is its connection id.
        SignalRClient Connect(BlockingCollection<string> received, out string id)
        {
            // Every message the hub sends to this client is added to received, in arrival order.
            var client = new SignalRClient(hub.Url) { m_showHubMessage = received.Add };
            Assert.True(client.RunAsync());
            id = Next(received);
            return client;
        }

        static string Next(BlockingCollection<string> received)
        {
            string data;
            received.TryTake(out data, 10000);
            return data;
        }

        static string Users(SignalRClient client, BlockingCollection<string> received, string group)
        {
            client.MessageToServer(client.LISTE_UTILISATEURS_GROUPE, new[] { group });
            return Next(received);
        }

        [Fact]
        public void CallsWithoutAHubAreSwallowed()
        {
            // Nothing listens at this URL, so MessageToServer and Disconnect must not throw, and
            // RunAsync must report false.
            var client = new SignalRClient(CocHubFixture.FreeUrl());
            client.MessageToServer(client.QUITTE_GROUPE, new[] { "g" });
            client.Disconnect();
            Assert.False(client.RunAsync());
            Assert.Equal(ConnectionState.Disconnected, client.m_hubConnection.State);
        }

        [Fact]
        public void RunAsyncHandsTheConnectionsIdToTheDelegate()
        {
            string id;
            var client = Connect(new BlockingCollection<string>(), out id);
            Assert.Equal(client.m_hubConnection.ConnectionId, id);
        }

        [Fact]
        public void MessageToOthersReachesTheOtherClientNotTheSender()
        {
            BlockingCollection<string> toA = new BlockingCollection<string>(), toB = new BlockingCollection<string>();
            string idA;
            // The id of b is discarded, but Connect still takes b's first message, so toB holds
            // only what comes later.
            SignalRClient a = Connect(toA, out idA), b = Connect(toB, out _);
            a.MessageToServer(a.ENVOI_MESSAGE_A_TOUS_LES_AUTRES, new[] { "hello" });
            Assert.Equal("hello", Next(toB));
            b.MessageToServer(b.ENVOI_MESSAGE_A_IDENTIFIANT, new[] { idA, "ping" });
            Assert.Equal("ping", Next(toA));
        }

        [Fact]
        public void DisconnectLeavesTheGroupsAtOnce()
        {
            BlockingCollection<string> toA = new BlockingCollection<string>(), toB = new BlockingCollection<string>();
            string idA;
            SignalRClient a = Connect(toA, out idA), b = Connect(toB, out _);
            a.MessageToServer(a.REJOINT_GROUPE, new[] { "j4", "a" });
            // The membership query is repeated for up to 10 s until a's id appears in the JSON
            // text of the answer.
            Assert.True(SpinWait.SpinUntil(() => Users(b, toB, "j4").Contains(idA), 10000));
            a.Disconnect();
            // Unlike the join, this is checked only once, so the group must already be empty when
            // Disconnect returns.
            Assert.Equal("[]", Users(b, toB, "j4"));
        }

        [Fact]
        public async Task StateChangedSeesEveryStateOfItsConnection()
        {
            var connection = new WatchedConnection(hub.Url);
            await connection.Start();
            connection.Stop();
            // The exact order matters: Connecting, then Connected, then Disconnected, with no
            // state missing or repeated.
            Assert.Equal(new[] { ConnectionState.Connecting, ConnectionState.Connected, ConnectionState.Disconnected }, connection.States.ToArray());
        }

        [Fact]
        public void AHostThatEndsWithoutDisconnectLeavesItsGroups()
        {
            var toB = new BlockingCollection<string>();
            var b = Connect(toB, out _);
            var example = hub.Run("Example.exe");
            // Example prints every hub message, so its first line is its connection id.
            string id = example.StandardOutput.ReadLine();
            // Example splits the line on spaces: JoinGroup is the method, and j6 and example are
            // its two arguments.
            example.StandardInput.WriteLine("JoinGroup j6 example");
            Assert.True(SpinWait.SpinUntil(() => Users(b, toB, "j6").Contains(id), 10000));
            // Closing standard input makes ReadLine return null, so Example leaves Main without
            // calling Disconnect. The group must still be empty afterwards.
            example.StandardInput.Close();
            example.WaitForExit();
            Assert.Equal("[]", Users(b, toB, "j6"));
        }
    }
}
