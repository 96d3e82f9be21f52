/*
 * Stores, fetches and deletes tenant attachments as block blobs in an Azure storage container.
 * Each public method takes the account name, access key and container name on every call. Each one
 * first checks that configuration: a missing value is logged for the tenant and returns false,
 * while a missing attachment id, stream or handler throws ArgumentException. Each call then builds
 * a new client from an https connection string, lowercases the attachment id to get the blob name,
 * and blocks on the async storage call. Storage exceptions are caught, logged with the tenant id
 * and returned as false.
 */
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Blob;
using ServiceManager.Logging;
using System;
using System.IO;
using SaaS.Exceptions;

namespace DataLayer.Attachments
{
    public static class AzureBlobStore
    {
        /// <summary>
        /// Upload a attachment
        /// </summary>
        /// <param name="tenantId"></param>
        /// <param name="accessKey">Azure accessKey</param>
        /// <param name="storageAccount">Azure storage account name</param>
        /// <param name="containerName">Azure conertainer name</param>
        /// <param name="attachmentId">Attachment id</param>
        /// <param name="stream">The stream to upload</param>
        /// <returns></returns>
        public static bool UploadFile(string tenantId, string accessKey, string storageAccount, string containerName, string attachmentId, Stream stream)
        {
            // Incomplete configuration is reported through the return value, not an exception, so
            // callers must check the bool.
            if (string.IsNullOrEmpty(accessKey) || string.IsNullOrEmpty(storageAccount) || string.IsNullOrEmpty(containerName))
            {
                LogIncompleAzureBlobConfiguration(tenantId);
                return false;
            }
            else if (string.IsNullOrEmpty(attachmentId) || stream == null)
            {
                // This throw sits before the try block, so it is neither logged nor turned into
                // false; it reaches the caller.
                throw new ArgumentException();
            }
            try
            {
                CloudBlobClient blobClient = CloudStorageAccount.Parse(GenerateStorageAccountConnectionString(storageAccount, accessKey)).CreateCloudBlobClient();
                // Getting a container reference does not contact the service; the calls below do.
                CloudBlobContainer container = blobClient.GetContainerReference(containerName);

                //If not exist
                if (container.CreateIfNotExistsAsync().GetAwaiter().GetResult())
                {
                    //Set up permissions.
                    container.SetPermissionsAsync(new BlobContainerPermissions() { PublicAccess = BlobContainerPublicAccessType.Off }).GetAwaiter().GetResult();
                }

                // Lowercasing makes "Doc1" and "doc1" the same blob; DeleteFile and DownloadFile
                // lowercase too, so all three methods agree on the blob name.
                CloudBlockBlob blob = container.GetBlockBlobReference(attachmentId.ToLower());

                // The stream position is not reset here, so the upload reads from wherever the
                // caller left it.
                blob.UploadFromStreamAsync(stream).GetAwaiter().GetResult();

                return true;
            }
            catch (Exception ex)
            {
                // Any storage failure, including a bad key or an unreachable account, ends here
                // and is logged under code DAT-LYR-00001.
                LogAzureBlobException(tenantId, ex);
                return false;
            }
        }

        /// <summary>
        /// Download an attachment
        /// </summary>
        /// <param name="tenantId"></param>
        /// <param name="accessKey">Azure accessKey</param>
        /// <param name="storageAccount">Azure storage account name</param>
        /// <param name="containerName">Azure conertainer name</param>
        /// <param name="attachmentId">Attachment id</param>
        /// <param name="stream">The stream to receive the contents</param>
        /// <returns></returns>
        public static bool DownloadFile(string tenantId, string accessKey, string storageAccount, string containerName, string attachmentId, Stream stream)
        {
            // StreamHelper.CopyFrom copies the downloaded data into the caller's stream and always
            // returns true, so false can only come from configuration or download failure.
            return DownloadFile(tenantId, accessKey, storageAccount, containerName, attachmentId,
                new StreamHelper(stream).CopyFrom);
        }

        /// <summary>
        /// Delete an attachment
        /// </summary>
        /// <param name="tenantId"></param>
        /// <param name="accessKey">Azure accessKey</param>
        /// <param name="storageAccount">Azure storage account name</param>
        /// <param name="containerName">Azure conertainer name</param>
        /// <param name="attachmentId">Attachment id</param>
        /// <returns></returns>
        public static bool DeleteFile(string tenantId, string accessKey, string storageAccount, string containerName, string attachmentId)
        {
            if (string.IsNullOrEmpty(accessKey) || string.IsNullOrEmpty(storageAccount) || string.IsNullOrEmpty(containerName))
            {
                LogIncompleAzureBlobConfiguration(tenantId);
                return false;
            }
            else if (string.IsNullOrEmpty(attachmentId))
            {
                throw new ArgumentException();
            }
            try
            {
                CloudBlobClient blobClient = CloudStorageAccount.Parse(GenerateStorageAccountConnectionString(storageAccount, accessKey)).CreateCloudBlobClient();
                CloudBlobContainer container = blobClient.GetContainerReference(containerName);

                // No container is created on delete, unlike in UploadFile.
                CloudBlockBlob blob = container.GetBlockBlobReference(attachmentId.ToLower());

                // DeleteAsync throws when the blob does not exist, so deleting a missing
                // attachment is logged and returns false.
                blob.DeleteAsync().GetAwaiter().GetResult();
                return true;
            }
            catch (Exception ex)
            {
                LogAzureBlobException(tenantId, ex);
                return false;
            }
        }

        /// <summary>
        /// Download an attachment
        /// </summary>
        /// <param name="tenantId"></param>
        /// <param name="accessKey">Azure accessKey</param>
        /// <param name="storageAccount">Azure storage account name</param>
        /// <param name="containerName">Azure conertainer name</param>
        /// <param name="attachmentId">Attachment id</param>
        /// <param name="streamHandler">Callback function to pass the stream</param>
        /// <returns></returns>
        public static bool DownloadFile(string tenantId, string accessKey, string storageAccount, string containerName, string attachmentId, Func<Stream, bool> streamHandler)
        {
            if (string.IsNullOrEmpty(accessKey) || string.IsNullOrEmpty(storageAccount) || string.IsNullOrEmpty(containerName))
            {
                LogIncompleAzureBlobConfiguration(tenantId);
                return false;
            }
            else if (string.IsNullOrEmpty(attachmentId) || streamHandler == null)
            {
                throw new ArgumentException();
            }
            try
            {
                CloudBlobClient blobClient = CloudStorageAccount.Parse(GenerateStorageAccountConnectionString(storageAccount, accessKey)).CreateCloudBlobClient();
                CloudBlobContainer container = blobClient.GetContainerReference(containerName);

                CloudBlockBlob blob = container.GetBlockBlobReference(attachmentId.ToLower());
                // The whole blob is buffered in memory before the handler runs, and the buffer is
                // disposed when the handler returns, so the handler must not keep the stream.
                using (MemoryStream stream = new MemoryStream())
                {
                    blob.DownloadToStreamAsync(stream).GetAwaiter().GetResult();
                    // The download leaves the position at the end; without rewinding, the handler
                    // would read zero bytes.
                    stream.Position = 0;
                    // The handler's result becomes the method's result, and an exception thrown by
                    // the handler is caught below and returns false.
                    return streamHandler(stream);
                }
                
            }
            catch (Exception ex)
            {
                LogAzureBlobException(tenantId, ex);
                return false;
            }
        }

        /// <summary>
        /// One logger instance is shared by every call of this static class.
        /// </summary>
        private static readonly LogAccess _logger = new LogAccess();

        private static void LogIncompleAzureBlobConfiguration(string tenantId)
        {
            _logger.LogError("DAT-LYR-00003", SubSystemID.DATALAYER, LoggingContext.FromParameters(tenantId: tenantId),
              "Incomplete Azure configuration for " + tenantId + ".");
        }

        private static string GenerateStorageAccountConnectionString(string storageAccount, string accessKey)
        {
            // For account "store1" and key K this yields
            // "DefaultEndpointsProtocol=https;AccountName=store1;AccountKey=K;EndpointSuffix=core.windows.net".
            return "DefaultEndpointsProtocol=https;AccountName=" + storageAccount + ";AccountKey=" + accessKey + ";EndpointSuffix=core.windows.net";
        }

        private static void LogAzureBlobException(string tenantId, Exception ex)
        {
            string errorCode = "DAT-LYR-00001";
            // The message has the form "tenantId:exception message".
            _logger.LogError(errorCode, SubSystemID.DATALAYER, LoggingContext.FromParameters(tenantId: tenantId),
               tenantId + ":" + ex.Message);
        }

        /// <summary>
        /// Simple stream handler.
        /// </summary>
        private sealed class StreamHelper
        {
            public Stream Stream;

            public StreamHelper(Stream stream)
            {
                Stream = stream;
            }

            public bool CopyFrom(Stream source)
            {
                // The source is rewound before copying, so the copy is complete even if the source
                // was read earlier. The target is not rewound, so the caller must reset it before
                // reading it back.
                source.Position = 0;
                source.CopyTo(Stream);
                return true;
            }
        }
    }
}
