/*
 * Tests a console host by running its entry point in this process against a coordinator service
 * started as a separate process. The fixture starts that process on port 7451, waits for its first
 * output line and points the test process at the same address, so every connection the client
 * opens goes there. Run swaps Console input and output, invokes the entry point with arguments and
 * typed lines, and returns the printed text for the assertions. All tests share the process
 * environment and the one service instance.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsystems.Service.Coordinator;
using Xunit;

namespace MicrosystemsCoordinatorClientHost.Tests
{
    // Starts the stand-in service from stubs/ on a loopback port and points the client at it.
    public class ServiceFixture : IDisposable
    {
        const string Address = "localhost:7451";
        Process _service;

        public ServiceFixture()
        {
            // The child process gets the address through its own environment, so it listens on
            // 7451 rather than the default port.
            _service = Process.Start(new ProcessStartInfo("dotnet", "MicrosystemsCoordinatorServiceStub.dll") { RedirectStandardOutput = true, Environment = { ["COORDINATOR_ADDRESS"] = Address } });
            // The service prints a line once its listener has started, so waiting for it keeps
            // early connections from being refused.
            _service.StandardOutput.ReadLine();
            // Read each time the client opens a connection, so later tests pick it up.
            Environment.SetEnvironmentVariable("COORDINATOR_ADDRESS", Address);
        }

        public void Dispose()
        {
            _service.Kill();
        }
    }

    public class ProgramTests : IClassFixture<ServiceFixture>
    {
        // Runs Program.Main with the arguments and typed lines, and returns what it printed.
        static string Run(string input, params string[] args)
        {
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            Console.SetIn(new StringReader(input));
            // Main takes a string[], which is passed as the single element of the argument array.
            typeof(CoordinatorClient).Assembly.EntryPoint.Invoke(null, new object[] { args });
            return output.ToString();
        }

        [Fact]
        public void StartupPairsAreSubscribedUntilAMalformedOne()
        {
            // "3" is not a pair, so "1,2" is subscribed and "5,6", after it, never is.
            string output = Run("", "1,2", "3", "5,6");
            Assert.Contains("Subscribed: Application -> 1(1) Operation -> 2(2)", output);
            Assert.DoesNotContain("5(5)", output);
        }

        [Fact]
        public void SubscribedPairReceivesMessages()
        {
            // The host receives its own message because it subscribed to the same pair first.
            Assert.Contains("Received: hello", Run("su,1,2\nsm,1,2,hello\n"));
        }

        [Fact]
        public void UnsubscribeStopsDeliveryOfOnePairAndUnsubscribeAllOfEvery()
        {
            // After un,1,2 only 3,4 is delivered, so b arrives; after una nothing is, so c does
            // not.
            string output = Run("su,1,2\nsu,3,4\nun,1,2\nsm,1,2,a\nsm,3,4,b\nuna\nsm,3,4,c\n");
            Assert.DoesNotContain("Received: a", output);
            Assert.Contains("Received: b", output);
            Assert.DoesNotContain("Received: c", output);
        }

        [Fact]
        public void MessageReachesAnotherClientAndItsRepliesComeBack()
        {
            CoordinatorClient other = new CoordinatorClient();
            string received = null;
            // Runs when the service forwards a message; Data[0] is the sent text, and the added
            // "pong" goes back in the answer.
            other.CoordinatorCommunicate += (sender, e) => { received = e.Data[0]; e.Data.Add("pong"); };
            // True means the service was reached and the subscription request was answered.
            Assert.True(other.Subscribe((CoordinatorService.Application)9, (CoordinatorService.Operation)9));
            string output = Run("sm,9,9,ping\n");
            other.CloseCommunication();
            Assert.Equal("ping", received);
            // The reply added by the other client comes back to the host, which prints it with a
            // five-space indent.
            Assert.Contains("     pong", output);
        }

        [Fact]
        public void HostStateIsTrueOnConnectingAndFalseWhenTheConnectionEnds()
        {
            // (?s) lets . match newlines, so the true and false lines may be far apart.
            Assert.Matches("(?s)Host state changed to True.*Host state changed to False", Run("su,1,2\n"));
        }

        [Fact]
        public void HelpIsPrintedAndAnEmptyLineEndsTheProgram()
        {
            // The empty line ends the program, so only the first ? prints help.
            string output = Run("?\n\n?\n");
            Assert.Single(output.Split('\n'), line => line.StartsWith("UnsubscribeAll   una"));
        }

        [Fact]
        public void FormatLinesArePrintedForTooFewOrNonNumericParts()
        {
            // Each command appears twice, once with too few parts and once with a non-numeric one.
            string output = Run("su,1\nun,1\nsm,1,2\nsu,a,2\nun,1,b\nsm,x,2,m\n");
            foreach (string format in new[] { "Subscribe format is:", "Unsubscribe format is:", "Send Message format is:" })
                Assert.Equal(2, output.Split('\n').Count(line => line.StartsWith(format)));
        }

        [Fact]
        public void SubscribeFailsQuietlyAndOtherCommandsReportErrorsWhenTheServiceCannotBeReached()
        {
            string address = Environment.GetEnvironmentVariable("COORDINATOR_ADDRESS");
            // Nothing listens on 7452, so each connection attempt fails.
            Environment.SetEnvironmentVariable("COORDINATOR_ADDRESS", "localhost:7452");
            try
            {
                // The startup pair and su fail without output, while un prints an error.
                string output = Run("su,1,2\nun,1,2\n", "1,2");
                Assert.DoesNotContain("Subscribed", output);
                Assert.DoesNotContain("Subscribe format is:", output);
                Assert.Contains("Error:", output);
            }
            finally
            {
                // Restored so later tests reach the service again.
                Environment.SetEnvironmentVariable("COORDINATOR_ADDRESS", address);
            }
        }
    }
}
