/*
 * Test double for the program's container-engine seam (IDockerRuntimeService): records every call
 * in order and answers as an engine would for images that are present and containers that start
 * and report healthy.
 */
using System.Reflection;
using MelneVex.Platform.Services.Container;

namespace MelneVex.Platform.Services.Endpoints.Tests;

/// <summary>
/// DispatchProxy generates a class that implements IDockerRuntimeService and routes each interface
/// call to Invoke, so the double needs no per-method code.
/// </summary>
public class RecordingDocker : DispatchProxy
{
    /// <summary>
    /// Entries read either "Method" or "Method:firstArgument". The list doubles as the lock object
    /// because calls can arrive from several threads.
    /// </summary>
    public List<string> Calls { get; } = new();

    /// <summary>Container creation fails for names containing this text.</summary>
    public string? FailCreate { get; set; }

    /// <summary>
    /// The generated proxy is returned typed as the interface. The same object is also a
    /// RecordingDocker, so the cast through object exposes Calls and FailCreate.
    /// </summary>
    public static (IDockerRuntimeService Docker, RecordingDocker Recorder) Create()
    {
        var proxy = DispatchProxy.Create<IDockerRuntimeService, RecordingDocker>();
        return (proxy, (RecordingDocker)(object)proxy);
    }

    protected override object? Invoke(MethodInfo? method, object?[]? args)
    {
        var name = method!.Name;
        // A cancelled token fails the call before it reaches the engine, as the real client does.
        if (args?.OfType<CancellationToken>().Any(t => t.IsCancellationRequested) == true) throw new OperationCanceledException();
        // The first argument names the target: a string is taken as it is, a container spec gives
        // its Name, and anything else leaves only the method name recorded.
        var first = args is { Length: > 0 } ? args[0] switch { string s => s, DockerContainerSpec d => d.Name, _ => null } : null;
        lock (Calls) Calls.Add(first is null ? name : $"{name}:{first}");
        // Only the methods listed here get a made-up answer. Any other method falls to null, which
        // Wrap turns into an empty or default result. For example, with FailCreate set to "db",
        // creating "notes-db" fails while "notes-web" succeeds and gets its own name back as the
        // id.
        object? result = name switch
        {
            "CreateContainerAsync" => FailCreate is not null && first!.Contains(FailCreate)
                ? new DockerCreateResult(false, "", "image config rejected")
                : new DockerCreateResult(true, first!, ""),
            "InspectImageAsync" => new DockerImageInspect
            {
                Id = "sha256:" + first, RepoTags = new[] { first! }, RepoDigests = Array.Empty<string>(),
                SizeBytes = 1, VirtualSizeBytes = 1, CreatedAt = DateTimeOffset.UtcNow,
                Labels = new Dictionary<string, string>(), History = Array.Empty<DockerImageHistoryEntry>(),
            },
            "InspectContainerAsync" => new DockerContainerInspect
            {
                Id = first!, Name = first!, Image = "img", State = "running", HealthStatus = "healthy",
            },
            "PingAsync" or "PullImageAsync" or "CreateNetworkAsync" or "ConnectNetworkAsync" or "RemoveNetworkAsync" => true,
            _ => null,
        };
        return Wrap(method.ReturnType, result);
    }

    private static object? Wrap(Type returnType, object? value)
    {
        if (returnType == typeof(Task)) return Task.CompletedTask;
        // A return type other than Task or Task<T> gets the value unchanged.
        if (!returnType.IsGenericType || returnType.GetGenericTypeDefinition() != typeof(Task<>)) return value;
        var inner = returnType.GetGenericArguments()[0];
        // A null for Task<IReadOnlyList<T>> becomes an empty T array, so callers can enumerate the
        // result without a null check.
        if (value is null && inner.IsGenericType && inner.GetGenericTypeDefinition() == typeof(IReadOnlyList<>))
            value = Array.CreateInstance(inner.GetGenericArguments()[0], 0);
        // A null for a value type becomes its default, for example false for Task<bool>.
        if (value is null && inner.IsValueType) value = Activator.CreateInstance(inner);
        // Task.FromResult is generic, so it is closed over the inner type at run time to build a
        // completed Task<T> of the exact return type.
        return typeof(Task).GetMethod(nameof(Task.FromResult))!.MakeGenericMethod(inner).Invoke(null, new[] { value });
    }
}
