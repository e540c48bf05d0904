/*
 * Internal class without fields or properties; construction does nothing else.
 */
namespace SELNOLIA.Core.Entities;

internal class DispositivoAutorizado
{
    public DispositivoAutorizado()
    {
    }
}
