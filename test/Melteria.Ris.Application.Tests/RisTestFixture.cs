using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;
using Volo.Abp;
using Volo.Abp.Uow;
using Xunit;

namespace Melteria.Ris;

/// <summary>
/// The host's module graph, plus this assembly's handlers that record what tests publish.
/// </summary>
[Volo.Abp.Modularity.DependsOn(typeof(RisHttpApiHostModule))]
public class RisTestModule : Volo.Abp.Modularity.AbpModule
{
}

/// <summary>
/// Starts the module graph the host starts, on a database of its own that is dropped at the end.
/// The server comes from RIS_TEST_CONNECTION (else the host's connection string).
/// </summary>
public class RisTestFixture : IAsyncLifetime
{
    private readonly string _databaseName = "ris_test_" + Guid.NewGuid().ToString("N")[..12];
    private string _serverConnection;

    public IAbpApplicationWithInternalServiceProvider Application { get; private set; }

    public IServiceProvider Services => Application.ServiceProvider;

    /// <summary>Configuration values a test class overrides before the graph starts.</summary>
    protected virtual Dictionary<string, string> Overrides => new();

    public async Task InitializeAsync()
    {
        var hostSettings = new ConfigurationBuilder()
            .AddJsonFile(Path.Combine(AppContext.BaseDirectory, "appsettings.json"))
            .Build();
        _serverConnection = new NpgsqlConnectionStringBuilder(
            Environment.GetEnvironmentVariable("RIS_TEST_CONNECTION") ?? hostSettings.GetConnectionString("Default")) { Database = "postgres" }.ConnectionString;
        var connection = new NpgsqlConnectionStringBuilder(_serverConnection) { Database = _databaseName }.ConnectionString;

        var settings = new Dictionary<string, string>
        {
            ["ConnectionStrings:Default"] = connection,
            ["BackgroundWorkers:RunOnStart"] = "false"
        };
        foreach (var (key, value) in Overrides)
        {
            settings[key] = value;
        }
        var configuration = new ConfigurationBuilder()
            .AddConfiguration(hostSettings)
            .AddInMemoryCollection(settings)
            .Build();

        Application = await AbpApplicationFactory.CreateAsync<RisTestModule>(options =>
        {
            options.UsePropertyInjection();
            options.Services.ReplaceConfiguration(configuration);
        });
        await Application.InitializeAsync();
    }

    public async Task DisposeAsync()
    {
        await Application.ShutdownAsync();
        Application.Dispose();
        NpgsqlConnection.ClearAllPools();
        await using var connection = new NpgsqlConnection(_serverConnection);
        await connection.OpenAsync();
        await using var command = new NpgsqlCommand($"DROP DATABASE IF EXISTS \"{_databaseName}\" WITH (FORCE)", connection);
        await command.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Runs the action in a unit of work that completes when it returns, as the host runs every
    /// application service call.
    /// </summary>
    public async Task<T> WithUnitOfWorkAsync<T>(Func<IServiceProvider, Task<T>> action)
    {
        using var uow = Services.GetRequiredService<IUnitOfWorkManager>().Begin(new AbpUnitOfWorkOptions(true), requiresNew: true);
        var result = await action(uow.ServiceProvider);
        await uow.CompleteAsync();
        return result;
    }
}
