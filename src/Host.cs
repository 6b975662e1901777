/*
 * Declares a host type that keeps a reference to a USB device observer.
 */
namespace Valmebex.Communications.USB
{
    public class Host
    {
        /// <summary>
        /// Observer instances can only come from USBDeviceObserver.GetObserver, because its
        /// constructor is private.
        /// </summary>
        private USBDeviceObserver Observer;
    }
}
