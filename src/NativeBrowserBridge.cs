/*
 * Connects a browser over standard input and output to the workspace window. ReadLoop reads
 * length-prefixed JSON requests and hands each one to the UI thread through a hidden control.
 * Resolve checks the requested name with the platform, then opens one MainForm and replies with
 * the request id. Send writes replies one at a time under a semaphore. When input ends or fails,
 * the workspace closes and the message loop exits.
 */
using System.Buffers.Binary;
using System.Text.Json;

namespace CloudDesktop.Client;

internal sealed class NativeBrowserBridge : IDisposable
{
    private readonly Stream input = Console.OpenStandardInput();
    private readonly Stream output = Console.OpenStandardOutput();
    private readonly SemaphoreSlim writer = new(1, 1);
    /// <summary>
    /// Hidden control whose handle ties BeginInvoke to the thread that built this bridge. Handlers
    /// that touch workspace and resolving run only on that thread.
    /// </summary>
    private readonly Control dispatch = new();
    private readonly ApplicationContext context = new();
    private readonly PlatformClient platform;
    private MainForm? workspace;
    private bool resolving;
    private bool disposed;

    internal NativeBrowserBridge(string api)
    {
        platform = new PlatformClient(api);
        // Reading the handle creates it now, so BeginInvoke from ReadLoop works before any window
        // exists.
        _ = dispatch.Handle;
    }

    internal void Run()
    {
        // Both tasks are started without awaiting. They continue while Application.Run pumps
        // messages on this thread.
        WarmConnection();
        ReadLoop();
        Application.Run(context);
    }

    private async Task WarmConnection()
    {
        try
        {
            await platform.Health().ConfigureAwait(false);
        }
        // 后台预热只为缩短真正授权后的等待；它不能产生升级或授权请求。
        catch (Exception error) when (
            error is HttpRequestException or TaskCanceledException or PlatformException or ObjectDisposedException
        )
        {
        }
    }

    private async Task ReadLoop()
    {
        try
        {
            var header = new byte[4];
            // Each frame is a 4-byte little-endian length followed by that many bytes of JSON. A
            // zero-byte read of the first header byte is a clean end of input.
            while (await input.ReadAsync(header.AsMemory(0, 1)) != 0)
            {
                await input.ReadExactlyAsync(header.AsMemory(1, 3));
                var size = BinaryPrimitives.ReadUInt32LittleEndian(header);
                // A zero length or one over 8192 bytes ends the session rather than skipping the
                // frame.
                if (size is 0 or > 8192)
                {
                    break;
                }
                var body = new byte[size];
                await input.ReadExactlyAsync(body);
                using var document = JsonDocument.Parse(body);
                // Clone keeps the element usable after the document is disposed at the end of this
                // iteration.
                var message = document.RootElement.Clone();
                dispatch.BeginInvoke(async () => await Resolve(message));
            }
        }
        catch
        {
        }
        finally
        {
            // Shutdown is posted to the UI thread only while the bridge is alive. Closing the
            // workspace comes before ExitThread ends Application.Run.
            if (!disposed && dispatch.IsHandleCreated)
            {
                dispatch.BeginInvoke(() =>
                {
                    workspace?.Close();
                    context.ExitThread();
                });
            }
        }
    }

    private async Task Resolve(JsonElement message)
    {
        var id = message.TryGetProperty("id", out var idValue) ? idValue.GetString() ?? "" : "";
        // Requests without a GUID id or with another type get no reply at all.
        if (!Guid.TryParse(id, out _) || !message.TryGetProperty("type", out var type) || type.GetString() != "resolve")
        {
            return;
        }
        // Only one workspace may exist at a time, and a second request is refused while a check is
        // still running.
        if (resolving || workspace is not null)
        {
            await Send(new { id, error = "工作桌面已打开，请先退出后再切换。" });
            return;
        }
        resolving = true;
        try
        {
            var term = message.GetProperty("term").GetString() ?? "";
            var window = message.GetProperty("windowId").GetInt32();
            if (term.Length is < 1 or > 128 || window < 0)
            {
                // A term outside 1 to 128 characters or a negative windowId lands in the catch
                // below as a generic connection error.
                throw new ArgumentException();
            }
            // 先确认这个导航名存在，再升级和授权。
            if (!await platform.CheckNavigation(term))
            {
                await Send(new { id, ok = false });
                return;
            }
            workspace = new MainForm(platform);
            // Clears workspace so a later request can open a new one. If the browser cannot be
            // reached, the whole application exits.
            workspace.ReturnToBrowser += async () =>
            {
                workspace = null;
                try
                {
                    await Send(new { type = "return-browser", windowId = window });
                }
                catch
                {
                    context.ExitThread();
                }
            };
            workspace.Show();
            workspace.Activate();
            await Send(new { id, ok = true });
        }
        catch (Exception error)
        {
            // Only PlatformException messages reach the browser; any other failure becomes a fixed
            // network message.
            await Send(new { id, error = error is PlatformException ? error.Message : "连接失败，请检查网络。" });
        }
        finally
        {
            resolving = false;
        }
    }

    private async Task Send(object message)
    {
        var body = JsonSerializer.SerializeToUtf8Bytes(message);
        var header = new byte[4];
        BinaryPrimitives.WriteUInt32LittleEndian(header, (uint)body.Length);
        // The semaphore keeps header and body of one frame together when replies overlap.
        await writer.WaitAsync();
        try
        {
            await output.WriteAsync(header);
            await output.WriteAsync(body);
            await output.FlushAsync();
        }
        finally
        {
            writer.Release();
        }
    }

    public void Dispose()
    {
        disposed = true;
        platform.Dispose();
        dispatch.Dispose();
        context.Dispose();
        writer.Dispose();
        input.Dispose();
        output.Dispose();
    }
}
