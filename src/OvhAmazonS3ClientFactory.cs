/*
 * Replaces ABP's default S3 client factory so AWS blob containers connect to a configurable
 * S3-compatible endpoint, signed with the given access key and secret.
 */
using Amazon.S3;
using System.Threading.Tasks;
using Volo.Abp.BlobStoring.Aws;
using Volo.Abp.Caching;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Security.Encryption;

namespace Melteria.Ris
{
    [Dependency(ReplaceServices = true)]
    [ExposeServices(typeof(IAmazonS3ClientFactory))]
    public class OvhAmazonS3ClientFactory : DefaultAmazonS3ClientFactory
    {
        public OvhAmazonS3ClientFactory(IDistributedCache<AwsTemporaryCredentialsCacheItem> cache, IStringEncryptionService stringEncryptionService) : base(cache, stringEncryptionService)
        {
        }
        /// <summary>
        /// The configuration's Region is used as the service URL and its Name as the signing
        /// region. The credential-mode flags, profile and policy settings are not read here, and
        /// nothing is cached, so each call builds a new client and returns it as an already
        /// completed task.
        /// </summary>
        public override Task<AmazonS3Client> GetAmazonS3Client(AwsBlobProviderConfiguration configuration)
        {
            var clientConfig = new AmazonS3Config
            {
                ServiceURL = configuration.Region,
                AuthenticationRegion = configuration.Name
            };

            var client = new AmazonS3Client(configuration.AccessKeyId,
                configuration.SecretAccessKey, clientConfig);

            return Task.FromResult(client);
        }

    }
}
