/*
 * Runs app service calls in memory through the host's real endpoint path and checks the status
 * codes and JSON bodies written. PostAsync builds a request context on the fixture's services. It
 * passes the context through the user header middleware and then the service endpoint, and parses
 * what was written. The endpoint tests check how exceptions and failed results are answered. A
 * fixture with its permission entries overwritten checks the 401 and 403 answers.
 */
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Xunit;
using static Melteria.Ris.RisScenario;

namespace Melteria.Ris;

/// <summary>
/// Calls through the host's endpoint code (the header middleware, then the app service endpoint)
/// and reads the HTTP answer it writes.
/// </summary>
public static class RemoteServiceCall
{
    public static async Task<(int Status, JsonElement Body)> PostAsync(this RisTestFixture fixture, string service, string method, object body, Guid? userId = null)
    {
        var http = new DefaultHttpContext { RequestServices = fixture.Services };
        // Serializes with the host's own JSON options, so property names follow the same naming
        // the endpoint reads with.
        var json = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(body, RemoteServiceEndpoints.JsonOptions));
        http.Request.ContentType = "application/json";
        http.Request.ContentLength = json.Length;
        http.Request.Body = new MemoryStream(json);
        // A writable memory stream replaces the default response body so the written answer can be
        // read back below.
        http.Response.Body = new MemoryStream();
        // With no user id no header is sent, which is how the 401 case below is produced.
        if (userId.HasValue)
        {
            http.Request.Headers["X-User-Id"] = userId.ToString();
        }

        // The endpoint runs as the middleware's next delegate, so the header has already been
        // applied as the current user before the service is called. The returned result then
        // writes the status and body.
        await RemoteServiceEndpoints.CurrentUserMiddleware(http, async () =>
            await (await RemoteServiceEndpoints.CallAppServiceAsync(service, method, http)).ExecuteAsync(http));
        // Writing left the stream at its end, so it is rewound before the body is parsed.
        http.Response.Body.Position = 0;
        return (http.Response.StatusCode, await JsonSerializer.DeserializeAsync<JsonElement>(http.Response.Body));
    }
}

public class RemoteServiceEndpointsTests : IClassFixture<RisTestFixture>
{
    private readonly RisTestFixture _fixture;

    public RemoteServiceEndpointsTests(RisTestFixture fixture)
    {
        _fixture = fixture;
    }

    [Fact]
    public async Task Exceptions_are_answered_with_their_status_and_message_and_a_failed_result_as_a_result()
    {
        // A zero refund is expected back as 403, with the service's message under error.message.
        var zero = await _fixture.PostAsync("OrderRefundAppService", "RefundAsync", new { request = new { orderId = Guid.NewGuid(), amount = 0, paymentMethod = "Cash" } }, Receptionist);
        Assert.Equal(403, zero.Status);
        Assert.Equal("Refund amount must be greater than zero", zero.Body.GetProperty("error").GetProperty("message").GetString());

        var unknown = await _fixture.PostAsync("OrderRefundAppService", "RefundAsync", new { request = new { orderId = Guid.NewGuid(), amount = 5, paymentMethod = "Cash" } }, Receptionist);
        // A positive amount for an order id that does not exist is answered with 404.
        Assert.Equal(404, unknown.Status);

        var price = await _fixture.PostAsync("OrderCalculationsAppService", "GetServicePrice", new { serviceId = CtChest, coveragePlanId = CashPlan }, Receptionist);
        // The price comes back as a tuple; for the chest on the cash plan its third item is
        // expected to be 1200.
        Assert.Equal(1200, price.Body.GetProperty("value").GetProperty("item3").GetDecimal());
        var noPrice = await _fixture.PostAsync("OrderCalculationsAppService", "GetServicePrice", new { serviceId = Guid.NewGuid(), coveragePlanId = CashPlan }, Receptionist);
        // A failed result is not an exception: it is answered with 200 and isFailed set in the
        // body.
        Assert.Equal(200, noPrice.Status);
        Assert.True(noPrice.Body.GetProperty("isFailed").GetBoolean());
    }
}

public class NoPermissionsFixture : RisTestFixture
{
    /// <summary>
    /// Overwrites the first ten Permissions configuration entries with a name none of the checked
    /// policies uses, so the calls below find no granted policy.
    /// </summary>
    protected override Dictionary<string, string> Overrides => Enumerable.Range(0, 10).ToDictionary(i => $"Permissions:{i}", _ => "Unused.Permission");
}

public class RemoteServicePermissionTests : IClassFixture<NoPermissionsFixture>
{
    private readonly NoPermissionsFixture _fixture;

    public RemoteServicePermissionTests(NoPermissionsFixture fixture)
    {
        _fixture = fixture;
    }

    [Fact]
    public async Task Authorize_needs_a_user_and_a_granted_policy()
    {
        // No user id means no header, and the answer is 401.
        Assert.Equal(401, (await _fixture.PostAsync("OcrAppService", "ExtractPatientIdAsync", new { })).Status);
        // A known user without the required policy gets 403 rather than 401.
        Assert.Equal(403, (await _fixture.PostAsync("OrderAppService", "GetOrderLogListAsync", new { input = new { maxResultCount = 10 } }, Receptionist)).Status);
        Assert.Equal(403, (await _fixture.PostAsync("PatientRefundAppService", "GetListAsync", new { input = new { maxResultCount = 10 } }, Receptionist)).Status);
    }
}
