/*
 * Three classes of tracked time: productive, unproductive or ignored.
 */
namespace Oblatix.CyveTor.Server.CyveTorApi;

public enum ProductivityType
{
    Productive,
    Unproductive,
    Ignore
}
