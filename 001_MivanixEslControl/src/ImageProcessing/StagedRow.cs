/*
 * Holds one decoded page image with its MAC, page, image id, device settings, owning info and file
 * name, ready to commit.
 */
using SkiaSharp;

namespace Mivanix.EslControl.ImageProcessing
{
    public sealed record StagedRow(
        MAC_Address Mac,
        byte PageId,
        int ImageId,
        SKBitmap Bitmap,
        EslLedSettings? Led,
        EslNfcSettings? Nfc,
        EslButtonSettings? Button,
        EslImageInfo Info,
        string FileName);
}
