/*
 * Sets up two roles and one user in each. Only the "Watch" role holds the BaseStationOffline
 * permission. A base station is added and then removed so that it goes offline. Only the user in
 * the watching role should get a BaseStationOffline notification, and it must name the station's
 * MAC. Once marked read, it must stay gone after the unmarked table is reloaded. The finally block
 * removes the notifications and users and calls UpdateRole again for both roles.
 */
using System.Net;
using EslNetworkController;
using Xunit;
using static Mivanix.EslControl.NotificationsHandler;

namespace Mivanix.EslControl.Tests
{
    [Collection("Engine")]
    public class NotificationTests
    {
        public NotificationTests(EngineFixture engine)
        {
        }

        [Fact]
        public void A_lost_base_station_is_announced_to_the_users_whose_role_asks_for_it()
        {
            AccountTableHelper.UpdateRole("Watch", new Dictionary<Permission, bool> { { Permission.BaseStationOffline, true } });
            AccountTableHelper.UpdateRole("Quiet", new Dictionary<Permission, bool> { { Permission.ViewLogs, true } });
            AccountTableHelper.CreateUser("Nora", "pw", 2, "Watch");
            AccountTableHelper.CreateUser("Otto", "pw", 2, "Quiet");
            try
            {
                var mac = new MAC_Address("0012A1B2C3D4");
                EslBaseStation ebs = EbsController.AddBaseStation(IPAddress.Parse("10.9.8.7"), 7353, EslBaseStationVariant.EBS50, mac);
                // Pauses 300 ms between adding and removing the station.
                Thread.Sleep(300);
                EbsController.RemoveBaseStation(ebs);

                Notification note = Assert.Single(GetUnmarkedNotifications("Nora"), n => n.Type == NotificationType.BaseStationOffline);
                Assert.Contains(mac.ToHex48String(), note.Message);
                Assert.Empty(GetUnmarkedNotifications("Otto"));

                // Marked as read: gone for that user, also after a reload from the database.
                RemoveNotification("Nora", note.Id);
                ReadUnmarkedNotificationsTable();
                Assert.DoesNotContain(GetUnmarkedNotifications("Nora"), n => n.Id == note.Id);
            }
            finally
            {
                RemoveNotifications("Nora");
                AccountTableHelper.DeleteUser("Nora");
                AccountTableHelper.DeleteUser("Otto");
                // Called here with only the role name, unlike the permission map used during
                // setup.
                AccountTableHelper.UpdateRole("Watch");
                AccountTableHelper.UpdateRole("Quiet");
            }
        }
    }
}
