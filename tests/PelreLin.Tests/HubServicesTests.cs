/*
 * Tests the hub services through the JSON files they keep under the PelreLin application-data
 * folder. StoreService installs, updates and migrates apps, RelayService checks a relay against a
 * local StandIn server, and CodexPoolService takes the Codex config over from a connected relay.
 * Tests delete the files they depend on first, since a new service instance reads what an earlier
 * one saved.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using PelreLin.Desktop.Services;
using PelreLin.StandInServer;
using Xunit;

namespace PelreLin.Tests;

public class HubServicesTests
{
    /// <summary>
    /// Under TestHome this resolves inside its redirected config folder.
    /// </summary>
    private static string AppData => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PelreLin");

    private static void Reset(params string[] files)
    {
        Directory.CreateDirectory(AppData);
        foreach (var f in files) File.Delete(Path.Combine(AppData, f));
    }

    [Fact]
    public void Store_InstallsKeepsAfterReload_AndRefusesBuiltinUninstall()
    {
        Reset("store.json");
        var store = new StoreService(new LoggingService());
        var changed = 0;
        store.Changed += () => changed++;

        Assert.True(store.Install("timer"));
        Assert.Equal(1, changed);
        // A fresh instance already sees the install, so it reached store.json rather than staying
        // only in memory.
        Assert.True(new StoreService(new LoggingService()).IsInstalled("timer"));

        Assert.True(store.IsInstalled("capture"));
        // capture is installed without being asked for and cannot be uninstalled; installing mail
        // is refused as well.
        Assert.False(store.Uninstall("capture"));
        Assert.False(store.Install("mail"));
        Assert.True(store.Uninstall("timer"));
        Assert.False(store.IsInstalled("timer"));
    }

    [Fact]
    public void Store_CountsOlderRecordedVersionAsUpdate()
    {
        Directory.CreateDirectory(AppData);
        // store.json maps app ids to recorded versions; only the older codex entry counts, so
        // timer's 1.0.0 is not an update.
        File.WriteAllText(Path.Combine(AppData, "store.json"), "{\"codex\":\"0.0.1\",\"timer\":\"1.0.0\"}");
        var store = new StoreService(new LoggingService());
        Assert.Equal(1, store.CheckUpdates());
        Assert.True(store.GetView("codex")!.HasUpdate);
    }

    [Fact]
    public void Store_MigratesFencesFromExistingLayout_OnlyOnce()
    {
        Reset("store.json");
        var log = new LoggingService();
        var layoutStore = new FenceLayoutStore(log);
        layoutStore.Save(new FenceLayoutModel { Fences = [new FenceRectModel { Id = "a" }] });

        var store = new StoreService(log);
        Assert.False(store.IsInstalled("desktop-fences"));
        Assert.True(store.TryMigrateDesktopFencesFromLayout());
        Assert.True(store.IsInstalled("desktop-fences"));
        Assert.True(store.Uninstall("desktop-fences"));

        var restarted = new StoreService(log);
        // The layout file still exists, so this refusal comes from the store remembering the first
        // migration, which keeps the uninstall from being undone.
        Assert.False(restarted.TryMigrateDesktopFencesFromLayout());
        Assert.False(restarted.IsInstalled("desktop-fences"));
        File.Delete(layoutStore.FilePath);
    }

    [Fact]
    public async Task Relay_TestAndQuota_AgainstStandInServer()
    {
        // Port 0 lets the server take any free port, which is read back from Urls below.
        await using var server = StandIn.Create(["--port", "0", "--relay-key", "sk-good", "--models", "a,b,c",
            "--quota-total-usd", "20", "--quota-used-usd", "5"]);
        await server.StartAsync();
        Reset("relay.json");
        var relay = new RelayService(new LoggingService());
        relay.UpdateActive(p =>
        {
            p.BaseUrl = server.Urls.First() + "/v1";
            p.ApiKey = "sk-good";
        });

        await relay.TestAsync();
        await relay.RefreshQuotaAsync();
        var profile = relay.Profiles.Single();
        Assert.True(profile.LastTestOk);
        Assert.Equal(3, profile.LastModelCount);
        // With 20 total and 5 used, 15 remain: 15 over 20 is 75 percent, shown as $15.00.
        Assert.Equal(75, profile.QuotaPercent, 3);
        Assert.Equal("$15.00", profile.QuotaAvailableText);

        relay.UpdateActive(p => p.ApiKey = "sk-wrong");
        await relay.TestAsync();
        // profile is the object fetched earlier, so TestAsync updates it in place; the wrong key
        // is rejected with a message naming 401.
        Assert.False(profile.LastTestOk);
        Assert.Contains("401", profile.LastTestMessage);
    }

    [Fact]
    public void RelayConnect_ThenPoolTakesOverConfig()
    {
        Reset("relay.json", "codex-pool.json");
        var log = new LoggingService();
        var relay = new RelayService(log);
        relay.UpdateActive(p => { p.BaseUrl = "http://127.0.0.1:9/v1"; p.ApiKey = "k"; });
        var pool = new CodexPoolService(log);

        // With no accounts, the pool refuses to connect.
        Assert.False(pool.Connect(relay).Ok);

        relay.Connect();
        Assert.True(relay.IsConnected);
        // Connecting the relay writes its base_url into config.toml under the CODEX_HOME that
        // TestHome sets.
        var config = File.ReadAllText(Path.Combine(Environment.GetEnvironmentVariable("CODEX_HOME")!, "config.toml"));
        Assert.Contains("base_url = \"http://127.0.0.1:9/v1\"", config);

        pool.Upsert(new CodexAccount { Email = "a@b.c" });
        Assert.True(pool.Connect(relay).Ok);
        // Once an account exists, the pool takes over: the relay no longer counts as directly
        // connected but reports the pool as connected.
        Assert.False(relay.IsConnected);
        Assert.True(relay.IsPoolConnected());
        Assert.True(pool.Settings.Connected);

        pool.Disconnect();
        Assert.False(pool.Settings.Connected);
    }
}
