/*
 * Wraps the native EM card functions in EMCardNative behind IEMController, so each method forwards
 * to one native call and treats a nonzero return code as failure. EMPlugin opens the port first,
 * then polls TryRead, writes, reads back, and closes the port in its cleanup.
 */
namespace Plugins.EM
{
    using System;

    public class EMController : IEMController
    {
        public void OpenPort(int port)
        {
            // Opens the configured COM port at a fixed 19200 baud; the port number is passed
            // through unchecked, and only EMPlugin.Validate keeps it at 1 or above.
            var initResult = EMCardNative.rf_init_com(port, 19200);
            if (initResult != 0)
            {
                throw new Exception("rf_init_com failed with error " + initResult);
            }
        }

        public void ClosePort()
        {
            var closePortResult = EMCardNative.rf_ClosePort();
            if (closePortResult != 0)
            {
                throw new Exception("rf_ClosePort failed with error " + closePortResult);
            }
        }

        public void Read(byte[] bytes)
        {
            var readResult = EMCardNative.Read_Em4001(bytes);
            if (readResult != 0)
            {
                throw new Exception("Read_Em4001 failed with error " + readResult);
            }
        }

        public void Write(byte[] bytes)
        {
            var writeResult = EMCardNative.Encode_Em4200(0, bytes);
            if (writeResult != 0)
            {
                throw new Exception("Encode_Em4200 failed with error " + writeResult);
            }
        }

        /// <summary>
        /// Unlike the other methods, a nonzero status returns false instead of throwing, so a
        /// polling loop such as EMPlugin.WaitForCardReady can retry it.
        /// </summary>
        public bool TryRead(byte[] bytes)
        {
            var readResult = EMCardNative.Encode_Em4200(0, bytes);
            if (readResult != 0)
            {
                return false;
            }

            return true;
        }
    }
}
