using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Xunit;

// A test without the server stand-in must not run while another test's stand-in is up.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NationalInstruments.Skyline.RepositoryTool.Tests
{
    /// <summary>
    /// Runs the tool as its own process against the RabbitMQ broker and, where a test starts it, the
    /// repository server stand-in in a data folder of its own.
    /// </summary>
    public sealed class RepositoryToolTests : IDisposable
    {
        /// <summary>
        /// Two different failures give this same text: a closed broker port and a broker with no
        /// service manager answering. Tests compare it after trimming.
        /// </summary>
        private const string NoBusError = "Error: Unable to connect to RabbitMQ, or Service Manager is not running.";

        /// <summary>
        /// xUnit builds a new instance for each test case, so every test gets its own folder under
        /// the system temp path.
        /// </summary>
        private readonly string _folder = Directory.CreateTempSubdirectory("repository-tool-").FullName;
        private Process _server;

        /// <summary>
        /// The server treats each folder under data/feeds as a feed, so feedOne is the only feed
        /// that exists.
        /// </summary>
        private string FeedFolder => Path.Combine(_folder, "data", "feeds", "feedOne");

        public void Dispose()
        {
            // The server writes into the pool and feed folders, so it must have exited before the
            // folder is deleted. Tests that never call StartServer leave _server null.
            _server?.Kill();
            _server?.WaitForExit();
            Directory.Delete(_folder, true);
        }

        [Fact]
        public void HelpAndWrongArgumentsPrintTheUsage()
        {
            var help = RunTool(null, "help", "add-packages");
            var missingFeed = RunTool(null, "add-packages", "a.nipkg");

            foreach (var result in new[] { help, missingFeed })
            {
                Assert.Equal(1, result.ExitCode);
                Assert.Contains("Add the packages in a directory to a feed:", result.Error);
                // Each newline followed by two spaces becomes one space, so the example still
                // matches if the usage text wraps it onto an indented line.
                Assert.Contains("add-packages C:/Users/Default/Desktop/test.nipkg feedOne", result.Error.Replace(Environment.NewLine + "  ", " "));
            }

            Assert.Contains("A required value not bound to option name is missing.", missingFeed.Error);
        }

        [Fact]
        public void ClosedBrokerPortFailsWithinSeconds()
        {
            // Port 0 lets the system pick a free port. Stopping the listener right away leaves a
            // port that nothing listens on.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            string closedPort = ((IPEndPoint)listener.LocalEndpoint).Port.ToString();
            listener.Stop();

            var stopwatch = Stopwatch.StartNew();
            var result = RunTool(closedPort, "add-packages", WritePackage("a.nipkg"), "feedOne");

            Assert.Equal(1, result.ExitCode);
            Assert.Equal(NoBusError, result.Error.Trim());
            // The tool must give up on a refused connection within 5000 ms rather than wait out a
            // long timeout.
            Assert.InRange(stopwatch.ElapsedMilliseconds, 0, 5000);
        }

        [Fact]
        public void BrokerWithoutServiceManagerFails()
        {
            // No AMQP_PORT is set and no server is started, so nothing on the bus answers the
            // tool.
            var result = RunTool(null, "add-packages", WritePackage("a.nipkg"), "feedOne");

            Assert.Equal(1, result.ExitCode);
            Assert.Equal(NoBusError, result.Error.Trim());
        }

        /// <summary>
        /// With true, the server finishes each job and sends its job-complete broadcast before the
        /// reply. The tool must then cope with a broadcast that arrives ahead of the reply naming
        /// its job.
        /// </summary>
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void AddsOnePackageToFeedNamedInAnotherCase(bool jobsBeforeReplies)
        {
            StartServer(jobsBeforeReplies);
            string package = WritePackage("a.nipkg");

            // FEEDONE differs from feedOne only in case. The output is expected to show the
            // folder's own spelling.
            var result = RunTool(null, "add-packages", package, "FEEDONE");

            Assert.Equal(0, result.ExitCode);
            Assert.Contains("Adding packages to feedOne", result.Output);
            Assert.Equal(File.ReadAllBytes(package), File.ReadAllBytes(Path.Combine(FeedFolder, "a.nipkg")));
        }

        [Fact]
        public void AddsEveryPackageOfDirectory()
        {
            StartServer();
            Directory.CreateDirectory(Path.Combine(_folder, "packages"));
            foreach (string name in new[] { "a.nipkg", "b.deb", "c.ipk", "notes.txt" })
            {
                WritePackage(Path.Combine("packages", name));
            }

            var result = RunTool(null, "add-packages", Path.Combine(_folder, "packages"), "feedOne");

            Assert.Equal(0, result.ExitCode);
            // notes.txt also starts with the ar signature, yet only the .nipkg, .deb and .ipk
            // files are expected. Order() sorts the names because GetFiles gives no fixed order.
            Assert.Equal(new[] { "a.nipkg", "b.deb", "c.ipk" }, Array.ConvertAll(Directory.GetFiles(FeedFolder), Path.GetFileName).Order());
        }

        [Fact]
        public void UploadsLargePackageInChunks()
        {
            StartServer();
            // The file is 10 * 1024 * 1024 + 100 = 10485860 bytes. Comparing every byte checks
            // that the chunks were joined in order.
            string package = WritePackage("large.nipkg", (10 * 1024 * 1024) + 100);

            var result = RunTool(null, "add-packages", package, "feedOne");

            Assert.Equal(0, result.ExitCode);
            Assert.Equal(File.ReadAllBytes(package), File.ReadAllBytes(Path.Combine(FeedFolder, "large.nipkg")));
        }

        [Theory]
        [InlineData("a.nipkg", "noFeed", "Error: A feed with the name noFeed does not exist.")]
        [InlineData("notes.txt", "feedOne", "notes.txt is not a valid package. Packages must end in .nipkg, .ipk, or .deb.")]
        [InlineData("missing.nipkg", "feedOne", "Error: No file or directory found at ")]
        [InlineData("notAnArchive.nipkg", "feedOne", "Error: Unable to add notAnArchive.nipkg to the pool.\nThe file is not a package: it does not start with an ar archive's signature.")]
        public void ErrorPathsAddNothing(string fileName, string feedName, string expectedError)
        {
            StartServer();
            WritePackage("a.nipkg");
            WritePackage("notes.txt");
            // The name has a valid extension but the content lacks the ar signature, so the
            // server's pool job fails.
            File.WriteAllText(Path.Combine(_folder, "notAnArchive.nipkg"), "no archive");

            var result = RunTool(null, "add-packages", Path.Combine(_folder, fileName), feedName);

            Assert.Equal(1, result.ExitCode);
            Assert.Contains(expectedError, result.Error);
            // a.nipkg is written in every case, so the noFeed case also proves that nothing went
            // to feedOne.
            Assert.Empty(Directory.GetFiles(FeedFolder));
        }

        private static Process Start(string assembly, string amqpPort, params string[] args)
        {
            var startInfo = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
            startInfo.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, assembly));
            foreach (string arg in args)
            {
                startInfo.ArgumentList.Add(arg);
            }

            if (amqpPort != null)
            {
                // A null port leaves the inherited environment untouched.
                startInfo.Environment["AMQP_PORT"] = amqpPort;
            }

            return Process.Start(startInfo);
        }

        private static (int ExitCode, string Output, string Error) RunTool(string amqpPort, params string[] args)
        {
            using Process tool = Start("NationalInstruments.RepositoryTool.dll", amqpPort, args);
            // Both pipes are drained before the wait, so a full buffer on either one cannot stall
            // the child process.
            Task<string> output = tool.StandardOutput.ReadToEndAsync();
            Task<string> error = tool.StandardError.ReadToEndAsync();
            bool exited = tool.WaitForExit(60000);
            if (!exited)
            {
                // The tool is killed before the assertion fails, so a hung process does not
                // outlive the test.
                tool.Kill();
            }

            Assert.True(exited, "The tool did not finish within a minute.");
            return (tool.ExitCode, output.Result, error.Result);
        }

        private void StartServer(bool jobsBeforeReplies = false)
        {
            Directory.CreateDirectory(FeedFolder);
            // Without the flag, an empty argument is passed. The server only looks for
            // --jobs-before-replies, so it ignores the empty one.
            _server = Start("RepositoryServer.dll", null, Path.Combine(_folder, "data"), jobsBeforeReplies ? "--jobs-before-replies" : "");
            // The server prints this line only after registering its callbacks, so the tool never
            // runs before the server is listening.
            Assert.StartsWith("Serving", _server.StandardOutput.ReadLine());
        }

        /// <summary>
        /// Writes a file that starts as an ar archive does, followed by random bytes.
        /// </summary>
        private string WritePackage(string name, int size = 64)
        {
            var content = new byte[size];
            Random.Shared.NextBytes(content);
            "!<arch>\n"u8.CopyTo(content);
            string path = Path.Combine(_folder, name);
            File.WriteAllBytes(path, content);
            return path;
        }
    }
}
