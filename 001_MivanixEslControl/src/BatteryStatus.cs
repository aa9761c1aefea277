
/*
 * Reads a battery level from image info, falling back to eUnknown when none is reported.
 */
namespace Mivanix.EslControl
{
    public static class BatteryStatus
    {
        public static BatteryLevels GetBatteryStatus(EslImageInfo eslInfo)
        {
            if (eslInfo == null)
                return BatteryLevels.eUnknown;

            // The Esl object's status wins over the info's own status when both are set.
            return eslInfo.Esl?.BatteryStatus ?? eslInfo.BatteryStatus ?? BatteryLevels.eUnknown;
        }
    }
}
