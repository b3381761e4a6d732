/*
 * Builds an S3 client from the credentials, region and bucket carried by a start command, then
 * uploads named streams as S3 objects. InitializeConnection must run before UploadData; until then
 * the client is null and UploadData returns false, unless the disconnect setting is on, in which
 * case it reports success without sending. UploadData waits synchronously on UploadStreamAsync,
 * which puts one object and logs the outcome.
 */
using Amazon;
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Model;

namespace AnalyticsHelper
{
    internal class AWSConnection
    {
        public bool InitializeConnection(StartCommand oStartCommand)
        {
            m_ClientConfig = new()
            {
                RegionEndpoint = RegionEndpoint.GetBySystemName(oStartCommand.m_sRegionEndpoint)
            };

            m_sAccessKey = oStartCommand.m_sAccessID;
            m_sSecretKey = oStartCommand.m_sSecretKey;
            m_sBucketName = oStartCommand.m_sBucketName;

            // The bucket name is kept separately because the client itself carries no bucket; each
            // upload passes it in.
            m_S3Client = new(m_sAccessKey, m_sSecretKey, m_ClientConfig);
            return true;
        }
        public bool UploadData(string sObjectName, Stream oStream)
        {
            if (Settings.Instance.m_bDisconnectAWS)
                return true; // Return sucessful but actual don't do anything

            if (oStream is null) return false;
            if (m_S3Client is null) return false;

            // Blocks on the async upload; an S3 or network exception counts as a failed upload,
            // so the caller keeps the file for a later send.
            bool result = false;
            try
            {
                // Result wraps a failure in AggregateException, so the logged message is the
                // wrapper's message rather than the inner S3 error text.
                result = UploadStreamAsync(m_S3Client, m_sBucketName, sObjectName, oStream).Result;
            }
            catch (Exception ex)
            {
                Settings.Log(ex.Message);
            }
            if (!result)
            {
                Settings.Log("Failed to upload " + sObjectName + ".");
                return false;
            }

            return result;
        }

        public async Task<bool> UploadStreamAsync(IAmazonS3 client, string bucketName, string objectName, Stream stream)
        {
            // AutoCloseStream makes the SDK close the stream once the put finishes.
            var putRequest = new PutObjectRequest
            {
                BucketName = bucketName,
                Key = objectName,
                InputStream = stream,
                AutoCloseStream = true
            };

            Settings.Log("Sending Data...");

            var response = await client.PutObjectAsync(putRequest);
            stream.Dispose();

            Settings.Log("Data Sent.");

            // Only status 200 counts as success; any other status, even another 2xx, returns
            // false.
            if (response.HttpStatusCode != System.Net.HttpStatusCode.OK)
            {
                Settings.Log($"Could not upload {objectName} to {bucketName}.");
                return false;
            }
            else
            {
                Settings.Log($"Successfully uploaded {objectName} to {bucketName}.");
                return true;
            }
        }

        private string m_sAccessKey = "";
        private string m_sSecretKey = "";
        private string m_sBucketName = "";

        private AmazonS3Config? m_ClientConfig;
        private AmazonS3Client? m_S3Client;
    }
}
