/*
 * EM encoder over a numbered port: open, close, read, write, and a bool-returning read.
 */
namespace Plugins.EM
{
    public interface IEMController
    {
        void OpenPort(int port);

        void ClosePort();

        void Read(byte[] bytes);

        void Write(byte[] bytes);

        bool TryRead(byte[] bytes);
    }
}
