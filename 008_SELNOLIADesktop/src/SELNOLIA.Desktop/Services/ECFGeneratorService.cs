/*
 * Builds an electronic invoice as an XML string with four elements: e-CF number, RNC, client and
 * total. The three text values are XML-escaped.
 */
using System.Security;
using System.Text;

namespace SELNOLIA.Desktop.Services
{
    public class ECFGeneratorService
    {
        public string GenerarXmlFactura(
            string ecf,
            string rnc,
            string cliente,
            decimal total)
        {
            var xml = new StringBuilder();

            xml.AppendLine("<?xml version=\"1.0\"?>");
            xml.AppendLine("<FacturaElectronica>");
            xml.AppendLine($"<ECF>{SecurityElement.Escape(ecf)}</ECF>");
            xml.AppendLine($"<RNC>{SecurityElement.Escape(rnc)}</RNC>");
            xml.AppendLine($"<Cliente>{SecurityElement.Escape(cliente)}</Cliente>");
            // The total is not escaped. It is formatted with the current thread culture's default
            // decimal format.
            xml.AppendLine($"<Total>{total}</Total>");
            xml.AppendLine("</FacturaElectronica>");

            return xml.ToString();
        }
    }
}
