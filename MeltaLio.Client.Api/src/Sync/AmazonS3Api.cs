using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Model;

namespace MeltaLio.Client.Api.Sync
{
    /// <summary>
    /// Client for the S3-compatible storage the server names in its S3 requests. Bucket and keys
    /// are chosen by the server. Uploads go as plain PUTs (no aws-chunked encoding, no trailing
    /// checksums), which every S3-compatible endpoint accepts. Errors come back as text in the
    /// out parameter, never as exceptions, except from the stream of GetUploadFileStream.
    /// </summary>
    public class AmazonS3Api
    {
        private readonly AmazonS3Client gClient;
        private readonly AmazonS3Config gConfig;

        /// <param name="serviceUrl">Endpoint URL; without a scheme, useHttp picks http or https.
        /// Empty means the AWS endpoint of regionEndPoint.</param>
        /// <param name="regionEndPoint">Region name used for signing (and for the AWS endpoint).</param>
        public AmazonS3Api(string serviceUrl, string accessKey, string secretKey, string regionEndPoint, bool useHttp, bool forcePathStyle)
        {
            gConfig = new AmazonS3Config
            {
                ForcePathStyle = forcePathStyle,
                UseHttp = useHttp,
                RequestChecksumCalculation = RequestChecksumCalculation.WHEN_REQUIRED,
                ResponseChecksumValidation = ResponseChecksumValidation.WHEN_REQUIRED
            };
            if (string.IsNullOrEmpty(serviceUrl))
            {
                gConfig.RegionEndpoint = Amazon.RegionEndpoint.GetBySystemName(regionEndPoint);
            }
            else
            {
                if (serviceUrl.IndexOf("://", StringComparison.Ordinal) < 0)
                    serviceUrl = (useHttp ? "http://" : "https://") + serviceUrl;
                gConfig.ServiceURL = serviceUrl;
                if (!string.IsNullOrEmpty(regionEndPoint))
                    gConfig.AuthenticationRegion = regionEndPoint;
            }
            gClient = new AmazonS3Client(new BasicAWSCredentials(accessKey, secretKey), gConfig);
        }

        /// <summary>
        /// True when the bucket exists or was created.
        /// </summary>
        public bool CreateBucket(string bucket, out string error)
        {
            error = string.Empty;
            try
            {
                try
                {
                    gClient.ListObjects(new ListObjectsRequest { BucketName = bucket, MaxKeys = 1 });
                    return true;
                }
                catch (AmazonS3Exception ex) when (ex.ErrorCode == "NoSuchBucket")
                {
                }
                gClient.PutBucket(new PutBucketRequest { BucketName = bucket, UseClientRegion = true });
                return true;
            }
            catch (AmazonS3Exception ex) when (ex.ErrorCode == "BucketAlreadyOwnedByYou")
            {
                return true;
            }
            catch (Exception ex)
            {
                error = errorText(ex);
                return false;
            }
        }

        /// <summary>
        /// Why the endpoint's TLS certificate is not trusted, read from a TLS handshake with it.
        /// Empty when the handshake finds nothing wrong.
        /// </summary>
        public string GetCreateBucketErrorMsg(string bucket)
        {
            try
            {
                Uri uri = new Uri(gConfig.ServiceURL ?? gConfig.DetermineServiceURL());
                string host = gConfig.ForcePathStyle ? uri.Host : bucket + "." + uri.Host;
                string reason = string.Empty;
                using (var tcp = new TcpClient(uri.Host, uri.Port))
                using (var ssl = new SslStream(tcp.GetStream(), false, (sender, cert, chain, errors) =>
                {
                    if (errors != SslPolicyErrors.None)
                    {
                        reason = string.Format("certificate of {0} not trusted ({1})", host, errors);
                        if (chain != null)
                            foreach (X509ChainStatus status in chain.ChainStatus)
                                reason += "; " + status.StatusInformation.Trim();
                        if (cert != null)
                            reason += string.Format("; subject: {0}, issuer: {1}, valid until: {2}", cert.Subject, cert.Issuer, cert.GetExpirationDateString());
                    }
                    return true;
                }))
                {
                    ssl.AuthenticateAsClient(host);
                }
                return reason;
            }
            catch (Exception ex)
            {
                return errorText(ex);
            }
        }

        /// <summary>
        /// Uploads the stream from its start as the object key; meta goes with it as object metadata.
        /// </summary>
        public bool UploadFile(Stream src, string bucket, string key, Dictionary<string, string> meta, out string error)
        {
            return putObject(src, bucket, key, meta, out error);
        }

        /// <summary>
        /// A stream to write the object's content into. Disposing it uploads the content and
        /// throws when the upload fails.
        /// </summary>
        public Stream GetUploadFileStream(string bucket, string key, Dictionary<string, string> meta, out string error)
        {
            error = string.Empty;
            try
            {
                return new UploadStream(this, bucket, key, meta);
            }
            catch (Exception ex)
            {
                error = errorText(ex);
                return null;
            }
        }

        /// <summary>
        /// Uploads up to chunkSize bytes of src from position as the object key, read in pieces of
        /// bufferSize. The bytes are also fed to wholeFileMd5 (the caller finalises it). Returns the
        /// chunk's MD5 as upper-case hex in chunkChecksum and leaves src just after the chunk.
        /// </summary>
        public bool UploadFileChunk(Stream src, string bucket, string key, long position, long chunkSize, int bufferSize, MD5 wholeFileMd5, Dictionary<string, string> meta, out string chunkChecksum, out string error)
        {
            chunkChecksum = string.Empty;
            error = string.Empty;
            try
            {
                src.Position = position;
                long left = Math.Min(chunkSize, src.Length - position);
                using (var chunk = new MemoryStream((int)Math.Max(left, 0)))
                using (var chunkMd5 = MD5.Create())
                {
                    byte[] buffer = new byte[bufferSize];
                    while (left > 0)
                    {
                        int n = src.Read(buffer, 0, (int)Math.Min(buffer.Length, left));
                        if (n <= 0)
                            break;
                        wholeFileMd5.TransformBlock(buffer, 0, n, null, 0);
                        chunkMd5.TransformBlock(buffer, 0, n, null, 0);
                        chunk.Write(buffer, 0, n);
                        left -= n;
                    }
                    chunkMd5.TransformFinalBlock(new byte[0], 0, 0);
                    chunk.Position = 0;
                    if (!putObject(chunk, bucket, key, meta, out error))
                        return false;
                    chunkChecksum = BitConverter.ToString(chunkMd5.Hash).Replace("-", string.Empty);
                    return true;
                }
            }
            catch (Exception ex)
            {
                error = errorText(ex);
                return false;
            }
        }

        /// <summary>
        /// Server-side copy of an object.
        /// </summary>
        public bool CopyFile(string srcBucket, string srcKey, string dstBucket, string dstKey, out string error)
        {
            error = string.Empty;
            try
            {
                gClient.CopyObject(new CopyObjectRequest { SourceBucket = srcBucket, SourceKey = srcKey, DestinationBucket = dstBucket, DestinationKey = dstKey });
                return true;
            }
            catch (Exception ex)
            {
                error = errorText(ex);
                return false;
            }
        }

        public bool DeleteFile(string bucket, string key, out string error)
        {
            error = string.Empty;
            try
            {
                gClient.DeleteObject(new DeleteObjectRequest { BucketName = bucket, Key = key });
                return true;
            }
            catch (Exception ex)
            {
                error = errorText(ex);
                return false;
            }
        }

        /// <summary>
        /// True when the object can be found; any error reads as not found.
        /// </summary>
        public bool FileExist(string bucket, string key)
        {
            try
            {
                gClient.GetObjectMetadata(new GetObjectMetadataRequest { BucketName = bucket, Key = key });
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Writes the object into dst at its current position. The encryption entries are the
        /// ones the upload stored as metadata; nothing is done with them here.
        /// </summary>
        public bool DownloadFile(Stream dst, string bucket, string key, Dictionary<string, string> enc, out string error)
        {
            error = string.Empty;
            try
            {
                using (GetObjectResponse response = gClient.GetObject(new GetObjectRequest { BucketName = bucket, Key = key }))
                {
                    response.ResponseStream.CopyTo(dst);
                }
                return true;
            }
            catch (Exception ex)
            {
                error = errorText(ex);
                return false;
            }
        }

        /// <summary>
        /// The object's content as a readable stream; disposing it ends the download.
        /// </summary>
        public Stream GetDownloadFileStream(string bucket, string key, Dictionary<string, string> enc, out string error)
        {
            error = string.Empty;
            try
            {
                return gClient.GetObject(new GetObjectRequest { BucketName = bucket, Key = key }).ResponseStream;
            }
            catch (Exception ex)
            {
                error = errorText(ex);
                return null;
            }
        }

        /// <summary>
        /// Writes the chunk objects into dst one after the other, in the order of the map (key ->
        /// expected MD5 hex). Each chunk's MD5 is checked, and at the end the MD5 of everything
        /// written against fileMd5 (when one is given).
        /// </summary>
        public bool DownloadFileFromChunks(Stream dst, string bucket, Dictionary<string, string> chunkKeyToMd5, int bufferSize, string fileMd5, Dictionary<string, string> enc, out string error)
        {
            error = string.Empty;
            try
            {
                byte[] buffer = new byte[bufferSize];
                using (var fileHash = MD5.Create())
                {
                    foreach (KeyValuePair<string, string> chunk in chunkKeyToMd5)
                    {
                        using (var chunkHash = MD5.Create())
                        using (GetObjectResponse response = gClient.GetObject(new GetObjectRequest { BucketName = bucket, Key = chunk.Key }))
                        {
                            int n;
                            while ((n = response.ResponseStream.Read(buffer, 0, buffer.Length)) > 0)
                            {
                                chunkHash.TransformBlock(buffer, 0, n, null, 0);
                                fileHash.TransformBlock(buffer, 0, n, null, 0);
                                dst.Write(buffer, 0, n);
                            }
                            chunkHash.TransformFinalBlock(new byte[0], 0, 0);
                            string md5 = BitConverter.ToString(chunkHash.Hash).Replace("-", string.Empty);
                            if (!string.Equals(md5, chunk.Value, StringComparison.OrdinalIgnoreCase))
                            {
                                error = string.Format("Checksum of chunk {0} didn't match. Expected: {1}, Actual: {2}", chunk.Key, chunk.Value, md5);
                                return false;
                            }
                        }
                    }
                    fileHash.TransformFinalBlock(new byte[0], 0, 0);
                    string total = BitConverter.ToString(fileHash.Hash).Replace("-", string.Empty);
                    if (!string.IsNullOrEmpty(fileMd5) && !string.Equals(total, fileMd5, StringComparison.OrdinalIgnoreCase))
                    {
                        error = string.Format("File checksum didn't match. Expected: {0}, Actual: {1}", fileMd5, total);
                        return false;
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                error = errorText(ex);
                return false;
            }
        }

        private bool putObject(Stream src, string bucket, string key, Dictionary<string, string> meta, out string error)
        {
            error = string.Empty;
            try
            {
                var request = new PutObjectRequest
                {
                    BucketName = bucket,
                    Key = key,
                    InputStream = src,
                    AutoCloseStream = false,
                    UseChunkEncoding = false
                };
                if (meta != null)
                    foreach (KeyValuePair<string, string> pair in meta)
                        request.Metadata.Add(pair.Key, pair.Value);
                gClient.PutObject(request);
                return true;
            }
            catch (Exception ex)
            {
                error = errorText(ex);
                return false;
            }
        }

        /// <summary>
        /// The messages of the exception and its inner ones; a WebException adds its status (for
        /// example TrustFailure), which callers look for.
        /// </summary>
        private static string errorText(Exception ex)
        {
            string text = ex.Message;
            for (Exception inner = ex.InnerException; inner != null; inner = inner.InnerException)
                text += " " + inner.Message;
            for (Exception e = ex; e != null; e = e.InnerException)
                if (e is WebException)
                    text += " (" + ((WebException)e).Status + ")";
            return text;
        }

        /// <summary>
        /// Collects what is written in a temp file and uploads it on Dispose.
        /// </summary>
        private class UploadStream : FileStream
        {
            private readonly AmazonS3Api gApi;
            private readonly string gBucket;
            private readonly string gKey;
            private readonly Dictionary<string, string> gMeta;
            private bool gDone;

            public UploadStream(AmazonS3Api api, string bucket, string key, Dictionary<string, string> meta)
                : base(Path.GetTempFileName(), FileMode.Create, FileAccess.ReadWrite, FileShare.None, 4096, FileOptions.DeleteOnClose)
            {
                gApi = api;
                gBucket = bucket;
                gKey = key;
                gMeta = meta;
            }

            protected override void Dispose(bool disposing)
            {
                if (disposing && !gDone)
                {
                    gDone = true;
                    try
                    {
                        string error;
                        Flush();
                        Position = 0;
                        if (!gApi.putObject(this, gBucket, gKey, gMeta, out error))
                            throw new IOException("Upload to S3 failed: " + error);
                    }
                    finally
                    {
                        base.Dispose(disposing);
                    }
                    return;
                }
                base.Dispose(disposing);
            }
        }
    }
}
