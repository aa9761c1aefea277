namespace Mivanix.EslControl
{
    public static class BleLabelListHelper
    {
        /// <summary>
        /// Records an externally received BLE observation (RSSI, battery, shown image id) on the
        /// live BLE label with this MAC. Values that are null are left as they are.
        /// </summary>
        /// <returns>The BLE label, or null when no live BLE label has this MAC.</returns>
        public static BLE_Label RegisterBleObservation(MAC_Address mac, int? rssi, int? batteryPercent, int? imageId)
        {
            BLE_Label label;
            lock (EslNetworkController.EslList)
            {
                if (!EslNetworkController.EslList.TryGetValue(mac.Int64, out EslLabel esl) || (label = esl as BLE_Label) is null)
                    return null;
            }

            if (rssi.HasValue)
                label.Rssi = rssi;
            if (batteryPercent.HasValue)
            {
                // There is no 10-19 % level; below 20 % counts as empty.
                int p = batteryPercent.Value;
                label.StatusInfo.BatteryStatus = p >= 80 ? BatteryLevels.Range_80_100 : p >= 60 ? BatteryLevels.Range_60_79 :
                                                 p >= 40 ? BatteryLevels.Range_40_59 : p >= 20 ? BatteryLevels.Range_20_39 : BatteryLevels.Range_0_9;
            }
            if (imageId.HasValue)
                label.StatusInfo.ImageId = imageId;
            return label;
        }
    }
}
