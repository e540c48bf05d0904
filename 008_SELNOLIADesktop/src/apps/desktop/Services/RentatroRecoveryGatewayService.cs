/*
 * Recovery email gateway whose only method always throws InvalidOperationException, directing
 * callers to company SMTP or support-based recovery.
 */
namespace SELNOLIA.Desktop.Services;

public class RentatroRecoveryGatewayService
{
    public void Enviar(string destinatario, string asunto, string cuerpo)
    {
        throw new InvalidOperationException("El envio automatico de RENTATRO esta pendiente de renovacion segura. Configure el SMTP de su empresa o use la recuperacion por soporte.");
    }
}
