/*
 * Builds EslImageInfo objects in memory to check how image transfer flags map to a label's
 * TotalStatus. It also stores an imageless page twice through ImageTableHelper.UpdateImageInTable
 * to check that only the first store counts as a change.
 */
using EslNetworkController;
using Xunit;
using static Mivanix.EslControl.EslImageInfo;

namespace Mivanix.EslControl.Tests
{
    [Collection("Engine")]
    public class ImageStatusTests
    {
        public ImageStatusTests(EngineFixture engine)
        {
        }

        /// <summary> The label state shown for a linked label whose images are in these transfer states. </summary>
        private static TotalStatusSeverity StateOf(params UpdateFlags[] images)
        {
            // The MAC and Id are fixed; only the image statuses vary between calls.
            var info = new EslImageInfo(new MAC_Address("B2000F01")) { Id = "image-state-test" };
            info.Images.AddRange(images.Select(status => new EslImage { Status = status }));
            // Masked to the three image flags so that other bits of TotalStatus do not affect the
            // comparison; Ok then means none of them is set.
            return info.TotalStatus & (TotalStatusSeverity.Pending | TotalStatusSeverity.Image_failed | TotalStatusSeverity.Image_error);
        }

        [Fact]
        public void The_image_transfer_flags_decide_the_label_state()
        {
            Assert.Equal(TotalStatusSeverity.Ok, StateOf(UpdateFlags.ImgUpd_Completed, UpdateFlags.ImageOk));
            // All completed or ok gives no flag, while a single queued image makes the label
            // pending.
            Assert.Equal(TotalStatusSeverity.Pending, StateOf(UpdateFlags.ImgUpd_Completed, UpdateFlags.ImgUpd_Queued));
            // A retry is pending and failed at once; an aborted transfer counts as failed.
            Assert.Equal(TotalStatusSeverity.Pending | TotalStatusSeverity.Image_failed, StateOf(UpdateFlags.ImgUpd_PendingRetry));
            Assert.Equal(TotalStatusSeverity.Pending | TotalStatusSeverity.Image_failed, StateOf(UpdateFlags.ImgUpd_Aborted));
            // An error sets Image_error, not Image_failed.
            Assert.Equal(TotalStatusSeverity.Pending | TotalStatusSeverity.Image_error, StateOf(UpdateFlags.ImgUpd_Error));
            // A linked label without any image has failed.
            Assert.Equal(TotalStatusSeverity.Pending | TotalStatusSeverity.Image_error, StateOf());
        }

        [Fact]
        public void A_page_without_an_image_is_stored_as_changed_only_once()
        {
            var mac = new MAC_Address("B2000F09");
            var info = new EslImageInfo(mac) { Id = "imageless" };
            try
            {
                var image = new EslImage { Page = 0 };
                // The first store counts as a change.
                Assert.True(ImageTableHelper.UpdateImageInTable(mac, ref info, ref image));
                image = new EslImage { Page = 0 };
                // Storing an identical imageless page again returns false.
                Assert.False(ImageTableHelper.UpdateImageInTable(mac, ref info, ref image));
            }
            finally
            {
                // Deletes whatever was stored for the MAC, even when an assertion failed.
                ImageTableHelper.ProcessImageDeletesForMac(mac);
            }
        }
    }
}
