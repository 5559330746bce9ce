/*
 * Exception that carries a server's numeric status and an optional error code.
 */
namespace CloudDesktop.Client;

public sealed class PlatformException(int status, string? code, string message) : Exception(message)
{
    public int Status { get; } = status;
    public string? Code { get; } = code;
}
