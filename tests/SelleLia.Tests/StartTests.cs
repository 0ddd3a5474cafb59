/*
 * Starts the desktop bridge on top of a mobile bridge, a telemetry monitor and an assistant, then
 * drives its HTTP routes through a shared client. GET requests check the page, release, account,
 * controller and mobile status routes. POST requests check the account callback and input
 * validation.
 */
using System.Net;
using System.Text;

namespace SelleLia.Tests;

/// <summary>
/// The xUnit collection keeps this class from running in parallel with other tests in the same
/// collection.
/// </summary>
[Collection(TestCloud.Collection)]
public class StartTests
{
    [Fact]
    public async Task BridgeServesPageAndFirstCommitAnswers()
    {
        // Counts calls of the account callback handed to the bridge; a single POST to /api/account
        // must raise it exactly once.
        var accountShown = 0;
        using var mobile = new PridanorPublicMobileBridge(17970, new CaptureManager(TestSupport.TempDirectory()));
        var telemetry = new PridanorTelemetryMonitor(new PridanorProcessNetworkMonitor(), TestSupport.TempDirectory());
        using var bridge = new PridanorDesktopBridge(17970, mobile, telemetry, new PridanorAssistant(telemetry.Snapshot, telemetry.LagSnapshot, telemetry.IncidentsJson), () => accountShown++);
        bridge.Start();
        var http = TestSupport.Http;

        var page = await http.GetStringAsync(bridge.Endpoint + "/");
        Assert.Contains("<section id=\"account\">", page);
        Assert.Equal(PridanorReleaseCheck.Status(), await http.GetStringAsync(bridge.Endpoint + "/api/release"));
        Assert.StartsWith("{\"signedIn\":" + (PridanorCloudClient.Instance.SignedIn ? "true" : "false") + ",", await http.GetStringAsync(bridge.Endpoint + "/api/account"));
        Assert.Contains("\"measurementSource\":\"Windows XInput state observations\"", await http.GetStringAsync(bridge.Endpoint + "/api/controller"));
        Assert.Equal(mobile.StatusJson(), await http.GetStringAsync(bridge.Endpoint + "/api/mobile"));
        // Mobile access starts disabled, so its QR route answers 404.
        Assert.Contains("\"enabled\":false", mobile.StatusJson());
        Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync(bridge.Endpoint + "/api/mobile/qr")).StatusCode);

        using var post = await http.PostAsync(bridge.Endpoint + "/api/account", new StringContent("{}", Encoding.UTF8, "application/json"));
        Assert.Equal(HttpStatusCode.OK, post.StatusCode);
        Assert.Equal(1, accountShown);
        // An enabled value sent as a string rather than a boolean is rejected with 400.
        using var bad = await http.PostAsync(bridge.Endpoint + "/api/mobile", new StringContent("{\"enabled\":\"yes\"}"));
        Assert.Equal(HttpStatusCode.BadRequest, bad.StatusCode);
    }
}
