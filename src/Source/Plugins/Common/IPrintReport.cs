/*
 * Receives the text progress messages a plug-in reports while it runs.
 */
namespace Plugins.Common
{
    public interface IPrintReport
    {
        void Message(string message);
    }
}
