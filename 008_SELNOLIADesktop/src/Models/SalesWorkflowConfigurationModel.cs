/*
 * Holds the sales workflow settings: a mode string that matches one of three constants, plus a
 * pre-sale switch. The permission flags below are derived from these two values, and every mode
 * comparison ignores case.
 */
namespace SELNOLIA.Desktop.Models;

public sealed class SalesWorkflowConfigurationModel
{
    public const string ModoDirecta = "Directa";
    public const string ModoMostradorCaja = "MostradorCaja";
    public const string ModoMixta = "Mixta";

    public bool PreventaActiva { get; set; }

    public string ModalidadVenta { get; set; } = ModoDirecta;

    /// <summary>
    /// Direct sales are allowed in Directa or Mixta mode; any other string, including an unknown
    /// one, gives false.
    /// </summary>
    public bool PermiteVentaDirecta =>
        ModalidadVenta.Equals(ModoDirecta, StringComparison.OrdinalIgnoreCase) ||
        ModalidadVenta.Equals(ModoMixta, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Counter pre-sale needs both the switch on and the mode set to MostradorCaja or Mixta.
    /// </summary>
    public bool PermitePreventaMostrador =>
        PreventaActiva &&
        (ModalidadVenta.Equals(ModoMostradorCaja, StringComparison.OrdinalIgnoreCase) ||
         ModalidadVenta.Equals(ModoMixta, StringComparison.OrdinalIgnoreCase));

    public int MinutosVencimientoPreventa { get; set; } = 120;
    public bool MostrarVendedorEnFactura { get; set; }
    public bool ReservarInventarioPreventa { get; set; }

    /// <summary>
    /// A null argument throws here, because Equals is called on it as an instance method.
    /// </summary>
    public static bool EsModalidadValida(string modalidad) =>
        modalidad.Equals(ModoDirecta, StringComparison.OrdinalIgnoreCase) ||
        modalidad.Equals(ModoMostradorCaja, StringComparison.OrdinalIgnoreCase) ||
        modalidad.Equals(ModoMixta, StringComparison.OrdinalIgnoreCase);
}
