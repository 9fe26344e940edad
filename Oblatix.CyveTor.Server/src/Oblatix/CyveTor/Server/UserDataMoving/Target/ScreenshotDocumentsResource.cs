/*
 * Plain data shape that identifies a screenshot by user, environment, time and sequence number.
 */
namespace Oblatix.CyveTor.Server.UserDataMoving.Target
{
    public class ScreenshotDocumentsResource
    {
        public string OpenIdConnectUserId { get; set; }
        public string EnvironmentId { get; set; }
        public DateTimeOffset ScreenshotTime { get; set; }
        public long Sequence { get; set; }

        /// <summary>
        /// Copies its four arguments into a new instance; in the initializer the left side names
        /// the property and the right side the parameter of the same name.
        /// </summary>
        public static ScreenshotDocumentsResource Create(
            string OpenIdConnectUserId,
            string environmentId,
            DateTimeOffset screenshotTime,
            long sequence)
        {
            return new ScreenshotDocumentsResource
            {
                OpenIdConnectUserId = OpenIdConnectUserId,
                EnvironmentId = environmentId,
                ScreenshotTime = screenshotTime,
                Sequence = sequence,
            };
        }
    }
}
