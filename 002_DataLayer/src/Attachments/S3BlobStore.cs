using Amazon;
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Model;
using ServiceManager.Logging;
using System;
using System.IO;
using SaaS.Exceptions;
using SaaS.Shared.Extensions;
using System.Net;

namespace DataLayer.Attachments
{
    public static class S3BlobStore
    {
        /// <summary>
        /// Separates components in the path for keys
        /// </summary>
        public const string PathSeparator = "/";

        /// <summary>
        /// Upload a attachment
        /// </summary>
        /// <param name="tenantId">Tenant Id</param>
        /// <param name="accessKey">S3 accessKey</param>
        /// <param name="secretKey">S3 secretKey</param>
        /// <param name="region">S3 regionName</param>
        /// <param name="bucketName">S3 bucketName</param>
        /// <param name="keyName">keyName</param>
        /// <param name="contentType">MIME content type of the file</param>
        /// <param name="stream">The stream to upload</param>
        /// <param name="timeout">The timeout for the upload in milliseconds (not applied)</param>
        /// <returns></returns>
        public static bool UploadFile(string tenantId, string accessKey, string secretKey, string region, string bucketName, string keyName, string contentType, Stream stream, int timeout)
        {
            if (string.IsNullOrEmpty(accessKey) || string.IsNullOrEmpty(secretKey) || string.IsNullOrEmpty(region) || string.IsNullOrEmpty(bucketName))
            {
                LogIncompleS3Configuration(tenantId);
                return false;
            }
            else if (string.IsNullOrEmpty(keyName) || stream == null)
            {
                throw new ArgumentException();
            }

            if (string.IsNullOrEmpty(contentType))
                contentType = "application/octet-stream";

            var putObjectRequest = new PutObjectRequest()
            {
                BucketName = bucketName,
                Key = keyName,
                InputStream = stream,
                ContentType = contentType,
            };

            // A client can be shared by multiple threads to upload objects.
            using (var client = new AmazonS3Client(new BasicAWSCredentials(accessKey, secretKey), RegionEndpoint.GetBySystemName(region)))
            {
                try
                {
                    PutObjectResponse putObjectResponse = client.PutObjectAsync(putObjectRequest).Result;

                    return putObjectResponse.HttpStatusCode == HttpStatusCode.OK;
                }
                catch (Exception ex)
                {
                    LogS3Exception(tenantId, ex);
                    return false;
                }
            }
        }

        public static bool IsFileExists(string tenantId, string accessKey, string secretKey, string region, string bucketName, string keyName)
        {
            if (string.IsNullOrEmpty(accessKey) || string.IsNullOrEmpty(secretKey) || string.IsNullOrEmpty(region) || string.IsNullOrEmpty(bucketName))
            {
                LogIncompleS3Configuration(tenantId);
                return false;
            }

            // A client can be shared by multiple threads to upload objects.
            using (var client = new AmazonS3Client(new BasicAWSCredentials(accessKey, secretKey), RegionEndpoint.GetBySystemName(region)))
            {
                try
                {
                    GetObjectMetadataResponse getObjectMetadataResponse = client.GetObjectMetadataAsync(bucketName, keyName).Result;

                    return getObjectMetadataResponse != null;
                }
                catch (Exception ex)
                {
                    LogS3Exception(tenantId, ex);
                    return false;
                }
            }
        }

        /// <summary>
        /// Download an attachment to the specified stream.
        /// </summary>
        /// <param name="tenantId"></param>
        /// <param name="accessKey">S3 accessKey</param>
        /// <param name="secretKey">S3 secretKey</param>
        /// <param name="region">S3 regionName</param>
        /// <param name="bucketName">S3 bucketName</param>
        /// <param name="keyName">External key</param>
        /// <param name="streamHandler">Stream handler</param>
        /// <returns>True iff the object was retrieved.</returns>
        public static bool DownloadFile(string tenantId, string accessKey, string secretKey, string region, string bucketName, string keyName, Func<Stream, bool> streamHandler)
        {
            if (string.IsNullOrEmpty(accessKey) || string.IsNullOrEmpty(secretKey) || string.IsNullOrEmpty(region) || string.IsNullOrEmpty(bucketName))
            {
                LogIncompleS3Configuration(tenantId);
                return false;
            }
            else if (string.IsNullOrEmpty(keyName) || streamHandler == null)
            {
                throw new ArgumentException();
            }

            var getObjectRequest = new GetObjectRequest()
            {
                BucketName = bucketName,
                Key = keyName
            };

            // A client can be shared by multiple threads to download objects.
            using (var client = new AmazonS3Client(new BasicAWSCredentials(accessKey, secretKey), RegionEndpoint.GetBySystemName(region)))
            {
                try
                {
                    using (GetObjectResponse getObjectResponse = client.GetObjectAsync(getObjectRequest).Result)
                    {
                        if (getObjectResponse.HttpStatusCode == HttpStatusCode.OK)
                        {
                            using (Stream stream = getObjectResponse.ResponseStream)
                            {
                                return streamHandler(stream);
                            }
                        }

                        return false;
                    }
                }
                catch (Exception ex)
                {
                    LogS3Exception(tenantId, ex);
                    return false;
                }
            }
        }

        /// <summary>
        /// Download an attachment to the specified stream.
        /// </summary>
        /// <param name="tenantId">Tenant Id</param>
        /// <param name="accessKey">S3 accessKey</param>
        /// <param name="secretKey">S3 secretKey</param>
        /// <param name="region">S3 regionName</param>
        /// <param name="bucketName">S3 bucketName</param>
        /// <param name="keyName">External key</param>
        /// <param name="stream">Stream in which to receive the data</param>
        /// <returns>True iff the object was retrieved.</returns>
        public static bool DownloadFile(string tenantId, string accessKey, string secretKey, string region, string bucketName, string keyName, Stream stream)
        {
            return DownloadFile(tenantId, accessKey, secretKey, region, bucketName, keyName, new StreamHelper(stream).CopyFrom);
        }

        /// <summary>
        /// Delete an attachment
        /// </summary>
        /// <param name="tenantId">Tenant Id</param>
        /// <param name="accessKey">S3 accessKey</param>
        /// <param name="secretKey">S3 secretKey</param>
        /// <param name="region">S3 regionName</param>
        /// <param name="bucketName">S3 bucketName</param>
        /// <param name="keyName">External key</param>
        /// <returns></returns>
        public static bool DeleteFile(string tenantId, string accessKey, string secretKey, string region, string bucketName, string keyName)
        {
            if (string.IsNullOrEmpty(accessKey) || string.IsNullOrEmpty(secretKey) || string.IsNullOrEmpty(region) || string.IsNullOrEmpty(bucketName))
            {
                LogIncompleS3Configuration(tenantId);
                return false;
            }
            else if (string.IsNullOrEmpty(keyName))
            {
                throw new ArgumentException();
            }

            var deleteObjectRequest = new DeleteObjectRequest()
            {
                BucketName = bucketName,
                Key = keyName
            };

            // A client can be shared by multiple threads to delete objects.
            using (var client = new AmazonS3Client(new BasicAWSCredentials(accessKey, secretKey), RegionEndpoint.GetBySystemName(region)))
            {
                try
                {
                    DeleteObjectResponse deleteObjectResponse = client.DeleteObjectAsync(deleteObjectRequest).Result;

                    return deleteObjectResponse.HttpStatusCode == HttpStatusCode.OK || deleteObjectResponse.HttpStatusCode == HttpStatusCode.NoContent;
                }
                catch (Exception ex)
                {
                    LogS3Exception(tenantId, ex);
                    return false;
                }
            }
        }
        private static readonly LogAccess _logger = new LogAccess();

        private static void LogS3Exception(string tenantId, Exception ex)
        {
            string errorCode = "DAT-LYR-00001";
            if (StringComparer.OrdinalIgnoreCase.Compare("InvalidAccessKeyId", ex.GetErrorCode()) == 0 || StringComparer.OrdinalIgnoreCase.Compare("InvalidSecurity", ex.GetErrorCode()) == 0)
                errorCode = "DAT-LYR-00002";

            _logger.LogError(errorCode, SubSystemID.DATALAYER, LoggingContext.FromParameters(tenantId: tenantId),
               tenantId + ":" + ex.Message);
        }

        private static void LogIncompleS3Configuration(string tenantId)
        {
            _logger.LogError("DAT-LYR-00003", SubSystemID.DATALAYER, LoggingContext.FromParameters(tenantId: tenantId),
              "Incomplete S3 configuration for " + tenantId + ".");
        }

        private sealed class StreamHelper
        {
            public Stream Stream;

            public StreamHelper(Stream stream)
            {
                Stream = stream;
            }

            public bool CopyFrom(Stream source)
            {
                source.CopyTo(Stream);
                return true;
            }
        }
    }
}
