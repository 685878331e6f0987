// Stand-in for the ABP framework's blob storing (Volo.Abp.BlobStoring and its FileSystem, Aws and
// Azure providers): named containers configured in AbpBlobStoringOptions; the file-system
// provider keeps blobs as files under BasePath, the AWS provider talks S3 through the client that
// IAmazonS3ClientFactory builds.
using Amazon.S3;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Volo.Abp.BlobStoring.Aws;
using Volo.Abp.Caching;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Modularity;
using Volo.Abp.Security.Encryption;

namespace Volo.Abp.BlobStoring
{
    public interface IBlobProvider
    {
        Task<Stream> GetOrNullAsync(BlobContainerConfiguration configuration, string blobName, CancellationToken cancellationToken);
    }

    public class BlobContainerConfiguration
    {
        public Type ProviderType { get; set; }

        public Dictionary<string, object> Properties { get; } = new();

        public T GetConfiguration<T>(string name) => Properties.TryGetValue(name, out var value) ? (T)value : default;

        public void SetConfiguration(string name, object value) => Properties[name] = value;
    }

    public class BlobContainerConfigurations
    {
        private readonly Dictionary<string, BlobContainerConfiguration> _containers = new();

        public BlobContainerConfigurations Configure(string name, Action<BlobContainerConfiguration> configureAction)
        {
            if (!_containers.TryGetValue(name, out var configuration))
            {
                _containers[name] = configuration = new BlobContainerConfiguration();
            }
            configureAction(configuration);
            return this;
        }

        public BlobContainerConfiguration GetConfiguration(string name) =>
            _containers.TryGetValue(name, out var configuration) ? configuration : null;
    }

    public class AbpBlobStoringOptions
    {
        public BlobContainerConfigurations Containers { get; } = new();
    }

    public interface IBlobContainer
    {
        Task<Stream> GetAsync(string name, CancellationToken cancellationToken = default);

        Task<Stream> GetOrNullAsync(string name, CancellationToken cancellationToken = default);
    }

    public interface IBlobContainerFactory
    {
        IBlobContainer Create(string name);
    }

    public class BlobContainerFactory : IBlobContainerFactory, ITransientDependency
    {
        private readonly AbpBlobStoringOptions _options;
        private readonly IServiceProvider _serviceProvider;

        public BlobContainerFactory(IOptions<AbpBlobStoringOptions> options, IServiceProvider serviceProvider)
        {
            _options = options.Value;
            _serviceProvider = serviceProvider;
        }

        public IBlobContainer Create(string name)
        {
            // An unknown or null name throws here. In ABP, a name with no container of its own
            // falls back to the default container's configuration, so Create still succeeds there.
            var configuration = _options.Containers.GetConfiguration(name ?? string.Empty)
                                ?? throw new AbpException($"No blob container is configured under the name '{name}'.");
            var provider = (IBlobProvider)_serviceProvider.GetRequiredService(configuration.ProviderType);
            return new BlobContainer(configuration, provider);
        }
    }

    public class BlobContainer : IBlobContainer
    {
        private readonly BlobContainerConfiguration _configuration;
        private readonly IBlobProvider _provider;

        public BlobContainer(BlobContainerConfiguration configuration, IBlobProvider provider)
        {
            _configuration = configuration;
            _provider = provider;
        }

        public async Task<Stream> GetAsync(string name, CancellationToken cancellationToken = default) =>
            await GetOrNullAsync(name, cancellationToken) ?? throw new AbpException($"Could not find the requested BLOB '{name}'!");

        public Task<Stream> GetOrNullAsync(string name, CancellationToken cancellationToken = default) =>
            _provider.GetOrNullAsync(_configuration, name, cancellationToken);
    }

    public class AbpBlobStoringModule : AbpModule
    {
    }
}

namespace Volo.Abp.BlobStoring.FileSystem
{
    public class FileSystemBlobProviderConfiguration
    {
        private readonly BlobContainerConfiguration _configuration;

        public FileSystemBlobProviderConfiguration(BlobContainerConfiguration configuration)
        {
            _configuration = configuration;
        }

        public string BasePath
        {
            get => _configuration.GetConfiguration<string>(nameof(BasePath));
            set => _configuration.SetConfiguration(nameof(BasePath), value);
        }
    }

    public class FileSystemBlobProvider : IBlobProvider, ITransientDependency
    {
        /// <summary>
        /// The path is BasePath joined with the blob name alone. ABP's file-system provider also
        /// inserts a host or tenants/{tenant id} folder, and by default the container name, between
        /// the two.
        /// </summary>
        private static string PathOf(BlobContainerConfiguration configuration, string blobName) =>
            Path.Combine(new FileSystemBlobProviderConfiguration(configuration).BasePath, blobName);

        public Task<Stream> GetOrNullAsync(BlobContainerConfiguration configuration, string blobName, CancellationToken cancellationToken)
        {
            var path = PathOf(configuration, blobName);
            return Task.FromResult<Stream>(File.Exists(path) ? File.OpenRead(path) : null);
        }
    }

    public static class FileSystemBlobContainerConfigurationExtensions
    {
        public static BlobContainerConfiguration UseFileSystem(this BlobContainerConfiguration containerConfiguration, Action<FileSystemBlobProviderConfiguration> fileSystemConfigureAction)
        {
            containerConfiguration.ProviderType = typeof(FileSystemBlobProvider);
            fileSystemConfigureAction(new FileSystemBlobProviderConfiguration(containerConfiguration));
            return containerConfiguration;
        }
    }

    [DependsOn(typeof(AbpBlobStoringModule))]
    public class AbpBlobStoringFileSystemModule : AbpModule
    {
    }
}

namespace Volo.Abp.BlobStoring.Aws
{
    public class AwsBlobProviderConfiguration
    {
        private readonly BlobContainerConfiguration _configuration;

        public AwsBlobProviderConfiguration(BlobContainerConfiguration configuration)
        {
            _configuration = configuration;
        }

        private T Get<T>(string name) => _configuration.GetConfiguration<T>(name);
        private void Set(string name, object value) => _configuration.SetConfiguration(name, value);

        public string AccessKeyId { get => Get<string>(nameof(AccessKeyId)); set => Set(nameof(AccessKeyId), value); }
        public string SecretAccessKey { get => Get<string>(nameof(SecretAccessKey)); set => Set(nameof(SecretAccessKey), value); }
        public bool UseCredentials { get => Get<bool>(nameof(UseCredentials)); set => Set(nameof(UseCredentials), value); }
        public bool UseTemporaryCredentials { get => Get<bool>(nameof(UseTemporaryCredentials)); set => Set(nameof(UseTemporaryCredentials), value); }
        public bool UseTemporaryFederatedCredentials { get => Get<bool>(nameof(UseTemporaryFederatedCredentials)); set => Set(nameof(UseTemporaryFederatedCredentials), value); }
        public string ProfileName { get => Get<string>(nameof(ProfileName)); set => Set(nameof(ProfileName), value); }
        public string ProfilesLocation { get => Get<string>(nameof(ProfilesLocation)); set => Set(nameof(ProfilesLocation), value); }
        public string Region { get => Get<string>(nameof(Region)); set => Set(nameof(Region), value); }
        public string Name { get => Get<string>(nameof(Name)); set => Set(nameof(Name), value); }
        public string Policy { get => Get<string>(nameof(Policy)); set => Set(nameof(Policy), value); }
        public int DurationSeconds { get => Get<int>(nameof(DurationSeconds)); set => Set(nameof(DurationSeconds), value); }
        public string ContainerName { get => Get<string>(nameof(ContainerName)); set => Set(nameof(ContainerName), value); }
        public bool CreateContainerIfNotExists { get => Get<bool>(nameof(CreateContainerIfNotExists)); set => Set(nameof(CreateContainerIfNotExists), value); }
    }

    [CacheName("AwsTemporaryCredentials")]
    public class AwsTemporaryCredentialsCacheItem
    {
    }

    public interface IAmazonS3ClientFactory
    {
        Task<AmazonS3Client> GetAmazonS3Client(AwsBlobProviderConfiguration configuration);
    }

    /// <summary>
    /// Builds a client from the container's static key pair and region name.
    /// </summary>
    public class DefaultAmazonS3ClientFactory : IAmazonS3ClientFactory, ITransientDependency
    {
        /// <summary>
        /// Both constructor arguments are ignored here. In ABP's factory they cache temporary
        /// credentials and encrypt them in that cache.
        /// </summary>
        public DefaultAmazonS3ClientFactory(IDistributedCache<AwsTemporaryCredentialsCacheItem> cache, IStringEncryptionService stringEncryptionService)
        {
        }

        /// <summary>
        /// UseCredentials, the temporary and federated credential flags and the profile settings
        /// are never read here. ABP's factory chooses its credential source by them.
        /// </summary>
        public virtual Task<AmazonS3Client> GetAmazonS3Client(AwsBlobProviderConfiguration configuration) =>
            Task.FromResult(new AmazonS3Client(configuration.AccessKeyId, configuration.SecretAccessKey,
                Amazon.RegionEndpoint.GetBySystemName(configuration.Region)));
    }

    public class AwsBlobProvider : IBlobProvider, ITransientDependency
    {
        private readonly IAmazonS3ClientFactory _clientFactory;

        public AwsBlobProvider(IAmazonS3ClientFactory clientFactory)
        {
            _clientFactory = clientFactory;
        }

        public async Task<Stream> GetOrNullAsync(BlobContainerConfiguration configuration, string blobName, CancellationToken cancellationToken)
        {
            var aws = new AwsBlobProviderConfiguration(configuration);
            using var client = await _clientFactory.GetAmazonS3Client(aws);
            try
            {
                // The bucket is always the configured ContainerName, and the key is the raw blob
                // name. ABP uses the container's own name when ContainerName is blank, and it
                // prefixes the key with host/ or tenants/{tenant id}/.
                using var response = await client.GetObjectAsync(aws.ContainerName, blobName, cancellationToken);
                var memory = new MemoryStream();
                await response.ResponseStream.CopyToAsync(memory, cancellationToken);
                memory.Position = 0;
                return memory;
            }
            catch (AmazonS3Exception ex) when (ex.StatusCode == System.Net.HttpStatusCode.NotFound)
            {
                return null;
            }
        }
    }

    public static class AwsBlobContainerConfigurationExtensions
    {
        public static BlobContainerConfiguration UseAws(this BlobContainerConfiguration containerConfiguration, Action<AwsBlobProviderConfiguration> awsConfigureAction)
        {
            containerConfiguration.ProviderType = typeof(AwsBlobProvider);
            awsConfigureAction(new AwsBlobProviderConfiguration(containerConfiguration));
            return containerConfiguration;
        }
    }

    [DependsOn(typeof(AbpBlobStoringModule))]
    public class AbpBlobStoringAwsModule : AbpModule
    {
    }
}

namespace Volo.Abp.BlobStoring.Azure
{
    public class AzureBlobProviderConfiguration
    {
        private readonly BlobContainerConfiguration _configuration;

        public AzureBlobProviderConfiguration(BlobContainerConfiguration configuration)
        {
            _configuration = configuration;
        }

        public string ConnectionString { get => _configuration.GetConfiguration<string>(nameof(ConnectionString)); set => _configuration.SetConfiguration(nameof(ConnectionString), value); }
        public string ContainerName { get => _configuration.GetConfiguration<string>(nameof(ContainerName)); set => _configuration.SetConfiguration(nameof(ContainerName), value); }
        public bool CreateContainerIfNotExists { get => _configuration.GetConfiguration<bool>(nameof(CreateContainerIfNotExists)); set => _configuration.SetConfiguration(nameof(CreateContainerIfNotExists), value); }
    }

    /// <summary>
    /// No Azure storage can be reached from here: a container configured for Azure refuses every
    /// call with that reason.
    /// </summary>
    public class AzureBlobProvider : IBlobProvider, ITransientDependency
    {
        public Task<Stream> GetOrNullAsync(BlobContainerConfiguration configuration, string blobName, CancellationToken cancellationToken) =>
            throw new AbpException("Azure blob storage is not reachable from this installation.");
    }

    public static class AzureBlobContainerConfigurationExtensions
    {
        public static BlobContainerConfiguration UseAzure(this BlobContainerConfiguration containerConfiguration, Action<AzureBlobProviderConfiguration> azureConfigureAction)
        {
            containerConfiguration.ProviderType = typeof(AzureBlobProvider);
            azureConfigureAction(new AzureBlobProviderConfiguration(containerConfiguration));
            return containerConfiguration;
        }
    }

    [DependsOn(typeof(AbpBlobStoringModule))]
    public class AbpBlobStoringAzureModule : AbpModule
    {
    }
}
