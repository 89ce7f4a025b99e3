using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommandLine;
using CommandLine.Text;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.Repository.RepositoryMessages;
using NationalInstruments.Skyline.SkylineMessageLibrary.MessageObjects;
using NationalInstruments.Skyline.SkylineMessageLibrary.ServiceManagerMessages;

namespace NationalInstruments.Skyline.RepositoryTool
{
    /// <summary>
    /// Command-line interface for adding packages to feeds of the repository.
    /// </summary>
    public static class RepositoryToolProgram
    {
        private const int ConnectionTimeoutMsecs = 1000;
        private const int JobSleepTimeMsecs = 500;

        // For chunking package uploads.
        private const int UploadChunkSize = 1024 * 1024 * 10; // 10 MB

        /// <summary>
        /// One AutoResetEvent is shared by every wait. Each Set wakes a single WaitOne and then
        /// resets, so waits for an upload job and then a feed job stay in sequence.
        /// </summary>
        private static AutoResetEvent _jobCompleteSignal;
        private static string _jobId;
        private static string _uploadedPackageId;
        /// <summary>
        /// Written by broadcast handlers on thread-pool threads, and by WaitForJobToComplete when it
        /// finds its job in _completedJobs.
        /// </summary>
        private static Job _completedJob;
        /// <summary>
        /// Every completed job by id, so a broadcast that comes before its job id is known is kept.
        /// </summary>
        private static readonly ConcurrentDictionary<string, Job> _completedJobs = new ConcurrentDictionary<string, Job>();

        public static void Main(string[] args)
        {
            // Must exist before any broadcast callback runs, because the handlers call Set on it.
            _jobCompleteSignal = new AutoResetEvent(false);

            // The hidden Dummy verb gives ParseArguments a second verb type, so add-packages is
            // parsed as a verb rather than as the only options type. The process exit code is
            // whatever MapResult returns: 1 for bad arguments.
            Environment.Exit(new Parser(settings => settings.HelpWriter = Console.Error)
                .ParseArguments<AddPackagesOptions, DummyOptions>(args)
                .MapResult(
                    // Valid commandline args
                    (AddPackagesOptions opts) => AddPackages(opts),
                    // Invalid commandline args
                    errs => 1));
        }

        /// <summary>
        /// Add one or more packages to a feed.
        /// </summary>
        /// <param name="options">The commandline options.</param>
        /// <returns>The exit code of the operation: 0 if everything is successful, non-zero if there was a problem.</returns>
        private static int AddPackages(AddPackagesOptions options)
        {
            MessageService service;
            int exitCode = GetMessageService(out service);
            if (exitCode != 0)
            {
                service?.Dispose();
                return exitCode;
            }

            // The service is disposed on every return path, including the early error returns
            // below.
            using (service)
            {
                FeedEntry feed;
                exitCode = GetFeed(service, options.FeedName, out feed);
                if (exitCode != 0)
                {
                    return exitCode;
                }

                var packagePaths = new List<string>();
                // The path is checked as a file first, then as a directory, so a single package
                // file never goes through the directory scan.
                if (File.Exists(options.PackagePath))
                {
                    if (!IsPackageFile(options.PackagePath))
                    {
                        Console.Error.WriteLine("Error: " + options.PackagePath + " is not a valid package. Packages must end in .nipkg, .ipk, or .deb.");
                        return 1;
                    }

                    packagePaths.Add(options.PackagePath);
                }
                else if (Directory.Exists(options.PackagePath))
                {
                    // A directory with no package files gives an empty list and exit code 0. The
                    // feed request is then sent with no package ids.
                    exitCode = GetPackagesInDirectory(options.PackagePath, out packagePaths);
                    if (exitCode != 0)
                    {
                        return exitCode;
                    }
                }
                else
                {
                    Console.Error.WriteLine("Error: No file or directory found at " + options.PackagePath + ".");
                    return 1;
                }

                // Resolves to the overload that takes the service, package paths and feed.
                return AddPackages(service, packagePaths, feed);
            }
        }

        /// <summary>
        /// Gets a feed.
        /// </summary>
        /// <param name="service">The message service to use for communications.</param>
        /// <param name="feedName">The name of the feed to get.</param>
        /// <param name="feed">The feed returned by the service.</param>
        /// <returns>The exit code of the operation: 0 if everything is successful, non-zero if there was a problem.</returns>
        private static int GetFeed(MessageService service, string feedName, out FeedEntry feed)
        {
            feed = null;

            var listFeedsRequest = new RepositoryListFeedsRequest(true);
            // The null-conditional operator turns a missing reply into null, which is reported as
            // the service not responding.
            var listFeedsResponse = service.PublishSynchronousMessage(listFeedsRequest)?.ToRepositoryListFeedsResponse();
            if (listFeedsResponse == null)
            {
                Console.Error.WriteLine("Error: The Repository service did not respond.");
                return 1;
            }

            // Feed names are matched case-insensitively, and the first match wins.
            feed = listFeedsResponse.Feeds.FirstOrDefault(t => t.FeedName.EqualsIgnoringCase(feedName));
            if (feed == null)
            {
                Console.Error.WriteLine("Error: A feed with the name " + feedName + " does not exist.");
                return 1;
            }

            return 0;
        }

        /// <summary>
        /// Adds packages to a feed.
        /// </summary>
        /// <param name="service">The message service to use for communications.</param>
        /// <param name="packagePaths">The packages to add to the feed.</param>
        /// <param name="feed">The feed to add the packages to.</param>
        /// <returns>The exit code of the operation: 0 if everything is successful, non-zero if there was a problem.</returns>
        private static int AddPackages(MessageService service, List<string> packagePaths, FeedEntry feed)
        {
            // Upload all the package files
            var uploadedPackageIds = new List<string>();
            // Packages upload one at a time, and the first failure stops the whole run. Packages
            // uploaded before it are not added to any feed.
            foreach (string packagePath in packagePaths)
            {
                string uploadedPackageId;
                int exitCode = UploadPackage(service, packagePath, out uploadedPackageId);
                if (exitCode != 0)
                {
                    return exitCode;
                }

                uploadedPackageIds.Add(uploadedPackageId);
            }

            Console.Write("Adding packages to " + feed.FeedName + "...");
            // All uploaded package ids go to the feed in one request, which is tracked as a single
            // job.
            var addPackageToFeedRequest = new RepositoryAddPackageReferencesRequest(feed.Id, uploadedPackageIds);
            var addPackageToFeedResponse = service.PublishSynchronousMessage(addPackageToFeedRequest)?.ToRepositoryAddPackageReferencesResponse();
            if (addPackageToFeedResponse == null)
            {
                Console.Error.WriteLine("Error: Repository service did not respond.");
                return 1;
            }

            if (addPackageToFeedResponse.HasError)
            {
                Console.Error.WriteLine(string.Format("Error: {0}", addPackageToFeedResponse.Error));
                return 1;
            }

            // This waits on the feed job. The signal and job id fields are reused from the upload
            // waits.
            return WaitForJobToComplete(addPackageToFeedResponse.JobId);
        }

        /// <summary>
        /// Uploads a package to the repository in chunks.
        /// </summary>
        /// <param name="service">The service to communicate with the repository.</param>
        /// <param name="packagePath">The path to the package to upload.</param>
        /// <param name="packageId">The Id of the uploaded package, if uploading was successful.</param>
        /// <returns>The exit code of the operation: 0 if everything is successful, non-zero if there was a problem.</returns>
        private static int UploadPackage(MessageService service, string packagePath, out string packageId)
        {
            packageId = null;

            try
            {
                using (FileStream packageStream = File.OpenRead(packagePath))
                {
                    // A single 10 MB buffer is reused for every read.
                    var dataChunk = new byte[UploadChunkSize];
                    bool isNotLastChunk = true;
                    // Empty on the first chunk, which tells the service to start a new upload.
                    string uploadId = string.Empty;

                    Console.Write("Uploading " + Path.GetFileName(packagePath) + " to the pool...");
                    while (isNotLastChunk)
                    {
                        int readBytes = packageStream.Read(dataChunk, 0, dataChunk.Length);
                        // A chunk shorter than the buffer marks the end of the file. A file whose
                        // size is an exact multiple of 10 MB ends with an extra zero-byte chunk,
                        // e.g. 20 MB sends 10 MB, 10 MB, then 0 bytes flagged as last.
                        isNotLastChunk = readBytes >= dataChunk.Length;
                        // The request carries a fresh array sized to the bytes read, so the final
                        // short chunk does not send stale data left in the reused buffer.
                        var uploadedChunk = new byte[readBytes];
                        Array.Copy(dataChunk, uploadedChunk, readBytes);

                        var uploadPackageRequest = new RepositoryUploadPackageRequest(true, Path.GetFileName(packagePath), uploadId, isNotLastChunk, uploadedChunk);
                        var uploadPackageResponse = service.PublishSynchronousMessage(uploadPackageRequest)?.ToRepositoryUploadPackageResponse();

                        Console.Write(".");
                        if (uploadPackageResponse == null)
                        {
                            Console.Error.WriteLine("Error: Repository service did not respond.");
                            return 1;
                        }

                        if (uploadPackageResponse.HasError)
                        {
                            Console.Error.WriteLine(string.Format("Error: {0}", uploadPackageResponse.Error));
                            return 1;
                        }

                        // The upload id comes back with the first chunk and is then sent with
                        // every later chunk. A single-chunk file never needs one, because the
                        // first chunk is also the last.
                        if (isNotLastChunk && string.IsNullOrEmpty(uploadId))
                        {
                            uploadId = uploadPackageResponse.UploadId;
                            if (string.IsNullOrEmpty(uploadId))
                            {
                                Console.Error.WriteLine("Error: Repository service failed to upload the package.");
                                return 1;
                            }
                        }

                        // All chunks have been uploaded, we need to wait for the job to finish confirming the database upload.
                        if (!isNotLastChunk)
                        {
                            string jobId = uploadPackageResponse.JobId;
                            if (string.IsNullOrEmpty(jobId))
                            {
                                Console.Error.WriteLine("Error: Repository service failed to upload the package.");
                                return 1;
                            }

                            int exitCode = WaitForJobToComplete(jobId);
                            if (exitCode != 0)
                            {
                                return exitCode;
                            }

                            // WaitForJobToComplete stores the package id in this static when the
                            // finished job returns a package id. That is why the wait has to come
                            // before this read.
                            packageId = _uploadedPackageId;
                            return 0;
                        }
                    }
                }
            }
            catch (FileNotFoundException)
            {
                Console.Error.WriteLine("Error: File " + packagePath + " not found.");
                return 1;
            }
            catch (DirectoryNotFoundException)
            {
                Console.Error.WriteLine("Error: Directory " + packagePath + " not found.");
                return 1;
            }
            catch (UnauthorizedAccessException)
            {
                Console.Error.WriteLine("Error: Access to " + packagePath + " was denied.");
                return 1;
            }
            catch (PathTooLongException)
            {
                Console.Error.WriteLine("Error: " + packagePath + " was too long of a path.");
                return 1;
            }
            catch (IOException e)
            {
                Console.Error.WriteLine("Error: Unexpected IO error while trying to access " + packagePath + ": " + e.Message);
                return 1;
            }

            // Reached only if the loop exits without returning. The last chunk always returns, so
            // this keeps every path returning a value.
            return 1;
        }

        /// <summary>
        /// Waits for a job to complete, either by being successful or by failing.
        ///
        /// This uses the jobs broadcast messages.
        /// </summary>
        /// <param name="jobId">The job id to wait for completion.</param>
        /// <returns>The exit code of the operation: 0 if everything is successful, non-zero if there was a problem.</returns>
        private static int WaitForJobToComplete(string jobId)
        {
            // The broadcast handlers set the signal for a job with this id. A broadcast that
            // arrived before this assignment is found in _completedJobs instead.
            _jobId = jobId;
            var signalled = false;
            while (!signalled)
            {
                Console.Write(".");
                // There is no overall timeout. The loop prints a progress dot every 500 ms until the
                // job's broadcast has come.
                _jobCompleteSignal.WaitOne(JobSleepTimeMsecs);
                signalled = _completedJobs.TryGetValue(jobId, out _completedJob);
            }

            Console.WriteLine();
            if (_completedJob.Status == JobStatus.Success)
            {
                if (_completedJob.ReturnType == JobReturnType.PackageId)
                {
                    _uploadedPackageId = _completedJob.ResourceId;
                }

                return 0;
            }

            if (_completedJob.Error != null)
            {
                Console.Error.WriteLine("Error: " + _completedJob.Error.Message + ".");
                if (_completedJob.Error.InnerErrors.Any())
                {
                    foreach (ErrorEntry innerError in _completedJob.Error.InnerErrors)
                    {
                        Console.Error.WriteLine(innerError.Message);
                    }
                }

                return 1;
            }

            Console.Error.WriteLine("Error: The job did not succeed.");
            return 1;
        }

        /// <summary>
        /// Gets a list of package files in a specified directory.
        /// </summary>
        /// <param name="directoryPath">The path to get packages from.</param>
        /// <param name="packagePaths">The package paths.</param>
        /// <returns>The exit code of the operation: 0 if everything is successful, non-zero if there was a problem.</returns>
        private static int GetPackagesInDirectory(string directoryPath, out List<string> packagePaths)
        {
            packagePaths = new List<string>();
            try
            {
                // Only the top level of the directory is searched, and only files with a package
                // extension are kept.
                foreach (string fileName in Directory.GetFiles(directoryPath).Where(IsPackageFile))
                {
                    packagePaths.Add(fileName);
                }
            }
            catch (DirectoryNotFoundException)
            {
                Console.Error.WriteLine("Error: Directory " + directoryPath + " not found.");
                return 1;
            }
            catch (UnauthorizedAccessException)
            {
                Console.Error.WriteLine("Error: Access to " + directoryPath + " was denied.");
                return 1;
            }
            catch (PathTooLongException)
            {
                Console.Error.WriteLine("Error: " + directoryPath + " was too long of a path.");
                return 1;
            }
            catch (IOException e)
            {
                Console.Error.WriteLine("Error: Unexpected IO error while trying to access " + directoryPath + ": " + e.Message);
                return 1;
            }

            return 0;
        }

        /// <summary>
        /// Handles a job complete broadcast for feed jobs.
        /// </summary>
        /// <param name="generic">The broadcast message.</param>
        private static void HandleFeedJobCompleteBroadcast(GenericMessage generic)
        {
            var jobComplete = generic.ToRepositoryFeedJobCompleteBroadcast();
            _completedJobs[jobComplete.Job.Id] = jobComplete.Job;
            if (jobComplete.Job.Id == _jobId)
            {
                _completedJob = jobComplete.Job;
                _jobCompleteSignal.Set();
            }
        }

        /// <summary>
        /// Handles a job complete broadcast for package jobs.
        /// </summary>
        /// <param name="generic">The broadcast message.</param>
        private static void HandlePackageJobCompleteBroadcast(GenericMessage generic)
        {
            var jobComplete = generic.ToRepositoryPackageJobCompleteBroadcast();
            _completedJobs[jobComplete.Job.Id] = jobComplete.Job;
            if (jobComplete.Job.Id == _jobId)
            {
                _completedJob = jobComplete.Job;
                _jobCompleteSignal.Set();
            }
        }

        /// <summary>
        /// Given a file name, this checks if it is a package file, based on the file extension.
        /// </summary>
        /// <param name="fileName">The file name to check.</param>
        /// <returns>True if the file name is a package.</returns>
        private static bool IsPackageFile(string fileName)
        {
            try
            {
                // GetExtension can throw ArgumentException for paths with invalid characters. That
                // case is treated as not being a package.
                string extension = Path.GetExtension(fileName);
                return extension.EqualsIgnoringCase(".nipkg") || extension.EqualsIgnoringCase(".deb") || extension.EqualsIgnoringCase(".ipk");
            }
            catch (ArgumentException)
            {
                return false;
            }
        }

        /// <summary>
        /// Gets a configured and ready message service object.
        /// </summary>
        /// <param name="service">Service is the output of this method.  It is the message service.</param>
        /// <returns>The exit code of the operation: 0 if everything is successful, non-zero if there was a problem.</returns>
        private static int GetMessageService(out MessageService service)
        {
            service = null;

            var messageServiceBuilder = new MessageServiceBuilder("RepositoryTool")
                                {
                                    ConnectionManager = new AmqpConnectionManager(),
                                };

            // The connection is checked before the MessageService is built, so an unreachable
            // broker fails within the 1 second timeout.
            int exitCode = VerifyAmqpConnection(messageServiceBuilder);
            if (exitCode != 0)
            {
                return exitCode;
            }

            service = new MessageService(messageServiceBuilder);

            // Register callbacks with our service object so they are broadcast to us.
            service.RegisterCallback(typeof(RepositoryFeedJobCompleteBroadcast), message =>
            {
                Task.Run(() => HandleFeedJobCompleteBroadcast(message));
            });
            service.RegisterCallback(typeof(RepositoryPackageJobCompleteBroadcast), message =>
            {
                Task.Run(() => HandlePackageJobCompleteBroadcast(message));
            });

            // Even if this check fails, the caller still gets the service object back, though it
            // only uses it on success.
            return VerifyRepositoryServiceOnline(service);
        }

        /// <summary>
        /// Verifies that an AMQP connection is open and the Service Manager is running.
        /// </summary>
        /// <param name="messageServiceBuilder">The message service builder with the AMQP connection.</param>
        /// <returns>The exit code of the operation: 0 if everything is successful, non-zero if there was a problem.</returns>
        private static int VerifyAmqpConnection(MessageServiceBuilder messageServiceBuilder)
        {
            try
            {
                // Attempt to make a new connection to AMQP
                // If the Service Manager is not running, this will fail eventually.
                messageServiceBuilder.ConnectionManager.OpenConnection(ConnectionTimeoutMsecs);
            }
            catch (SkylineException)
            {
                Console.Error.WriteLine("Error: Unable to connect to RabbitMQ, or Service Manager is not running.");
                return 1;
            }

            return 0;
        }

        /// <summary>
        /// Verifies that the Repository service is online by requesting the service status information.
        /// </summary>
        /// <param name="service">The message service to use for communications.</param>
        /// <returns>The exit code of the operation: 0 if everything is successful, non-zero if there was a problem.</returns>
        private static int VerifyRepositoryServiceOnline(MessageService service)
        {
            var snapshotRequest = new SvcMgrGetServiceInfoSnapshotRequest();
            SvcMgrGetServiceInfoSnapshotResponse snapshotResponse = service.PublishSynchronousMessage(snapshotRequest, ConnectionTimeoutMsecs)
                ?.ToSvcMgrGetServiceInfoSnapshotResponse();

            if (snapshotResponse == null)
            {
                Console.Error.WriteLine("Error: Unable to connect to RabbitMQ, or Service Manager is not running.");
                return 1;
            }

            // Verify that the repository service is running.
            if (!snapshotResponse.Services.Any(t => t.Name == "Repository" && t.ServiceState == ServiceState.Running))
            {
                Console.Error.WriteLine("Error: The Repository service is not running.");
                return 1;
            }

            return 0;
        }

        public abstract class Options
        {
            [Usage(ApplicationAlias = "NationalInstruments.RepositoryTool.exe")]
            public static IEnumerable<Example> Examples
            {
                get
                {
                    // The escaped quotes show in the help output how to quote a feed name that
                    // contains spaces.
                    yield return new Example("Add the packages in a directory to a feed", new AddPackagesOptions { PackagePath = "C:/Users/Default/Desktop", FeedName = "\"My Feed\"" });
                    yield return new Example("Add one package to a feed", new AddPackagesOptions { PackagePath = "C:/Users/Default/Desktop/test.nipkg", FeedName = "feedOne" });
                }
            }
        }

        [Verb("add-packages", HelpText = "Add one or more packages to a feed.")]
        public class AddPackagesOptions : Options
        {
            [Value(0, MetaName = "packagePath", HelpText = "Either a path to a directory containing package files, or a path to a package file." +
                                                               "If the path contains spaces, surround it with quotes.", Required = true)]
            public string PackagePath { get; set; }

            [Value(1, MetaName = "feedName", HelpText = "The name of the feed to add the packages to. If a feed name contains spaces, surround it with quotes.", Required = true)]
            public string FeedName { get; set; }
        }

        /// <summary>
        /// Hidden from help output. It exists only so the parser treats add-packages as a verb.
        /// </summary>
        [Verb("Dummy", Hidden = true)]
        public class DummyOptions
        {
        }
    }
}
