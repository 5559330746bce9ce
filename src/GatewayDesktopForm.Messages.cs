/*
 * The client side of the cloudGateway bridge that the injected script gives the gateway page.
 * Each page request is a JSON message {id, method, challenge}: offer and renew fetch a gateway
 * offer and keep it as the grant, sign signs the page's challenge against that grant, and close
 * closes the window. Requests are handled one at a time and answered through Reply with
 * {id, value} or {id, error}.
 */
using System.Text.Json;
using Microsoft.Web.WebView2.Core;

namespace CloudDesktop.Client;

sealed partial class GatewayDesktopForm
{
    /// <summary>
    /// Runs on the UI thread, so handling needs no lock. A request that arrives while another is
    /// being handled is refused rather than queued; close is always honoured.
    /// </summary>
    private async Task HandleMessage(CoreWebView2WebMessageReceivedEventArgs e)
    {
        string? id = null;
        try
        {
            using var message = JsonDocument.Parse(e.WebMessageAsJson);
            var request = message.RootElement;
            id = request.GetProperty("id").GetString();
            var method = request.GetProperty("method").GetString();
            if (method == "close") { Close(); return; }
            if (handling) { Reply(new { id, error = "网关授权正在处理，请稍候。" }); return; }
            handling = true;
            try
            {
                switch (method)
                {
                    case "offer":
                    case "renew":
                        grant = await platform.GatewayOffer();
                        Reply(new { id, value = grant });
                        break;
                    case "sign" when grant.ValueKind == JsonValueKind.Undefined:
                        Reply(new { id, error = "网关授权尚未获取，请重新连接。" });
                        break;
                    case "sign":
                        // The challenge is the page's {challengeId, challenge, channelId} object.
                        Reply(new { id, value = platform.SignNative(request.GetProperty("challenge"), grant) });
                        break;
                    default:
                        throw new InvalidDataException("Unknown gateway method");
                }
            }
            finally { handling = false; }
        }
        catch (PlatformException error) { Reply(new { id, error = error.Message }); }
        catch (Exception) { Reply(new { id, error = "网关授权失败，请稍后重试。" }); }
    }
}
