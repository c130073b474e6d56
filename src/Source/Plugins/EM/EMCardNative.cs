/*
 * P/Invoke declarations for the MasterRD native library: open and close a serial port, read an
 * EM4001 tag and encode an EM4200 tag through caller-supplied byte buffers.
 */
namespace Plugins.EM
{
    using System.Runtime.InteropServices;

    internal static class EMCardNative
    {
        [DllImport("MasterRD")]
        public static extern int rf_init_com(int port, int baud);

        [DllImport("MasterRD")]
        public static extern int rf_ClosePort();

        [DllImport("MasterRD")]
        public static extern int Read_Em4001(byte[] data);

        [DllImport("MasterRD")]
        public static extern int Encode_Em4200(int mode, byte[] data);
    }
}
