// Stand-in for the outside repository server: the service manager and the Repository service in one
// console program on the message bus, serving a data folder. Each folder under <data>/feeds is a
// feed; uploaded packages are kept in <data>/pool/<package id>/. Jobs run one at a time from a
// queue, each after its reply is sent, and each ends with its job-complete broadcast. Started with
// --jobs-before-replies, the server runs each job at once and sends its reply half a second after
// the job-complete broadcast.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.Repository.RepositoryMessages;
using NationalInstruments.Skyline.SkylineMessageLibrary.MessageObjects;
using NationalInstruments.Skyline.SkylineMessageLibrary.ServiceManagerMessages;

namespace NationalInstruments.Skyline.RepositoryServer
{
    public static class RepositoryServerProgram
    {
        private const int JobIntervalMsecs = 500;
        private static readonly byte[] ArArchiveSignature = Encoding.ASCII.GetBytes("!<arch>\n");

        private static readonly BlockingCollection<Action> _jobs = new BlockingCollection<Action>();
        private static readonly Dictionary<string, MemoryStream> _uploads = new Dictionary<string, MemoryStream>();
        private static Dictionary<string, string> _feedFolders;
        private static string _poolFolder;
        private static MessageService _service;
        private static bool _jobsBeforeReplies;

        public static void Main(string[] args)
        {
            _feedFolders = Directory.GetDirectories(Path.Combine(args[0], "feeds")).ToDictionary(folder => Guid.NewGuid().ToString());
            _jobsBeforeReplies = args.Contains("--jobs-before-replies");
            _poolFolder = Directory.CreateDirectory(Path.Combine(args[0], "pool")).FullName;
            _service = new MessageService(new MessageServiceBuilder("RepositoryServer") { ConnectionManager = new AmqpConnectionManager() });

            _service.RegisterCallback(typeof(SvcMgrGetServiceInfoSnapshotRequest), request => _service.PublishMessage(
                new SvcMgrGetServiceInfoSnapshotResponse { Services = { new ServiceInfo { Name = "Repository", ServiceState = ServiceState.Running } } },
                request));
            _service.RegisterCallback(typeof(RepositoryListFeedsRequest), request => _service.PublishMessage(
                new RepositoryListFeedsResponse { Feeds = _feedFolders.Select(feed => new FeedEntry { Id = feed.Key, FeedName = Path.GetFileName(feed.Value) }).ToList() },
                request));
            _service.RegisterCallback(typeof(RepositoryUploadPackageRequest), UploadPackage);
            _service.RegisterCallback(typeof(RepositoryAddPackageReferencesRequest), AddPackageReferences);
            Console.WriteLine("Serving " + args[0]);

            foreach (Action job in _jobs.GetConsumingEnumerable())
            {
                Thread.Sleep(JobIntervalMsecs);
                job();
            }
        }

        private static void UploadPackage(GenericMessage message)
        {
            var request = message.To<RepositoryUploadPackageRequest>();
            var response = new RepositoryUploadPackageResponse();
            string uploadId = request.UploadId;
            if (string.IsNullOrEmpty(uploadId))
            {
                uploadId = Guid.NewGuid().ToString();
                _uploads[uploadId] = new MemoryStream();
            }
            else if (!_uploads.ContainsKey(uploadId))
            {
                response.Error = new ErrorEntry { Message = "No upload with the id " + uploadId + " is in progress" };
                _service.PublishMessage(response, message);
                return;
            }

            MemoryStream upload = _uploads[uploadId];
            upload.Write(request.Chunk);
            if (request.IsNotLastChunk)
            {
                response.UploadId = uploadId;
                _service.PublishMessage(response, message);
                return;
            }

            _uploads.Remove(uploadId);
            response.JobId = Guid.NewGuid().ToString();
            ReplyAndRunJob(response, message, () => PoolPackage(response.JobId, request.FileName, upload.ToArray()));
        }

        private static void PoolPackage(string jobId, string fileName, byte[] package)
        {
            var job = new Job { Id = jobId };
            if (package.Take(ArArchiveSignature.Length).SequenceEqual(ArArchiveSignature))
            {
                job.Status = JobStatus.Success;
                job.ReturnType = JobReturnType.PackageId;
                job.ResourceId = Guid.NewGuid().ToString();
                string packageFolder = Directory.CreateDirectory(Path.Combine(_poolFolder, job.ResourceId)).FullName;
                File.WriteAllBytes(Path.Combine(packageFolder, Path.GetFileName(fileName)), package);
            }
            else
            {
                job.Error = new ErrorEntry
                {
                    Message = "Unable to add " + fileName + " to the pool",
                    InnerErrors = { new ErrorEntry { Message = "The file is not a package: it does not start with an ar archive's signature." } },
                };
            }

            _service.PublishMessage(new RepositoryPackageJobCompleteBroadcast { Job = job });
        }

        private static void AddPackageReferences(GenericMessage message)
        {
            var request = message.To<RepositoryAddPackageReferencesRequest>();
            var response = new RepositoryAddPackageReferencesResponse();
            if (!_feedFolders.TryGetValue(request.FeedId, out string feedFolder))
            {
                response.Error = new ErrorEntry { Message = "No feed has the id " + request.FeedId };
                _service.PublishMessage(response, message);
                return;
            }

            response.JobId = Guid.NewGuid().ToString();
            ReplyAndRunJob(response, message, () =>
            {
                foreach (string packageId in request.PackageIds)
                {
                    string package = Directory.GetFiles(Path.Combine(_poolFolder, packageId)).Single();
                    File.Copy(package, Path.Combine(feedFolder, Path.GetFileName(package)), true);
                }

                _service.PublishMessage(new RepositoryFeedJobCompleteBroadcast { Job = new Job { Id = response.JobId, Status = JobStatus.Success } });
            });
        }

        private static void ReplyAndRunJob(RepositoryResponse response, GenericMessage request, Action job)
        {
            if (_jobsBeforeReplies)
            {
                job();
                Thread.Sleep(JobIntervalMsecs);
                _service.PublishMessage(response, request);
                return;
            }

            _service.PublishMessage(response, request);
            _jobs.Add(job);
        }
    }
}
