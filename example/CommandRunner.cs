/*
 * Runs text commands against the module's services by reflection. RunAsync skips blank and '#'
 * lines and turns any exception into one "error" line. CallAsync splits the line into a name and a
 * JSON argument array and finds the service interface. FindMethod chooses an overload and ToValue
 * converts each argument, then the method is invoked on an instance from a new scope and the
 * outcome is written. StartModule must run first, since the runner uses the provider of the
 * application it returns.
 */
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using Ixtetor.Vcp;
using Ixtetor.Vcp.Authorization;
using Ixtetor.Vcp.Content;
using Ixtetor.Vcp.Modularity;
using Microsoft.Extensions.DependencyInjection;

namespace Ixtetor.AIManagement.Example;

/// <summary>
/// Calls the module's services by name: "WorkspaceAppService.CreateAsync [{"name":"w1"}]" calls
/// IWorkspaceAppService.CreateAsync in a service scope of its own and prints the result as JSON,
/// "ok" when there is none, or "error Type: message (code)".
/// </summary>
public class CommandRunner(IServiceProvider serviceProvider)
{
    public const string ApplicationName = "Example";

    public static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() },
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };

    /// <summary>
    /// The current user is granted the comma-separated permissions, or all of them when none are given.
    /// </summary>
    public static VcpApplication StartModule(string? permissions)
    {
        var application = VcpApplication.Create<AIManagementApplicationModule>(ApplicationName);
        // A null variable leaves Granted null; "a, b,,c" becomes {a, b, c}, and an empty string
        // becomes an empty set, not null.
        application.ServiceProvider.GetRequiredService<CurrentUserPermissions>().Granted =
            permissions?.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries).ToHashSet();
        return application;
    }

    public async Task RunAsync(string line, TextWriter output)
    {
        line = line.Trim();
        if (line.Length == 0 || line.StartsWith('#'))
        {
            return;
        }
        try
        {
            await CallAsync(line, output);
        }
        catch (Exception ex)
        {
            // Only these two exception types carry a code; for any other exception the line ends
            // after its message.
            var code = (ex as BusinessException)?.Code ?? (ex as VcpAuthorizationException)?.Code;
            await output.WriteLineAsync($"error {ex.GetType().Name}: {ex.Message}{(code == null ? "" : $" ({code})")}");
        }
    }

    private async Task CallAsync(string line, TextWriter output)
    {
        var space = line.IndexOf(' ');
        var name = space < 0 ? line : line[..space];
        // Everything after the first space must be a JSON array; a line with no space makes the
        // call with no arguments.
        var arguments = space < 0 ? [] : JsonSerializer.Deserialize<JsonElement[]>(line[(space + 1)..])!;
        var dot = name.LastIndexOf('.');
        // For "WorkspaceAppService.CreateAsync" the last dot gives the interface
        // IWorkspaceAppService and the method CreateAsync; with no dot the search is for an
        // interface named just "I". The first interface in the assembly with that simple name
        // wins, whatever its namespace.
        var serviceType = typeof(AIManagementApplicationModule).Assembly.GetTypes()
            .FirstOrDefault(t => t.IsInterface && t.Name == "I" + name[..Math.Max(dot, 0)])
            ?? throw new ArgumentException($"No service is named '{name}'.");
        var method = FindMethod(serviceType, name[(dot + 1)..], arguments);

        // The scope lasts to the end of the method, so scoped services stay alive while a stream
        // is enumerated or content is read.
        await using var scope = serviceProvider.CreateAsyncScope();
        var service = scope.ServiceProvider.GetRequiredService(serviceType);
        var parameters = method.GetParameters();
        // Arguments fill parameters by position; the parameters left over take their defaults,
        // which FindMethod has checked exist.
        var values = parameters.Select((p, i) => i < arguments.Length ? ToValue(arguments[i], p.ParameterType) : p.DefaultValue).ToArray();
        object? result;
        try
        {
            // An exception thrown during invocation arrives wrapped; rethrowing the inner one with
            // its stack lets RunAsync print the real type and message.
            result = method.Invoke(service, values);
        }
        catch (TargetInvocationException ex) when (ex.InnerException != null)
        {
            ExceptionDispatchInfo.Throw(ex.InnerException);
            throw;
        }

        // Any async stream of reference-type items matches through interface covariance; each item
        // becomes its own JSON line, written with its runtime type.
        if (result is IAsyncEnumerable<object> stream)
        {
            await foreach (var item in stream)
            {
                await output.WriteLineAsync(JsonSerializer.Serialize(item, item.GetType(), JsonOptions));
            }
            return;
        }
        await (Task)result!;
        if (method.ReturnType == typeof(Task))
        {
            await output.WriteLineAsync("ok");
            return;
        }
        var value = method.ReturnType.GetProperty("Result")!.GetValue(result);
        if (value is IRemoteStreamContent content)
        {
            using var reader = new StreamReader(content.GetStream());
            await output.WriteLineAsync(await reader.ReadToEndAsync());
            return;
        }
        await output.WriteLineAsync(JsonSerializer.Serialize(value, value?.GetType() ?? typeof(object), JsonOptions));
    }

    /// <summary>
    /// Overloads are told apart by the number of arguments, then by a JSON string for a string parameter.
    /// </summary>
    private static MethodInfo FindMethod(Type serviceType, string methodName, JsonElement[] arguments)
    {
        var candidates = serviceType.GetMethods()
            .Where(m => m.Name == methodName)
            .Where(m => arguments.Length <= m.GetParameters().Length && m.GetParameters().Skip(arguments.Length).All(p => p.HasDefaultValue))
            .ToList();
        // A JSON string must sit exactly where a string parameter is. With M(string) and M(Guid)
        // and the arguments ["w1"], M(string) wins, though a Guid also arrives as a JSON string.
        // Failing such a match, the first candidate is taken.
        return candidates.FirstOrDefault(m => arguments.Select((a, i) => (a.ValueKind == JsonValueKind.String) == (m.GetParameters()[i].ParameterType == typeof(string))).All(x => x))
               ?? candidates.FirstOrDefault()
               ?? throw new ArgumentException($"{serviceType.Name} has no method '{methodName}' that takes {arguments.Length} argument(s).");
    }

    /// <summary>
    /// An IRemoteStreamContent is given as the path of a file.
    /// </summary>
    private static object? ToValue(JsonElement argument, Type type)
        => type == typeof(IRemoteStreamContent)
            ? new RemoteStreamContent(File.OpenRead(argument.GetString()!), Path.GetFileName(argument.GetString()))
            : argument.Deserialize(type, JsonOptions);
}
