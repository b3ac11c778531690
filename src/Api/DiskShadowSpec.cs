using System.Collections.Generic;
using VirtFsService.VirtualFs.DiskShadow;

namespace VirtFsService.Api
{
    /// <summary>
    /// Binding target for the disk shadow endpoints. GET returns copies with the secret fields
    /// blanked.
    /// </summary>
    public class DiskShadowSpec
    {
        #region Public Properties

        public string GoogleCredentialJson { get; set; }

        public string AzureCredential { get; set; }

        public string AzureEndpointSuffix { get; set; }

        public string AwsAccessKey { get; set; }

        public string AwsSecretKey { get; set; }

        public string AwsServiceUrl { get; set; }

        /// <summary>
        /// Must be above zero for cache info. It also appears in each block's cache key.
        /// </summary>
        public int BlockSizeBytes { get; set; }

        public string LocalPath { get; set; }

        /// <summary>
        /// Stays "s3" when the request body omits Kind.
        /// </summary>
        public string Kind { get; set; } = "s3";

        public string RemotePath { get; set; }

        public string BucketName { get; set; }

        public string AzureBlobContainerName { get; set; }

        public string Region { get; set; }

        /// <summary>
        /// List of backing specs if Kind is redundant.
        /// </summary>
        public List<DiskShadowSpec> BackingList { get; set; } = new List<DiskShadowSpec>();

        /// <summary>
        /// Gets or sets the last modified ticks.
        /// </summary>
        /// <value>
        /// The last modified ticks.
        /// </value>
        public long LastModifiedTicks { get; set; }

        /// <summary>
        /// Gets or sets the hash key.
        /// </summary>
        /// <value>
        /// The hash key.
        /// </value>
        public string HashKey { get; set; }

        /// <summary>
        /// Gets or sets the size of the remote file.
        /// </summary>
        /// <value>
        /// The size of the remote file.
        /// </value>
        public long RemoteSize { get; set; }

       #endregion Public Properties
    }
}
