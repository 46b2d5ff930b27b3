/*
 * Checks that AppSettings keeps a company file and an agent id for each username, shares one
 * install id across users, and writes them to a settings file under the data folder that the
 * static constructor sets up.
 */
namespace WelreTro.Tests;

public class AppSettingsTests
{
    /// <summary>
    /// A new folder name for each run, so earlier runs leave nothing behind.
    /// </summary>
    private static readonly string DataHome = Path.Combine(Path.GetTempPath(), "welretro-tests-" + Guid.NewGuid().ToString("N"));

    static AppSettingsTests()
    {
        // LocalApplicationData is XDG_DATA_HOME here, and only once it exists: a fresh folder, set
        // before AppSettings is first used, keeps the tests off the real settings file.
        Directory.CreateDirectory(DataHome);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataHome);
    }

    [Fact]
    public void EachUsernameKeepsItsOwnCompanyFileAndAgentId()
    {
        string installId = AppSettings.InstallId;
        AppSettings.Username = "alice";
        AppSettings.CompanyFilePath = @"C:\Books\Alice.qbw";
        AppSettings.AgentId = "agent-alice";

        AppSettings.Username = "bob";
        // A user with no saved values reads an empty agent id.
        Assert.Equal("", AppSettings.AgentId);
        AppSettings.CompanyFilePath = @"C:\Books\Bob.qbw";
        AppSettings.AgentId = "agent-bob";

        // Switching back with "Alice" expects usernames to match regardless of case.
        AppSettings.Username = "Alice";
        Assert.Equal((@"C:\Books\Alice.qbw", "agent-alice"), (AppSettings.CompanyFilePath, AppSettings.AgentId));
        AppSettings.Username = "bob";
        Assert.Equal((@"C:\Books\Bob.qbw", "agent-bob"), (AppSettings.CompanyFilePath, AppSettings.AgentId));
        Assert.Equal(installId, AppSettings.InstallId);
        Assert.Contains("agent-alice", File.ReadAllText(Path.Combine(DataHome, "PririnoQbConnector", "settings.json")));
    }
}
