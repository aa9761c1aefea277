/*
 * Declares three void callback types; two receive EventArgs, one EslImageInfo and UpdateFlags.
 */
namespace Mivanix.EslControl
{
    public delegate void DataEventDelegate(EventArgs e);
    public delegate void TemplateEventDelegate(EventArgs e);
    public delegate void ProductEventDelegate(EslImageInfo EslInfo, UpdateFlags UpdateFlags);
}
