// Stands in for the Ixtetor.Vcp framework, which can't be had here: its core types, written from the module's calls.
namespace Ixtetor.Vcp
{
    [AttributeUsage(AttributeTargets.Class)]
    public class IntegrationServiceAttribute : Attribute
    {
    }

    public class BusinessException(string? code = null, string? message = null, Exception? innerException = null)
        : Exception(message ?? code, innerException)
    {
        public string? Code { get; } = code;

        public BusinessException WithData(string name, object? value)
        {
            Data[name] = value;
            return this;
        }
    }

    public class UserFriendlyException(string message) : BusinessException(null, message);

    public interface IApplicationInfoAccessor
    {
        string? ApplicationName { get; }
    }

    public class ApplicationInfoAccessor(string? applicationName) : IApplicationInfoAccessor
    {
        public string? ApplicationName { get; } = applicationName;
    }
}

namespace Ixtetor.Vcp.Timing
{
    public interface IClock
    {
        DateTime Now { get; }
    }

    public class Clock : IClock
    {
        public DateTime Now => DateTime.Now;
    }
}

namespace Ixtetor.Vcp.Threading
{
    public interface ICancellationTokenProvider
    {
        CancellationToken Token { get; }
    }

    /// <summary>Outside a request there is nothing to cancel.</summary>
    public class NullCancellationTokenProvider : ICancellationTokenProvider
    {
        public CancellationToken Token => CancellationToken.None;
    }
}

namespace Ixtetor.Vcp.Content
{
    public interface IRemoteStreamContent
    {
        string? FileName { get; }

        string ContentType { get; }

        Stream GetStream();
    }

    public class RemoteStreamContent(Stream stream, string? fileName = null, string? contentType = null) : IRemoteStreamContent
    {
        public string? FileName { get; } = fileName;

        public string ContentType { get; } = contentType ?? "application/octet-stream";

        public Stream GetStream() => stream;
    }
}

namespace System
{
    public static class VcpStringExtensions
    {
        public static bool IsNullOrEmpty([Diagnostics.CodeAnalysis.NotNullWhen(false)] this string? value) => string.IsNullOrEmpty(value);

        public static bool IsNullOrWhiteSpace([Diagnostics.CodeAnalysis.NotNullWhen(false)] this string? value) => string.IsNullOrWhiteSpace(value);
    }
}
