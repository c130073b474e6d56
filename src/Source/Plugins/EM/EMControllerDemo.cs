/*
 * Simulates the EM device in memory so demo mode runs without hardware: Write stores bytes at the
 * start of a MemoryStream and Read copies them back, so a read after a write returns what was
 * written.
 */
namespace Plugins.EM
{
    using System.IO;

    public class EMControllerDemo : IEMController
    {
        private MemoryStream stream;

        public EMControllerDemo()
        {
            this.stream = new MemoryStream();
        }

        public void OpenPort(int port)
        {
        }

        public void ClosePort()
        {
        }

        public void Read(byte[] bytes)
        {
            this.stream.Seek(0, SeekOrigin.Begin);
            // Before any Write the stream is empty, so Read copies nothing and leaves the caller's
            // buffer unchanged.
            this.stream.Read(bytes, 0, bytes.Length);
        }

        public void Write(byte[] bytes)
        {
            this.stream.Seek(0, SeekOrigin.Begin);
            this.stream.Write(bytes, 0, bytes.Length);
        }

        private int tryReadCount = 0;

        public bool TryRead(byte[] bytes)
        {
            // Only every fourth call succeeds: calls 1 to 3 return false and call 4 reads and
            // returns true, which exercises the retry path of the polling loop.
            if (++this.tryReadCount % 4 == 0)
            {
                this.Read(bytes);
                return true;
            }

            return false;
        }
    }
}
