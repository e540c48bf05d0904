/*
 * Shows a modal dialog for applying one expired-stock action (Merma, Devolución proveedor,
 * Cuarentena, or any other label passed in) to a single inventory alert. The constructor fills the
 * form from the alert and picks a default reason and warning text from the action label. The Apply
 * handler checks for an active session and for a quantity above zero that does not exceed the
 * alert's stock. It then builds an ExpiredInventoryActionRequest and closes with DialogResult
 * true, so callers should read Request only after a true result.
 */
using System;
using System.Globalization;
using System.Windows;

using SELNOLIA.Desktop.Models;
using SELNOLIA.Desktop.Services;

namespace SELNOLIA.Desktop.Views
{
    public partial class ExpiredInventoryActionWindow : Window
    {
        private readonly InventarioAlertaModel _alerta;
        private readonly string _tipoAccion;

        /// <summary>
        /// Stays null on cancel or failed validation and is set only once every check in
        /// BtnAplicar_Click passes.
        /// </summary>
        public ExpiredInventoryActionRequest? Request { get; private set; }

        public ExpiredInventoryActionWindow(InventarioAlertaModel alerta, string tipoAccion)
        {
            InitializeComponent();

            _alerta = alerta;
            _tipoAccion = tipoAccion;

            TxtTitulo.Text = tipoAccion;
            // A blank or whitespace-only lot number is shown as "N/A" rather than left empty.
            TxtProducto.Text = $"{alerta.Producto} | Estado: {alerta.Estado} | Lote: {(string.IsNullOrWhiteSpace(alerta.NumeroLote) ? "N/A" : alerta.NumeroLote)}";
            // Prefills the full alert stock in the current culture with at most two decimals, the
            // same culture the Apply handler parses with; for example, 12.5 appears as "12,5"
            // under a comma-decimal culture.
            TxtCantidad.Text = alerta.Existencia.ToString("0.##", CultureInfo.CurrentCulture);
            TxtDisponible.Text = alerta.Existencia.ToString("0.##", CultureInfo.CurrentCulture);
            // Unrecognised action labels fall back to the label itself as the reason, which the
            // user can still edit before applying.
            TxtMotivo.Text = tipoAccion switch
            {
                "Merma" => "Producto vencido retirado del inventario",
                "Devolución proveedor" => "Producto vencido enviado a devolución al proveedor",
                "Cuarentena" => "Producto bloqueado en cuarentena por vencimiento",
                _ => tipoAccion
            };
            // Only the on-screen warning depends on the label here; the dialog itself changes no
            // stock.
            TxtAdvertencia.Text = tipoAccion switch
            {
                "Merma" => "Esta acción descuenta la existencia, descuenta el lote si aplica y registra pérdida por vencimiento en Kardex y movimientos.",
                "Devolución proveedor" => "Esta acción descuenta la existencia y deja registro pendiente para devolución/nota de crédito del proveedor.",
                "Cuarentena" => "Esta acción bloquea el lote y descuenta la existencia disponible para evitar que se venda mientras se decide el destino final.",
                _ => "Revise la información antes de aplicar."
            };
        }

        private void BtnCancelar_Click(object sender, RoutedEventArgs e)
        {
            // Closes the dialog with a false result and leaves Request null.
            DialogResult = false;
        }

        private void BtnAplicar_Click(object sender, RoutedEventArgs e)
        {
            // A user id of zero or less is treated as "no session", and the dialog stays open.
            if (SessionService.UsuarioId <= 0)
            {
                SelnoliaMessageBox.Show(
                    "Sesión requerida",
                    "No hay una sesión de usuario activa para aplicar esta acción.",
                    SelnoliaMessageType.Warning,
                    this);
                return;
            }

            // NumberStyles.Number also accepts thousands separators and surrounding signs, so
            // "1.234,5" parses as 1234.5 under a Spanish culture.
            if (!decimal.TryParse(TxtCantidad.Text.Trim(), NumberStyles.Number, CultureInfo.CurrentCulture, out var cantidad))
            {
                SelnoliaMessageBox.Show(
                    "Cantidad inválida",
                    "Digite una cantidad válida.",
                    SelnoliaMessageType.Warning,
                    this);
                return;
            }

            if (cantidad <= 0)
            {
                SelnoliaMessageBox.Show(
                    "Cantidad requerida",
                    "La cantidad debe ser mayor que cero.",
                    SelnoliaMessageType.Warning,
                    this);
                return;
            }

            // The upper bound is the stock captured when the dialog opened; it is not re-read
            // before applying.
            if (cantidad > _alerta.Existencia)
            {
                SelnoliaMessageBox.Show(
                    "Cantidad excedida",
                    "La cantidad no puede superar la existencia disponible de la alerta.",
                    SelnoliaMessageType.Warning,
                    this);
                return;
            }

            // Motivo and Observacion are trimmed, and the user id is taken from the session at
            // apply time.
            Request = new ExpiredInventoryActionRequest
            {
                ProductoId = _alerta.ProductoId,
                LoteId = _alerta.LoteId,
                SucursalId = _alerta.SucursalId,
                Producto = _alerta.Producto,
                NumeroLote = _alerta.NumeroLote,
                TipoAccion = _tipoAccion,
                Cantidad = cantidad,
                Motivo = TxtMotivo.Text.Trim(),
                Observacion = TxtObservacion.Text.Trim(),
                UsuarioId = SessionService.UsuarioId
            };

            // A true result closes the dialog and tells the caller that Request is filled.
            DialogResult = true;
        }
    }
}
