/*
 * Internal class holding no state; its constructor has an empty body.
 */
namespace SELNOLIA.Core.Entities;

internal class Licencia
{
    public Licencia()
    {
    }
}
