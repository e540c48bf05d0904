/*
 * Internal class with only an empty constructor; it stores no data.
 */
namespace SELNOLIA.Core.Entities;

internal class ConfiguracionBaseDatos
{
    public ConfiguracionBaseDatos()
    {
    }
}
