/*
 * Keeps user notifications in a JSON file, and removes a user's e-mail reports from the
 * "emailReports" setting held by a settings updater.
 */
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.Notifications;

public record Notification(int Id, int UserId, string Text);

/// <summary>
/// Notifications of users, kept in notifications.json.
/// </summary>
public class NotificationService(IGlobalAppSettingsSnapshot settings)
{
    private readonly JsonFile<List<Notification>> _notifications = new(settings.DataDir(), "notifications.json");

    public Task DeleteAllForUser(int userId, CancellationToken cancellationToken)
    {
        // Removes every notification of the user; a user with none leaves the list unchanged.
        _notifications.Update(notifications => notifications.RemoveAll(a => a.UserId == userId));
        return Task.CompletedTask;
    }
}

public static class EmailReportSettingsExtensions
{
    /// <summary>
    /// Removes the e-mail reports addressed to the user from the "emailReports" settings.
    /// </summary>
    public static void CollectUserEmailReportGarbage(this GlobalAppSettingsUpdater updater, int userId, ILogger logger, TimeProvider timeProvider)
    {
        // A null result returns here with nothing changed.
        var reports = updater.Get<JObject[]>("emailReports");
        if (reports == null)
            return;

        // Reports without a "userId" read as null, which never equals userId, so they are kept.
        var kept = reports.Where(a => a.Value<int?>("userId") != userId).ToArray();
        // When nothing was removed, there is no Set and no log line.
        if (kept.Length == reports.Length)
            return;

        // Only the updater's copy changes; the caller must still call CommitAsync. Example: 5
        // reports, 2 of them the user's, keeps 3 and logs 2.
        updater.Set("emailReports", kept);
        logger.LogInformation("Removed {Count} e-mail reports of user {UserId} at {Time}", reports.Length - kept.Length, userId, timeProvider.GetUtcNow());
    }
}
