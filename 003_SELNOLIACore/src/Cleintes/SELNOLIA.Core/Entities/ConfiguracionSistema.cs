/*
 * Internal type with no members except an empty parameterless constructor.
 */
namespace SELNOLIA.Core.Entities;

internal class ConfiguracionSistema
{
    public ConfiguracionSistema()
    {
    }
}
