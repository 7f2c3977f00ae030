using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Screenshots.Settings;

namespace Oblatix.ManicTime.Server.Screenshots;

/// <summary>
/// Screenshots are kept in one folder per user, under the screenshot settings' folder or, without
/// one, under Screenshots in the data folder.
/// </summary>
public class ScreenshotsDiagnosticsService(GlobalAppSettings globalAppSettings)
{
    public Task DeleteScreenshotsForUserAsync(string userId, CancellationToken cancellationToken)
    {
        var settings = globalAppSettings.GetSnapshot();
        var userDir = Path.Combine(settings.GetScreenshotsSettings().Dir ?? Path.Combine(settings.DataDir(), "Screenshots"), userId);
        if (Directory.Exists(userDir))
            Directory.Delete(userDir, true);
        return Task.CompletedTask;
    }
}
