/*
 * Runs the service once for the whole test process: the static constructor deletes the log,
 * captures console output and calls the service's non-public OnStart. Client connects to
 * SSP1126HUB at the HostUrl from App.config and listens on the three callbacks the hub answers on.
 * Call invokes a hub method and returns the next answer as a string array, callback name first.
 * Tests check these answers, the log, the console printout and the shared SSPFactoryHandler and
 * SSPSessionHandler singletons, each test on its own port so held ports do not collide.
 */
using System;
using System.Collections.Concurrent;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNet.SignalR.Client;
using SSP1126.PcPos.BaseClasses;
using Xunit;

namespace SSP1126SignalRWindowsService.Tests
{
    /// <summary>
    /// Starts the service as its host does, with this project's App.config, and drives SSP1126HUB
    /// through the real SignalR 2 .NET client.
    /// </summary>
    public class ServiceTests
    {
        static readonly string Url = ConfigurationManager.AppSettings["HostUrl"];
        static readonly StringWriter ConsoleOutput = new StringWriter();

        static ServiceTests()
        {
            // Deleting the log first leaves only this process's lines for the log assertions; the
            // synchronized writer lets service and test threads write at once.
            File.Delete(Common.LogPath);
            Console.SetOut(TextWriter.Synchronized(ConsoleOutput));
            Start();
        }

        static void Start()
        {
            // OnStart is non-public, so it is reached by reflection; an exception it throws comes
            // out wrapped in TargetInvocationException.
            typeof(SSP1126Service1).GetMethod("OnStart", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(new SSP1126Service1(), new object[] { new string[0] });
        }

        static void WaitFor(Func<bool> condition)
        {
            // Checks up to 100 times, 100 ms apart, so about ten seconds, then asserts once more
            // so a timeout fails the test.
            for (int i = 0; i < 100 && !condition(); i++)
            {
                Thread.Sleep(100);
            }
            Assert.True(condition());
        }

        class Client : IDisposable
        {
            public readonly HubConnection Connection = new HubConnection(Url);
            public readonly IHubProxy Hub;
            readonly BlockingCollection<string[]> _received = new BlockingCollection<string[]>();

            public Client()
            {
                Hub = Connection.CreateHubProxy("SSP1126HUB");
                foreach (string name in new[] { "GetSystemResponse", "GetCardSwiped", "GetTransactionResponse" })
                {
                    // Each callback adds its name followed by its arguments as strings, so
                    // answer[0] tells which callback fired and answer[1] onward are its values.
                    Hub.Subscribe(name).Received += args => _received.Add(new[] { name }.Concat(args.Select(a => a.ToString())).ToArray());
                }
                // Waiting for Start means ConnectionId is set before any test reads it.
                Connection.Start().Wait();
            }

            public string[] Call(string method, params object[] args)
            {
                // Answers are matched by order only: the oldest queued answer on any callback is
                // taken, and none within ten seconds fails the test.
                Hub.Invoke(method, args).Wait();
                string[] answer;
                Assert.True(_received.TryTake(out answer, 10000), "no answer to " + method);
                return answer;
            }

            public void Dispose()
            {
                Connection.Stop();
            }
        }

        [Fact]
        public void StartLogsItsUrlAndWhyAnUrlCannotBeServed()
        {
            // The URL is already served by the static constructor's start, so this second start
            // throws; the '\n' requires the Stopped line to end right after the URL.
            Assert.Throws<TargetInvocationException>(() => Start());
            string log = File.ReadAllText(Common.LogPath);
            Assert.Contains("Service Started on " + Url, log);
            Assert.Contains("Service Stopped on " + Url + "\n", log);
        }

        [Fact]
        public void ConnectRecordsTheSessionAndDisconnectFreesFactoryPortAndSession()
        {
            var client = new Client();
            string id = client.Connection.ConnectionId;
            Assert.NotNull(SSPSessionHandler.GetInstance().GetSession(id));
            // Initial takes media, IP, port and three more values; answer[1] is "0" on success and
            // "1" on refusal.
            Assert.Equal("0", client.Call("Initial", "0", "", "COM2", "0", "0", "30")[1]);
            client.Connection.Stop();
            // Cleanup after the client stops happens on the server later, hence WaitFor; after it
            // the factory and its port must be gone too.
            WaitFor(() => SSPSessionHandler.GetInstance().GetSession(id) == null);
            Assert.False(SSPFactoryHandler.GetInstance().ExistFactory(id));
            Assert.False(SSPFactoryHandler.GetInstance().IsPortLocked("COM2"));
        }

        [Fact]
        public void InitialOverComHoldsThePortFromOthersUntilReset()
        {
            using (var first = new Client())
            using (var second = new Client())
            {
                Assert.Equal("0", first.Call("Initial", "0", "", "COM3", "0", "0", "30")[1]);
                PcPosFactory factory = SSPFactoryHandler.GetInstance().GetFactory(first.Connection.ConnectionId);
                Assert.Equal("0", first.Call("Initial", "0", "", "COM3", "0", "0", "30")[1]);
                // A second Initial on the same connection replaces the factory instead of being
                // refused for the port it already holds; another connection gets "1" until Reset
                // frees COM3.
                Assert.NotSame(factory, SSPFactoryHandler.GetInstance().GetFactory(first.Connection.ConnectionId));
                Assert.Equal("1", second.Call("Initial", "0", "", "COM3", "0", "0", "30")[1]);
                first.Hub.Invoke("Reset").Wait();
                Assert.Equal("0", second.Call("Initial", "0", "", "COM3", "0", "0", "30")[1]);
            }
        }

        [Fact]
        public void InitialOverLanTakesPosIpWhenEmptyAndRefusesUnknownMedia()
        {
            using (var first = new Client())
            using (var second = new Client())
            {
                Assert.Equal("1", first.Call("Initial", "2", "", "COM4", "0", "0", "30")[1]);
                Assert.Equal("0", first.Call("Initial", "1", "", "", "0", "0", "30")[1]);
                // Media "2" was refused; the first client's empty IP was replaced with PosIP and
                // that address held, so naming it explicitly is refused.
                Assert.Equal("1", second.Call("Initial", "1", ConfigurationManager.AppSettings["PosIP"], "", "0", "0", "30")[1]);
            }
        }

        [Fact]
        public void BillRequestsOnTheTerminalAnswerWithTheTransaction()
        {
            using (var client = new Client())
            {
                foreach (string request in new[] { "1", "2" })
                {
                    client.Call("Initial", "0", "", "COM5", "0", "0", "30");
                    // answer[1] is the terminal id, built from the port's digits padded to eight:
                    // COM5 gives 00000005; answer[2] "00" is approval.
                    Assert.Equal(new[] { "GetTransactionResponse", "00000005", "00" }, client.Call("Request", request).Take(3));
                }
            }
        }

        [Fact]
        public void PosStartedPurchaseSwipesTheCardThenPays()
        {
            using (var client = new Client())
            {
                client.Call("Initial", "0", "", "COM6", "0", "0", "30");
                string[] swiped = client.Call("Request", "3");
                Assert.Equal("GetCardSwiped", swiped[0]);
                // answer[3] is the card mask: first six digits, one star per hidden digit, last
                // four.
                Assert.Matches(@"^\d{6}\*+\d{4}$", swiped[3]);
                string[] result = client.Call("SendAmount2Step", "12000", "", "", "", "1", "P6", "T6");
                // The terminal id here comes back as the T6 argument rather than from the port.
                Assert.Equal(new[] { "GetTransactionResponse", "T6", "00" }, result.Take(3));
            }
        }

        [Fact]
        public void PcStartedPurchaseIsLoggedFreesThePortAndRefusesAMalformedAmount()
        {
            using (var client = new Client())
            {
                client.Call("Initial", "0", "", "COM7", "0", "0", "30");
                string[] result = client.Call("SendAmount1Step", "12000", "", "", "", "P7", "T7");
                Assert.Equal(new[] { "GetTransactionResponse", "T7", "00" }, result.Take(3));
                Assert.False(SSPFactoryHandler.GetInstance().IsPortLocked("COM7"));
                // The log line joins terminal id, response code and the next two answer values
                // with commas.
                Assert.Contains("Result Recieved T7,00," + result[3] + "," + result[4], File.ReadAllText(Common.LogPath));
                // The finished purchase freed COM7, as asserted above, so Initial is needed again
                // before the next request.
                client.Call("Initial", "0", "", "COM7", "0", "0", "30");
                Assert.NotEqual("00", client.Call("SendAmount1Step", "abc", "", "", "", "P8", "T7")[2]);
            }
        }

        [Theory]
        [InlineData("Bill", "1234567", "7654321", "", "")]
        [InlineData("MciInquery", "9121234567", "0")]
        [InlineData("MciBill", "9121234567", "1", "", "")]
        public void BillPaymentsAnswerWithTheTransaction(string method, params string[] args)
        {
            using (var client = new Client())
            {
                client.Call("Initial", "0", "", "COM8", "0", "0", "30");
                Assert.Equal(new[] { "GetTransactionResponse", "00000008", "00" }, client.Call(method, args).Take(3));
            }
        }

        [Fact]
        public void CallWithoutInitialComesBackAsAnErrorAndTheServiceGoesOn()
        {
            using (var client = new Client())
            {
                // Without Initial the hub call fails and the error comes back through the invoke
                // task, so Wait throws; the next Initial shows the service still answers.
                Assert.ThrowsAny<Exception>(() => client.Hub.Invoke("Request", "1").Wait());
                Assert.Equal("0", client.Call("Initial", "0", "", "COM9", "0", "0", "30")[1]);
            }
        }

        [Fact]
        public void MonitoringPrintsFactoriesPortsAndSessions()
        {
            using (var client = new Client())
            {
                client.Call("Initial", "0", "", "COM10", "0", "0", "30");
                string id = Regex.Escape(client.Connection.ConnectionId);
                // Expects, in order, a Factories count with this connection id, a dashed rule, a
                // Ports count with COM10, another rule, then Sessions with the id again.
                var state = new Regex("Factories \\d+\\s+(.+\\s+)*" + id + "\\s+-+\\s+Ports \\d+\\s+(.+\\s+)*COM10\\s+-+\\s+Sessions\\s+(.+\\s+)*" + id);
                WaitFor(() => state.IsMatch(ConsoleOutput.ToString()));
            }
        }

        [Fact]
        public void FactoryHandlerRefusesAnEmptyPortAHeldPortAndADuplicateKey()
        {
            SSPFactoryHandler handler = SSPFactoryHandler.GetInstance();
            var factory = new PcPosFactory();
            var other = new PcPosFactory();
            // An empty port is refused and nothing is stored under its key.
            Assert.False(handler.AddFactory("empty", "", ref factory));
            Assert.False(handler.ExistFactory("empty"));
            Assert.True(handler.AddFactory("key", "COM11", ref factory));
            // A duplicate key is refused, keeps its first factory and does not take the new port;
            // a held port is refused to any other key.
            Assert.False(handler.AddFactory("key", "COM12", ref other));
            Assert.Same(factory, handler.GetFactory("key"));
            Assert.False(handler.IsPortLocked("COM12"));
            Assert.False(handler.AddFactory("other", "COM11", ref other));
            Assert.True(handler.RemoveFactory("key"));
            Assert.False(handler.IsPortLocked("COM11"));
            // Removing frees the port; removing the same key again returns false.
            Assert.False(handler.RemoveFactory("key"));
        }

        [Fact]
        public void HandlersStayWholeWhenManyClientsComeAndGoAtOnce()
        {
            SSPFactoryHandler handler = SSPFactoryHandler.GetInstance();
            SSPSessionHandler sessions = SSPSessionHandler.GetInstance();
            // A thousand distinct keys and LAN ports added at once must all be found, and every
            // removal must succeed, so no concurrent add or remove is lost.
            Parallel.For(0, 1000, i =>
            {
                var factory = new PcPosFactory();
                handler.AddFactory("parallel" + i, "LAN" + i, ref factory);
                sessions.AddSession("parallel" + i);
            });
            Assert.All(Enumerable.Range(0, 1000), i => Assert.True(handler.IsPortLocked("LAN" + i) && sessions.GetSession("parallel" + i) != null));
            Parallel.For(0, 1000, i => Assert.True(handler.RemoveFactory("parallel" + i) && sessions.RemoveSession("parallel" + i)));
        }
    }
}
