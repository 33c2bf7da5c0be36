using System;
using System.IO;
using System.Linq;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Shared.Plugins;

namespace Plugins.CustomTitle;

[Plugin]
public class CustomTitlePlugin : IDisposable
{
    private readonly CustomTitleRetreiver customTitleRetreiver;
    private readonly JumpListRecentFileRetriever jumpListRecentFileRetriever;
    private readonly IDisposable appSettingsSubscription;

    public CustomTitlePlugin(
        GlobalAppSettings appSettings,
        JumpListRecentFileRetriever jumpListRecentFileRetriever,
        CustomTitleRetreiver customTitleRetreiver)
    {
        this.jumpListRecentFileRetriever = jumpListRecentFileRetriever;
        this.customTitleRetreiver = customTitleRetreiver;

        // The subscription is made before the initial snapshot is read, so a change arriving in
        // between is still applied; the handler only sets a flag, so running it twice does no
        // harm.
        appSettingsSubscription = appSettings.SafeSubscribe<IGlobalAppSettingsSnapshot>(OnAppSettingsChanged);

        var snapshot = appSettings.GetSnapshot();

        // Move the rules file from its old location to the new one.
        var oldFilePath = Path.Combine(snapshot.DataDir(), "plugins", "customtitle.rules");
        // The move must run before the default is created, or the new path would already hold the
        // default and a custom old file would be overwritten.
        MoveFileMaintainFileIfItIsPresent(
            oldFilePath, 
            customTitleRetreiver.GetLocalRulesFilePath());

        CreateDefaultRulesFileIfItIsMissing(
            customTitleRetreiver.GetLocalRulesFilePath());

        // The subscription does not deliver the current value, so the jump-list state is applied
        // once here.
        this.OnAppSettingsChanged(snapshot);
    }

    /// <summary>
    /// An old file equal to the default is deleted. A custom old file replaces the new one only
    /// when the new one is still the default; otherwise both stay. Any error is logged, never
    /// thrown.
    /// </summary>
    private void MoveFileMaintainFileIfItIsPresent(string oldFilePath, string newFilePath)
    {
        try
        {
            if (!File.Exists(oldFilePath))
                return;

            string DefaultRules = Resource.ku;
            
            // Check if old file is identical to the default rules - if it is, delete it.
            var oldFilePathIsTheDefault = File.ReadAllText(oldFilePath) == DefaultRules;
            if (oldFilePathIsTheDefault)
            {
                File.Delete(oldFilePath);
                return;
            }

            // If we have a custom file at old location, move it to the new location.
            if (File.Exists(newFilePath))
            {
                // But, if the new file does not equal the default, leave both files as they are.
                // Else delete it and move the file to the new location
                var newLocationisDefault = File.ReadAllText(newFilePath) == DefaultRules;
                if (!newLocationisDefault)
                {
                    return;
                }
                File.Delete(newFilePath);
            }
            EnsureDirectory(newFilePath);
            File.Move(oldFilePath, newFilePath);
        }
        catch (Exception e)
        {
            ApplicationLog.WriteError(e);
        }
    }

    /// <summary>
    /// Writes the default rules to the file if the file does not exist yet.
    /// </summary>
    private void CreateDefaultRulesFileIfItIsMissing(string fileName)
    {
        try
        {
            if (File.Exists(fileName))
                return;

            EnsureDirectory(fileName);
            File.WriteAllText(fileName, Resource.ku);
            ApplicationLog.WriteInfo("Created the default custom title rules file at {0}", fileName);
        }
        catch (Exception e)
        {
            ApplicationLog.WriteError(e);
        }
    }

    /// <summary>
    /// GetDirectoryName returns null for a root path, so nothing is created then.
    /// </summary>
    private static void EnsureDirectory(string filePath)
    {
        var directory = Path.GetDirectoryName(filePath);
        if (directory != null && !Directory.Exists(directory))
            Directory.CreateDirectory(directory);
    }

    void OnAppSettingsChanged(IGlobalAppSettingsSnapshot settingsSnapshot)
    {
        const string jumpListEnabledSettingsKey = "plugins.customTitle.jumpList.enabled";
        // Nullable so that a missing key reads as null rather than failing; null means disabled.
        bool? jumpListEnabled = settingsSnapshot.Get<bool?>(jumpListEnabledSettingsKey);

        this.jumpListRecentFileRetriever.SetIsEnabled(jumpListEnabled ?? false);
    }

    public void Dispose()
    {
        this.appSettingsSubscription.Dispose();
        // The plugin disposes the retriever it was given, so the container's singleton is unusable
        // after this.
        this.customTitleRetreiver.Dispose();
    }
}
