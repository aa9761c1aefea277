/*
 * Settable rectangle with an ID: X, Y position, width and height.
 */
namespace Mivanix.EslControl
{
    public class EslImageSection
    {
        public int ID { get; set; }
        public int X { get; set; }
        public int Y { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
    }
}
