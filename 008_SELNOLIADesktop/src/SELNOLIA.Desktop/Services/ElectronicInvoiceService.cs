/*
 * Produces electronic invoice XML by passing its four arguments unchanged to a private
 * ECFGeneratorService instance that it creates in its constructor.
 */
namespace SELNOLIA.Desktop.Services
{
    public class ElectronicInvoiceService
    {
        private readonly ECFGeneratorService
            _xmlGenerator;

        public ElectronicInvoiceService()
        {
            _xmlGenerator =
                new ECFGeneratorService();
        }

        public string GenerarFacturaElectronica(
            string ecf,
            string rnc,
            string cliente,
            decimal total)
        {
            return _xmlGenerator.GenerarXmlFactura(
                ecf,
                rnc,
                cliente,
                total);
        }
    }
}
