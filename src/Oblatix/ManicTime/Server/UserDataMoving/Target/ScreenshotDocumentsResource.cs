/*
 * Data holder that identifies one screenshot by user id, environment, time and sequence number,
 * with a Create factory that copies its four arguments into the properties.
 */
using System;
using Oblatix.ManicTime.Server.SharedReports;

namespace Oblatix.ManicTime.Server.UserDataMoving.Target;

public class ScreenshotDocumentsResource
{
    public string OpenIdConnectUserId { get; set; }
    
    public string EnvironmentId { get; set; }
    
    public DateTimeOffset ScreenshotTime { get; set; }
    
    public long Sequence { get; set; }
    
    /// <summary>
    /// The first parameter has the same name as the property. In the initializer, the left side
    /// binds to the new object's property and the right side to the parameter.
    /// </summary>
    public static ScreenshotDocumentsResource Create(string OpenIdConnectUserId, string environmentId, DateTimeOffset screenshotTime, long sequence)
    {
        return new ScreenshotDocumentsResource
        {
            OpenIdConnectUserId = OpenIdConnectUserId,
            EnvironmentId = environmentId,
            ScreenshotTime = screenshotTime,
            Sequence = sequence
        };
    }
}
