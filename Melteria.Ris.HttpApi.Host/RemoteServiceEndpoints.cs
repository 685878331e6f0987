/*
 * Serves application services and distributed events over plain HTTP POST routes, finding their
 * classes by reflection over the loaded Melteria assemblies. The middleware turns request headers
 * into the ambient current user and tenant for the rest of the request. A service call reads a
 * JSON or form body and picks the overload whose parameter names best match it. It then binds the
 * arguments, checks [Authorize] attributes and invokes the method in a new transactional unit of
 * work. The result is serialized with the shared JsonOptions. An event call deserializes the body
 * as the named type and publishes it at once.
 */
using System.Reflection;
using System.Security.Claims;
using System.Text.Json;
using System.Text.Json.Serialization;
using FluentResults;
using Melteria.Shared.Common;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Volo.Abp;
using Volo.Abp.Application.Services;
using Volo.Abp.Content;
using Volo.Abp.Domain.Entities;
using Volo.Abp.EventBus.Distributed;
using Volo.Abp.ExceptionHandling;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Uow;
using Volo.Abp.Users;

namespace Melteria.Ris;

/// <summary>
/// Serves the application services and the incoming distributed events over HTTP, as the
/// framework's auto API controllers and the message broker would.
/// </summary>
public static class RemoteServiceEndpoints
{
    /// <summary>
    /// Used both for reading bodies and for writing answers. The web defaults give camelCase names
    /// and case-insensitive matching. Enums travel as their names, public fields are included, and
    /// a reference cycle is written as null rather than failing.
    /// </summary>
    public static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() },
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        IncludeFields = true,
        ReferenceHandler = ReferenceHandler.IgnoreCycles
    };

    /// <summary>
    /// Built once, on first use, from the assemblies loaded at that moment whose names start with
    /// Melteria; an assembly loaded later is never searched. Only concrete classes that are not
    /// open generics are kept, so routes name a class, never an interface.
    /// </summary>
    private static readonly Lazy<Type[]> AllTypes = new(() => AppDomain.CurrentDomain.GetAssemblies()
        .Where(a => a.GetName().Name!.StartsWith("Melteria") )
        .SelectMany(a => a.GetTypes())
        .Where(t => t.IsClass && !t.IsAbstract && !t.IsGenericTypeDefinition)
        .ToArray());

    /// <summary>
    /// X-User-Id, X-User-Name and X-Tenant-Id set the current user and tenant of the request.
    /// </summary>
    public static async Task CurrentUserMiddleware(HttpContext http, Func<Task> next)
    {
        var claims = new List<Claim>();
        if (http.Request.Headers.TryGetValue("X-User-Id", out var userId))
        {
            claims.Add(new Claim(ClaimTypes.NameIdentifier, userId!));
        }
        if (http.Request.Headers.TryGetValue("X-User-Name", out var userName))
        {
            claims.Add(new Claim(ClaimTypes.Name, userName!));
        }
        // A missing or unparsable X-Tenant-Id gives a null tenant. The tenantid claim is added
        // only for a valid GUID.
        Guid? tenantId = Guid.TryParse(http.Request.Headers["X-Tenant-Id"], out var tenant) ? tenant : null;
        if (tenantId.HasValue)
        {
            claims.Add(new Claim("tenantid", tenantId.ToString()!));
        }

        // The identity gets an authentication type only when some header produced a claim, so a
        // request without these headers carries an unauthenticated principal. Both changes are
        // undone when the using blocks end, after the rest of the pipeline has run.
        using (CurrentUser.Change(new ClaimsPrincipal(new ClaimsIdentity(claims, claims.Count > 0 ? "Headers" : null))))
        using (http.RequestServices.GetRequiredService<ICurrentTenant>().Change(tenantId))
        {
            await next();
        }
    }

    public static void MapRemoteServices(this WebApplication app)
    {
        app.MapPost("/api/app/{service}/{method}", CallAppServiceAsync).DisableAntiforgery();
        app.MapPost("/api/events/{eto}", PublishEventAsync).DisableAntiforgery();
    }

    /// <summary>
    /// Calls the method as the framework's auto API controller would: its [Authorize] attributes
    /// first, then the call in a unit of work; an exception is answered as the framework's
    /// {"error": {...}} body with the status code it maps to.
    /// </summary>
    public static async Task<IResult> CallAppServiceAsync(string service, string method, HttpContext http)
    {
        // The {service} segment must equal the class name exactly, case included. If two classes
        // share that name, the first one in the cache wins.
        var serviceType = AllTypes.Value.FirstOrDefault(t => t.Name == service && typeof(IApplicationService).IsAssignableFrom(t));
        if (serviceType == null)
        {
            return Results.NotFound(new { error = $"No application service named {service}." });
        }

        // The body is read once because both overload choice and argument binding need it. A form
        // body takes precedence over JSON. Otherwise JSON is parsed whenever the length is not
        // known to be zero, which includes requests that send no length. A default JsonElement
        // stands for no body.
        JsonElement body = default;
        IFormCollection form = null;
        if (http.Request.HasFormContentType)
        {
            form = await http.Request.ReadFormAsync();
        }
        else if (http.Request.ContentLength != 0)
        {
            body = await JsonSerializer.DeserializeAsync<JsonElement>(http.Request.Body, JsonOptions);
        }

        // Among public instance methods with this name, the one with the most parameters present
        // in the body or form wins, and ties go to the one with fewer parameters. Example: body
        // {"id":…} scores 1 for both Get(id) and Get(id, details), so Get(id) is taken.
        var methodInfo = serviceType.GetMethods(BindingFlags.Public | BindingFlags.Instance)
            .Where(m => m.Name == method)
            .OrderByDescending(m => m.GetParameters().Count(p => HasArgument(p, body, form)))
            .ThenBy(m => m.GetParameters().Length)
            .FirstOrDefault();
        if (methodInfo == null)
        {
            return Results.NotFound(new { error = $"{service} has no method {method}." });
        }

        object[] arguments;
        try
        {
            // Parameters absent from the body get their default or null. A value that does not fit
            // its parameter type raises JsonException, which is answered with 400 before any
            // authorization or call.
            arguments = methodInfo.GetParameters().Select(p => ReadArgument(p, body, form)).ToArray();
        }
        catch (JsonException ex)
        {
            return Results.BadRequest(new { error = ex.Message });
        }

        // Authorization runs after binding, so a malformed body is refused with 400 even for a
        // caller who would otherwise get 401 or 403.
        var refusal = await AuthorizeAsync(serviceType, methodInfo, http.RequestServices);
        if (refusal != null)
        {
            return refusal;
        }

        object result;
        try
        {
            var unitOfWorkManager = http.RequestServices.GetRequiredService<IUnitOfWorkManager>();
            // requiresNew starts a transactional unit of work of its own even inside an active
            // one. The service comes from that unit of work's provider. An exception skips
            // CompleteAsync, so the unit of work is disposed uncompleted.
            using var uow = unitOfWorkManager.Begin(new AbpUnitOfWorkOptions(true), requiresNew: true);
            var instance = uow.ServiceProvider.GetRequiredService(serviceType);
            var returned = methodInfo.Invoke(instance, arguments);
            result = returned;
            if (returned is Task task)
            {
                await task;
                // After awaiting, a task whose runtime type is generic has its Result read by
                // reflection; any other task leaves the result null.
                result = task.GetType().IsGenericType ? task.GetType().GetProperty("Result")!.GetValue(task) : null;
            }
            await uow.CompleteAsync();
        }
        catch (Exception ex)
        {
            // Reflection wraps exceptions from a synchronous method in TargetInvocationException,
            // so the inner one is logged and answered. An awaited faulted task throws its own
            // exception directly.
            var error = ex is TargetInvocationException { InnerException: not null } ? ex.InnerException : ex;
            http.RequestServices.GetRequiredService<ILoggerFactory>().CreateLogger(typeof(RemoteServiceEndpoints)).LogError(error, "{Service}.{Method} failed", service, method);
            // EntityNotFoundException gives 404, any IBusinessException gives 403, and everything
            // else gives 500.
            var statusCode = error switch
            {
                EntityNotFoundException => StatusCodes.Status404NotFound,
                IBusinessException => StatusCodes.Status403Forbidden,
                _ => StatusCodes.Status500InternalServerError
            };
            // Details is filled only for exceptions that implement IHasErrorDetails; the message
            // is always the exception's own text.
            return ErrorAnswer(statusCode, error.Message, (error as IHasErrorDetails)?.Details);
        }

        // Stream results are sent as a file download. A missing content type is sent as
        // application/octet-stream.
        if (result is IRemoteStreamContent content)
        {
            return Results.File(content.GetStream(), content.ContentType ?? "application/octet-stream", content.FileName);
        }
        // A FluentResults result is answered as the ResultDto it stands for: a failed one has no value to read.
        if (result is IResultBase fluentResult)
        {
            // Value is read by reflection because the generic argument of Result<T> is unknown
            // here. A non-generic Result has no Value property, so its value stays null.
            var value = fluentResult.IsSuccess ? result.GetType().GetProperty(nameof(Result<object>.Value))?.GetValue(result) : null;
            result = new ResultDto<object> { IsSuccess = fluentResult.IsSuccess, Errors = fluentResult.Errors.ToList(), Value = value };
        }
        // Any other result, null included, is serialized with the shared options; null is written
        // as the JSON literal null.
        return Results.Json(result, JsonOptions);
    }

    /// <summary>
    /// The [Authorize] attributes of the class and the method: each needs a current user (else 401),
    /// and a named policy must be granted (else 403).
    /// </summary>
    private static async Task<IResult> AuthorizeAsync(Type serviceType, MethodInfo methodInfo, IServiceProvider services)
    {
        // Attributes on the class and on the method, inherited ones included, are merged. With
        // none, the call proceeds without any user.
        var attributes = serviceType.GetCustomAttributes<AuthorizeAttribute>(true).Concat(methodInfo.GetCustomAttributes<AuthorizeAttribute>(true)).ToList();
        if (attributes.Count == 0)
        {
            return null;
        }
        // Any attribute, even one without a policy, requires a current user id, which the
        // middleware takes from X-User-Id.
        if (services.GetRequiredService<ICurrentUser>().Id == null)
        {
            return ErrorAnswer(StatusCodes.Status401Unauthorized, "The current user is not signed in.");
        }
        var authorizationService = services.GetRequiredService<IAuthorizationService>();
        // Policies are checked in attribute order. The first one not granted ends the check with
        // 403, and the remaining ones are not evaluated.
        foreach (var policy in attributes.Where(a => a.Policy != null).Select(a => a.Policy))
        {
            if (!await authorizationService.IsGrantedAsync(policy))
            {
                return ErrorAnswer(StatusCodes.Status403Forbidden, $"The current user is not granted {policy}.");
            }
        }
        return null;
    }

    private static IResult ErrorAnswer(int statusCode, string message, string details = null) =>
        Results.Json(new { error = new { message, details } }, JsonOptions, statusCode: statusCode);

    /// <summary>
    /// Used only to rank overloads. A form counts a file or a field with the parameter's name. JSON
    /// counts a property matched case-insensitively, and a non-object body such as an array counts
    /// nothing.
    /// </summary>
    private static bool HasArgument(ParameterInfo parameter, JsonElement body, IFormCollection form) =>
        form != null
            ? form.Files.GetFile(parameter.Name!) != null || form.ContainsKey(parameter.Name!)
            : body.ValueKind == JsonValueKind.Object && TryGetProperty(body, parameter.Name!, out _);

    private static object ReadArgument(ParameterInfo parameter, JsonElement body, IFormCollection form)
    {
        if (form != null)
        {
            // A file binds only to a parameter that accepts IRemoteStreamContent; otherwise a form
            // field of the same name is tried.
            var file = form.Files.GetFile(parameter.Name!);
            if (file != null && typeof(IRemoteStreamContent).IsAssignableFrom(parameter.ParameterType))
            {
                return new RemoteStreamContent(file.OpenReadStream(), file.FileName, file.ContentType);
            }
            if (form.TryGetValue(parameter.Name!, out var value))
            {
                // Form fields are parsed as JSON, so numbers and true/false bind directly but text
                // must be quoted. Example: name=abc throws JsonException, while name="abc" gives
                // abc.
                return JsonSerializer.Deserialize(value.ToString(), parameter.ParameterType, JsonOptions);
            }
        }
        else if (body.ValueKind == JsonValueKind.Object && TryGetProperty(body, parameter.Name!, out var element))
        {
            return element.Deserialize(parameter.ParameterType, JsonOptions);
        }
        // A missing argument becomes the declared default, else null. For a value-type parameter,
        // Invoke turns that null into the type's default, e.g. 0 for int.
        return parameter.HasDefaultValue ? parameter.DefaultValue : null;
    }

    private static bool TryGetProperty(JsonElement body, string name, out JsonElement value)
    {
        // A linear, case-insensitive scan, so orderId and OrderId both bind; if both are present,
        // the first in the body wins.
        foreach (var property in body.EnumerateObject())
        {
            if (string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase))
            {
                value = property.Value;
                return true;
            }
        }
        value = default;
        return false;
    }

    private static async Task<IResult> PublishEventAsync(string eto, HttpContext http)
    {
        // The {eto} segment is matched against class names in the same cache that services use.
        var etoType = AllTypes.Value.FirstOrDefault(t => t.Name == eto);
        if (etoType == null)
        {
            return Results.NotFound(new { error = $"No event type named {eto}." });
        }

        var eventData = await JsonSerializer.DeserializeAsync(http.Request.Body, etoType, JsonOptions);
        await http.RequestServices.GetRequiredService<IDistributedEventBus>()
            .PublishAsync(etoType, eventData!, onUnitOfWorkComplete: false);
        return Results.Accepted();
    }
}
