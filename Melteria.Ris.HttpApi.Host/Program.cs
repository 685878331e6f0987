/*
 * Starts the web host as an ABP application with property injection and initializes its modules
 * before the pipeline exists. Every request then passes the header-based user middleware before
 * reaching the mapped service and event routes.
 */
using Melteria.Ris;
using Volo.Abp;

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddAuthorization();
builder.Host.UseServiceProviderFactory(new AbpPropertyInjectionServiceProviderFactory());
await builder.Services.AddApplicationAsync<RisHttpApiHostModule>();

var app = builder.Build();
await app.Services.GetRequiredService<IAbpApplicationWithExternalServiceProvider>().InitializeAsync(app.Services);
app.Use(RemoteServiceEndpoints.CurrentUserMiddleware);
app.MapRemoteServices();
await app.RunAsync();
