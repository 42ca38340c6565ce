using System.Linq;
using Xunit;

public class JobTests
{
    [Fact]
    public void Job02_OnlineDataFromTheSheets()
    {
        using Harness h = new Harness();
        h.ServeSheets(ifscl: "3.6.1.0", lc: "0.9.0.0", ifsclURL: h.url + "/ifscl.zip", lcURL: h.url + "/lc/build.meta");
        h.Start();
        h.Until(() => OnlineDataRetriever.state == OnlineDataRetriever.State.Obtained, what: "online data");
        Assert.Equal(Version.CreateFromNumbers(3, 6, 1, 0), OnlineData.Get(Game.IFSCL).curVerNum);
        Assert.Equal(h.url + "/lc/build.meta", OnlineData.Get(Game.LyokoConquerors).URL);
        Assert.Equal(Version.CreateFromNumbers(1, 4, 2, 17), OnlineData.Get(Game.Nothing).curVerNum);
        h.Until(() => h.Updater.state == UpdaterManager.State.Uninstalled, what: "IFSCL uninstalled");
        Assert.Equal(RentavexVersionManager.State.Updated, RentavexVersionManager.instance.state);
    }

    [Fact]
    public void Job02_MaintenanceModeAndNoConnexion()
    {
        using (Harness h = new Harness())
        {
            h.ServeSheets(mode: "2");
            h.Start();
            h.Until(() => h.Updater.state == UpdaterManager.State.MaintenanceMode, what: "maintenance");
            Assert.Equal(RentavexVersionManager.State.MaintenanceMode, RentavexVersionManager.instance.state);
        }
        using (Harness h = new Harness(server: false))
        {
            h.Start();
            h.Until(() => h.Updater.state == UpdaterManager.State.NoConnexion, what: "no connexion");
            h.Frames(5);
            Assert.False(h.Active("RefreshButton"));
            h.Until(() => h.Active("RefreshButton"), 8, "refresh button");
            Assert.Contains("RefreshButtonText: \"Refresh\"", h.Screen());
        }
    }
}
