/*
 * Sends each command message to the debug log, and also to an on-screen notification when
 * ShowCommandNotifications is set.
 */
using GTA.UI;

namespace DogSquad
{
    public static class DogFeedback
    {
        public static void Notify(DogConfiguration config, string message)
        {
            CompatibilityChecks.LogDebug(message);
            if (config.ShowCommandNotifications)
            {
                Notification.Show(message);
            }
        }
    }
}
