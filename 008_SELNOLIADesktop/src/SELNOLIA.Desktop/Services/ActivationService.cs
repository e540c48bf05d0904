/*
 * Returns the hardware identifier from HardwareIdService unchanged as the activation code.
 */
namespace SELNOLIA.Desktop.Services
{
    public class ActivationService
    {
        private readonly HardwareIdService _hardware;

        public ActivationService()
        {
            _hardware = new HardwareIdService();
        }

        public string ObtenerCodigoActivacion()
        {
            return _hardware.ObtenerHardwareId();
        }
    }
}
