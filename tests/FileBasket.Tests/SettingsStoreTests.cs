/*
 * SettingsStore against a temporary data folder. On Linux LocalApplicationData follows
 * XDG_DATA_HOME and must exist, so it is created and set before SettingsStore is first used,
 * which keeps the real user's file untouched.
 */
using FileBasket.Models;
using FileBasket.Services;
using Xunit;

namespace FileBasket.Tests;

public sealed class SettingsStoreTests
{
    static SettingsStoreTests()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("filebasket-data-").FullName);
    }

    [Fact]
    public void SavedSettingsLoadBackAndAnUnreadableFileGivesDefaults()
    {
        SettingsStore.Save(new AppSettings { DuplicateAction = DuplicateAction.Overwrite, TargetDirectory = "/tmp/target" });

        var loaded = SettingsStore.Load();
        Assert.Equal(DuplicateAction.Overwrite, loaded.DuplicateAction);
        Assert.Equal("/tmp/target", loaded.TargetDirectory);

        File.WriteAllText(SettingsStore.SettingsPath, "{ not json");
        var defaults = SettingsStore.Load();
        Assert.Equal(DuplicateAction.Rename, defaults.DuplicateAction);
        Assert.Equal(string.Empty, defaults.TargetDirectory);
    }
}
