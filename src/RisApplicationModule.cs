/*
 * Wires up the application layer at startup. AutoMapper maps from this assembly are registered
 * with validation. One OCR engine implementation is chosen from the "Ocr" configuration section.
 * Up to three named blob containers (Azure, AWS and local file system) are configured, each only
 * when its section's Enabled flag is true. Two background workers start once the application is
 * initialized. The generic base service below exports any paged list to a temporary xlsx stream by
 * running its own list query.
 */
using AutoMapper;
using System.IO;
using System.Threading.Tasks;
using System.Text.Json;
using System.Text.Json.Serialization;
using Melteria.Inventory;
using Melteria.CallCenter;
using Melteria.Ris.Localization;
using Melteria.Shared;
using Melteria.Shared.Common;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;
using NPOI.HSSF.Util;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using Volo.Abp;
using Volo.Abp.Application;
using Volo.Abp.Application.Services;
using Volo.Abp.AutoMapper;
using Volo.Abp.Content;
using Volo.Abp.Domain;
using Volo.Abp.BlobStoring;
using Volo.Abp.BlobStoring.Azure;
using Volo.Abp.BlobStoring.FileSystem;
using Volo.Abp.BlobStoring.Aws;
using Amazon.S3;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Modularity;
using Volo.Abp.EventBus.RabbitMq;
using Microsoft.Extensions.Configuration;
using Volo.Abp.Caching;
using System;
using Melteria.Ris.Workers;
using Melteria.Ris.Ocr;
using System.Net.Http.Json;
using Volo.Abp.BackgroundWorkers;
using Dignite.Abp.Notifications;
using AbpEx.GeneralLedger;
using Melteria.Invoicing;

namespace Melteria.Ris;

/// <summary>
/// ABP initializes these modules before this one, so their services and options exist when
/// ConfigureServices runs.
/// </summary>
[DependsOn(
    typeof(sharedApplicationModule),
    typeof(RisDomainModule),
    typeof(RisApplicationContractsModule),
    typeof(AbpDddApplicationModule),
    typeof(AbpEventBusRabbitMqModule),
    typeof(AbpAutoMapperModule),
    typeof(AbpBlobStoringAzureModule),
    typeof(AbpBlobStoringAwsModule),
    typeof(AbpBlobStoringFileSystemModule),
    typeof(AbpCachingModule),
    typeof(AbpBackgroundWorkersModule)
    ,typeof(DigniteAbpNotificationsModule)
    , typeof(GeneralLedgerApplicationModule)
    , typeof(InventoryApplicationModule)
    , typeof(CallCenterApplicationModule)
    , typeof(InvoicingApplicationModule)
)]
public class RisApplicationModule : AbpModule
{
    public override void ConfigureServices(ServiceConfigurationContext context)
    {
        context.Services.AddAutoMapperObjectMapper<RisApplicationModule>();
        Configure<AbpAutoMapperOptions>(options =>
        {
            // With validate set to true, the mapping configuration of the profiles found is
            // checked. An unmapped destination member then fails at startup rather than at the
            // first mapping call.
            options.AddMaps<RisApplicationModule>(validate: true);
        });


        var configuration = context.Services.GetConfiguration();
        // The section is read eagerly because the engine choice below must be made during
        // registration. A missing section yields a default OcrOptions instead of null.
        OcrOptions ocrOptions = configuration.GetSection("Ocr").Get<OcrOptions>()
                                ?? new OcrOptions();

        // This also binds the same section for IOptions<OcrOptions> injection at runtime,
        // separately from the local copy used for the choice.
        Configure<OcrOptions>(configuration.GetSection("Ocr"));

        // The order of checks matters. The fake engine wins even when an endpoint is configured,
        // the HTTP engine needs IsConfigured, and anything else falls back to the stub.
        if (ocrOptions.UseFakeEngine)
        {
            context.Services.AddTransient<IOcrEngine, OcrFakeEngine>();
        }
        else if (ocrOptions.IsConfigured)
        {
            context.Services.AddHttpClient("MelteriaOcr", client =>
            {
                client.BaseAddress = new Uri(ocrOptions.BaseUrl.TrimEnd('/') + "/");
                // A zero or negative setting falls back to 30 seconds, so 0 gives 30 and 45 stays
                // 45.
                client.Timeout = TimeSpan.FromSeconds(ocrOptions.TimeoutSeconds <= 0 ? 30 : ocrOptions.TimeoutSeconds);
            });

            context.Services.AddTransient<IOcrEngine, OcrHttpEngine>();
        }
        else
        {
            context.Services.AddTransient<IOcrEngine, OcrStubEngine>();
        }

        // Configure blob storage
        var azureBlobStorageConfig = configuration.GetSection("AzureBlobStorage");
        var awsBlobStorageConfig = configuration.GetSection("AwsBlobStorage");

        // GetValue<bool> returns false for a missing key, so an absent section leaves the "Azure"
        // container unconfigured. The container is created on first use if it does not exist.
        if (azureBlobStorageConfig.GetValue<bool>("Enabled"))
        {
            Configure<AbpBlobStoringOptions>(options =>
            {
                options.Containers.Configure("Azure", container =>
                {
                    container.UseAzure(azure =>
                    {
                        azure.ConnectionString = azureBlobStorageConfig.GetValue<string>("ConnectionString");
                        azure.ContainerName = azureBlobStorageConfig.GetValue<string>("ContainerName");
                        azure.CreateContainerIfNotExists = true;
                    });
                });
            });
        }
        // These values reach OvhAmazonS3ClientFactory, which uses Region as the service URL and
        // Name as the signing region.
        if (awsBlobStorageConfig.GetValue<bool>("Enabled"))
        {
            Configure<AbpBlobStoringOptions>(options =>
            {
                options.Containers.Configure("AWS", container =>
                {
                    container.UseAws(aws =>
                    {
                        aws.ContainerName = awsBlobStorageConfig.GetValue<string>("ContainerName");
                        aws.AccessKeyId = awsBlobStorageConfig.GetValue<string>("AccessKeyId");
                        aws.SecretAccessKey = awsBlobStorageConfig.GetValue<string>("SecretAccessKey");
                        aws.UseCredentials = awsBlobStorageConfig.GetValue<bool>("UseCredentials");
                        aws.UseTemporaryCredentials = awsBlobStorageConfig.GetValue<bool>("UseTemporaryCredentials");
                        aws.UseTemporaryFederatedCredentials = awsBlobStorageConfig.GetValue<bool>("UseTemporaryFederatedCredentials");
                        aws.ProfileName = awsBlobStorageConfig.GetValue<string>("ProfileName");
                        aws.ProfilesLocation = awsBlobStorageConfig.GetValue<string>("ProfilesLocation");
                        aws.Region = awsBlobStorageConfig.GetValue<string>("Region");
                        aws.Name = awsBlobStorageConfig.GetValue<string>("Name");
                        aws.Policy = awsBlobStorageConfig.GetValue<string>("Policy");
                        // A missing key gives 0 here, and a missing string key gives null.
                        aws.DurationSeconds = awsBlobStorageConfig.GetValue<int>("DurationSeconds");
                        aws.CreateContainerIfNotExists = true;
                    });
                });
            });
        }

        var localBlobStorageConfig = configuration.GetSection("LocalBlobStorage");
        // Configures the "Local" container only when enabled. A missing BasePath is passed on as
        // null.
        if (localBlobStorageConfig.GetValue<bool>("Enabled"))
        {
            Configure<AbpBlobStoringOptions>(options =>
            {
                options.Containers.Configure("Local", container =>
                {
                    container.UseFileSystem(fileSystem =>
                    {
                        fileSystem.BasePath = localBlobStorageConfig.GetValue<string>("BasePath");
                    });
                });
            });
        }
    }

    public override async Task OnApplicationInitializationAsync(ApplicationInitializationContext context)
    {
        // Registers the workers with ABP's background worker manager after the application has
        // initialized.
        await context.AddBackgroundWorkerAsync<InventoryAlertDailyWorker>();
        await context.AddBackgroundWorkerAsync<DepreciationMonthlyWorker>();
    }
}
/// <summary>
/// Base for list services whose requests are paged and sorted. Subclasses implement only
/// GetListAsync, and ExportAsync reuses it to collect every row.
/// </summary>
public abstract class RisAppService<T, TDto> : ApplicationService
    where T : PagedAndSortedResultRequestDto
    where TDto : class
{
    protected IStringLocalizer<RisResource> Localizer;
    public abstract Task<ResultDto<PagedResultDto<TDto>>> GetListAsync(T input);

    /// <summary>
    /// A new array is built on each access. Override it to leave more columns out of the export.
    /// </summary>
    protected virtual string[] ExcludedColumns => new[] { "Id" };

    protected RisAppService(IStringLocalizer<RisResource> localizer)
    {
        Localizer = localizer;
    }

    /// <summary>
    /// Runs the normal list query page by page over the whole list and writes the rows to a
    /// temporary xlsx file.
    /// </summary>
    public virtual async Task<IRemoteStreamContent> ExportAsync(T input)
    {
        // Reads every page at the shared page cap, which stays as it is for other requests.
        var items = await input.GetAllPagesAsync(() => GetListAsync(input));
        // GetTempPath ends with a directory separator, and the GUID name keeps concurrent exports
        // from overwriting each other's files.
        string filePath = Path.GetTempPath() + Guid.NewGuid() + ".xlsx";

        ExcelHelper.ExportListToExcel(items, Localizer, filePath, ExcludedColumns);
        // The file is opened for the caller to stream and deleted when the stream is closed; the
        // client receives it as "data.xlsx".
        return new RemoteStreamContent(ExcelHelper.OpenTemporaryFile(filePath), "data.xlsx");
    }
}
