// Stand-in for the outside message library: the messages of the Repository service and the
// service manager, with only the members that the repository tool and the server stand-in use.
// Each is carried on the bus as JSON.
using System.Collections.Generic;
using NationalInstruments.Skyline.SkylineMessageLibrary.MessageObjects;

namespace NationalInstruments.Skyline.SkylineMessageLibrary.MessageObjects
{
    public class ErrorEntry
    {
        public string Message { get; set; }

        public List<ErrorEntry> InnerErrors { get; set; } = new List<ErrorEntry>();

        public override string ToString()
        {
            return Message;
        }
    }
}

namespace NationalInstruments.Skyline.SkylineMessageLibrary.ServiceManagerMessages
{
    public enum ServiceState
    {
        Stopped,
        Running,
    }

    public class ServiceInfo
    {
        public string Name { get; set; }

        public ServiceState ServiceState { get; set; }
    }

    public class SvcMgrGetServiceInfoSnapshotRequest
    {
    }

    public class SvcMgrGetServiceInfoSnapshotResponse
    {
        public List<ServiceInfo> Services { get; set; } = new List<ServiceInfo>();
    }
}

namespace NationalInstruments.Skyline.Repository.RepositoryMessages
{
    public enum JobStatus
    {
        Failed,
        Success,
    }

    public enum JobReturnType
    {
        None,
        PackageId,
    }

    public class Job
    {
        public string Id { get; set; }

        public JobStatus Status { get; set; }

        public JobReturnType ReturnType { get; set; }

        public string ResourceId { get; set; }

        public ErrorEntry Error { get; set; }
    }

    public class FeedEntry
    {
        public string Id { get; set; }

        public string FeedName { get; set; }
    }

    /// <summary>
    /// A reply that may carry an error in place of its result.
    /// </summary>
    public abstract class RepositoryResponse
    {
        public ErrorEntry Error { get; set; }

        public bool HasError => Error != null;
    }

    public class RepositoryListFeedsRequest
    {
        public RepositoryListFeedsRequest()
        {
        }

        /// <param name="systemRequest">Passed as true by the tool; the stand-in server has no use for it.</param>
        public RepositoryListFeedsRequest(bool systemRequest)
        {
        }
    }

    public class RepositoryListFeedsResponse
    {
        public List<FeedEntry> Feeds { get; set; } = new List<FeedEntry>();
    }

    public class RepositoryUploadPackageRequest
    {
        public RepositoryUploadPackageRequest()
        {
        }

        /// <param name="systemRequest">Passed as true by the tool; the stand-in server has no use for it.</param>
        /// <param name="fileName">The package's file name.</param>
        /// <param name="uploadId">Empty on the first chunk; then the id that the first reply gave.</param>
        /// <param name="isNotLastChunk">False on the last chunk, which may hold zero bytes.</param>
        /// <param name="chunk">The bytes of this chunk.</param>
        public RepositoryUploadPackageRequest(bool systemRequest, string fileName, string uploadId, bool isNotLastChunk, byte[] chunk)
        {
            FileName = fileName;
            UploadId = uploadId;
            IsNotLastChunk = isNotLastChunk;
            Chunk = chunk;
        }

        public string FileName { get; set; }

        public string UploadId { get; set; }

        public bool IsNotLastChunk { get; set; }

        public byte[] Chunk { get; set; }
    }

    public class RepositoryUploadPackageResponse : RepositoryResponse
    {
        public string UploadId { get; set; }

        public string JobId { get; set; }
    }

    public class RepositoryAddPackageReferencesRequest
    {
        public RepositoryAddPackageReferencesRequest()
        {
        }

        public RepositoryAddPackageReferencesRequest(string feedId, List<string> packageIds)
        {
            FeedId = feedId;
            PackageIds = packageIds;
        }

        public string FeedId { get; set; }

        public List<string> PackageIds { get; set; }
    }

    public class RepositoryAddPackageReferencesResponse : RepositoryResponse
    {
        public string JobId { get; set; }
    }

    public class RepositoryPackageJobCompleteBroadcast
    {
        public Job Job { get; set; }
    }

    public class RepositoryFeedJobCompleteBroadcast
    {
        public Job Job { get; set; }
    }
}
