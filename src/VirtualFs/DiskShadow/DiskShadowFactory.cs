/*
 * Turns a DiskShadowSpec into the matching IDiskShadow by its Kind string, compared
 * case-insensitively through ToLower, and passes the shared cache manager to each. A "composite"
 * spec is built recursively from its BackingList, so a backing may itself be composite.
 */
using System;
using System.Collections.Generic;
using Amazon.Runtime;
using VirtFsService.Api;
using VirtFsService.ErrorHandling;

namespace VirtFsService.VirtualFs.DiskShadow
{
    public class DiskShadowFactory
    {
        public static IDiskShadow CreateDiskShadow(IFileCacheManager cacheManager, DiskShadowSpec spec)
        {

            switch (spec.Kind.ToLower())
            {
                case "s3":
                    return new S3DiskShadow(cacheManager, new BasicAWSCredentials(spec.AwsAccessKey,
                        spec.AwsSecretKey), spec.LocalPath, spec.BucketName, spec.RemotePath, spec.Region);
                case "composite":
                    var backingList = new List<IDiskShadow>();
                    foreach (var backingSpec in spec.BackingList)
                    {
                        var shadow = CreateDiskShadow(cacheManager, backingSpec);
                        // An unknown kind yields null from the default branch. Inside a composite
                        // this becomes an exception naming the kind, while at the top level the
                        // caller receives null.
                        backingList.Add(shadow ?? throw new VirtFsException($"Unknown disk shadow kind: {backingSpec.Kind}."));
                    }
                    return new CompositeDiskShadow(spec.LocalPath, backingList);
                case "azureblob":
                    return new AzureBlobDiskShadow(cacheManager, spec.AzureCredential,
                        spec.AzureBlobContainerName, spec.LocalPath, spec.RemotePath);
                case "googlecloud":
                    // GoogleCredentialJson holds the credential JSON as Base64 of its UTF-8 bytes;
                    // it is decoded here before it reaches the constructor.
                    var decoded = System.Text.Encoding.UTF8.GetString(
                        Convert.FromBase64String(spec.GoogleCredentialJson));
                    return new GoogleCloudDiskShadow(cacheManager, decoded,
                        spec.LocalPath, spec.BucketName, spec.RemotePath);
                case "cifs":
                    return new CifsDiskShadow(cacheManager, spec.RemotePath, spec.LocalPath);
                default:
                    return null;
            }
        }
    }
}
