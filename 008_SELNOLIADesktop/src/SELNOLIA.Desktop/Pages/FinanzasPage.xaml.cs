/*
 * WPF page that lists the open accounts receivable and accounts payable stored in SQL Server,
 * shows summary figures for them, and applies payments or abonos to the selected account. On
 * Loaded it fills the payment-method combo and then calls CargarFinanzas. CargarFinanzas computes
 * the totals and the overdue and due-soon counts, then fills the grid with rows built by
 * ObtenerMovimientos, using the filter controls. Selecting a row loads that account's movement
 * history. Applying a payment sends it to the receivable or payable service according to the row's
 * EsCuentaPorCobrar flag and then reloads everything. Each database action runs inside
 * SafeActionService.Ejecutar with its own connection, error title and user message.
 */
using Microsoft.Data.SqlClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using SELNOLIA.Desktop.Services;
using SELNOLIA.Desktop.Views;

namespace SELNOLIA.Desktop.Pages
{
    /// <summary>
    /// Lógica de interacción para FinanzasPage.xaml
    /// </summary>
    public partial class FinanzasPage : Page
    {
        /// <summary>
        /// Supplies the connection string. Each loader below opens and disposes its own connection
        /// instead of keeping one open across calls.
        /// </summary>
        private readonly DatabaseService _databaseService = new();
        /// <summary>
        /// Used when the selected row is a receivable (EsCuentaPorCobrar true); the payable service
        /// below handles every other row.
        /// </summary>
        private readonly AccountsReceivableService _accountsReceivableService = new();
        private readonly AccountsPayableService _accountsPayableService = new();
        private readonly RegionalProfileService _regionalProfileService = new();

        public FinanzasPage()
        {
            InitializeComponent();

            // WPF can raise Loaded again whenever the page re-enters the visual tree, so the data
            // is reloaded each time. Payment methods load first so the combo already has a default
            // selection when the grid is filled.
            Loaded += (_, _) =>
            {
                CargarMetodosPago();
                CargarFinanzas();
            };
        }

        private void BtnActualizar_Click(object sender, RoutedEventArgs e)
        {
            CargarFinanzas();
        }

        private void BtnFiltrar_Click(object sender, RoutedEventArgs e)
        {
            CargarFinanzas();
        }

        /// <summary>
        /// Resets both combos to their first item and reloads. If that item's text is not a
        /// recognized filter value, ObtenerMovimientos falls back to Todas for type and Activas for
        /// status.
        /// </summary>
        private void BtnLimpiarFiltros_Click(object sender, RoutedEventArgs e)
        {
            TxtFiltroCuenta.Clear();
            CbFiltroTipo.SelectedIndex = 0;
            CbFiltroEstado.SelectedIndex = 0;
            CargarFinanzas();
        }

        /// <summary>
        /// Checks run in this order: a row is selected, the amount parses, the amount is positive,
        /// it does not exceed the row's pending balance, and a method is chosen. The first check
        /// that fails shows a message and stops, so nothing reaches the services until all five
        /// pass.
        /// </summary>
        private void BtnAplicarPago_Click(object sender, RoutedEventArgs e)
        {
            SafeActionService.Ejecutar(() =>
            {
                FinanzaMovimientoView? cuenta = DgFinanzas.SelectedItem as FinanzaMovimientoView;

                if (cuenta == null)
                {
                    SelnoliaMessageBox.Show(
                        "Seleccione cuenta",
                        "Debe seleccionar una cuenta pendiente para aplicar el pago o abono.",
                        Window.GetWindow(this));

                    return;
                }

                // The current culture is tried first and the invariant culture only if that fails,
                // so text the current culture accepts is never read a second way. For example,
                // "12.50" typed under a comma-decimal culture that rejects it still parses through
                // the invariant fallback.
                if (!decimal.TryParse(TxtMontoPago.Text.Trim(), NumberStyles.Number, CultureInfo.CurrentCulture, out decimal monto))
                {
                    if (!decimal.TryParse(TxtMontoPago.Text.Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out monto))
                    {
                        SelnoliaMessageBox.Show(
                            "Monto inválido",
                            "Debe ingresar un monto válido.",
                            Window.GetWindow(this));

                        return;
                    }
                }

                if (monto <= 0)
                {
                    SelnoliaMessageBox.Show(
                        "Monto inválido",
                        "El monto debe ser mayor que cero.",
                        Window.GetWindow(this));

                    return;
                }

                // Compares against PendienteValor, the decimal kept from the last grid load, not
                // the formatted Pendiente string. A balance changed elsewhere since that load is
                // therefore not seen here.
                if (monto > cuenta.PendienteValor)
                {
                    SelnoliaMessageBox.Show(
                        "Monto mayor al saldo",
                        $"El monto no puede ser mayor al saldo pendiente: {FormatoMoneda(cuenta.PendienteValor)}.",
                        Window.GetWindow(this));

                    return;
                }

                MetodoPagoOption? metodo = CbMetodoPago.SelectedItem as MetodoPagoOption;

                if (metodo == null)
                {
                    SelnoliaMessageBox.Show(
                        "Método requerido",
                        "Debe seleccionar un método de pago.",
                        Window.GetWindow(this));

                    return;
                }

                string referencia = TxtReferenciaPago.Text.Trim();

                // cuenta.Id is a CuentaCobrarId or a CuentaPagarId depending on which UNION branch
                // produced the row, so the flag must choose the matching service.
                if (cuenta.EsCuentaPorCobrar)
                {
                    _accountsReceivableService.AplicarAbono(
                        cuenta.Id,
                        monto,
                        metodo.MetodoPagoId,
                        referencia,
                        "Abono aplicado desde Finanzas");
                }
                else
                {
                    _accountsPayableService.AplicarPago(
                        cuenta.Id,
                        monto,
                        metodo.MetodoPagoId,
                        referencia,
                        "Pago aplicado desde Finanzas");
                }

                // Inputs are cleared before the reload. Replacing the grid's ItemsSource with new
                // row objects drops the selection, and SelectionChanged then resets the label, the
                // button text and the history panel.
                TxtMontoPago.Clear();
                TxtReferenciaPago.Clear();
                CargarFinanzas();

                SelnoliaMessageBox.Show(
                    "Movimiento registrado",
                    "El pago/abono fue aplicado correctamente y el saldo fue actualizado.",
                    Window.GetWindow(this));
            },
            modulo: "Finanzas",
            tituloError: "No fue posible aplicar el pago o abono.",
            mensajeUsuario: "Verifique que la cuenta siga pendiente, que el monto sea válido y que el método de pago esté activo.",
            owner: Window.GetWindow(this));
        }

        /// <summary>
        /// Opens the closing window as a modal dialog owned by this page's window. The page does
        /// not reload after it closes.
        /// </summary>
        private void BtnCierreFinanciero_Click(object sender, RoutedEventArgs e)
        {
            SafeActionService.Ejecutar(() =>
            {
                var cierre = new FinancialClosingWindow
                {
                    Owner = Window.GetWindow(this)
                };

                cierre.ShowDialog();
            },
            modulo: "Finanzas",
            tituloError: "No fue posible abrir el cierre financiero.",
            mensajeUsuario: "Verifique que las tablas financieras y de inventario estén actualizadas.",
            owner: Window.GetWindow(this));
        }
        
        /// <summary>
        /// Shows the service's text history in a message box. This is separate from the history
        /// grid that ObtenerHistorialMovimientos fills on selection.
        /// </summary>
        private void BtnHistorial_Click(object sender, RoutedEventArgs e)
        {
            SafeActionService.Ejecutar(() =>
            {
                FinanzaMovimientoView? cuenta = DgFinanzas.SelectedItem as FinanzaMovimientoView;

                if (cuenta == null)
                {
                    SelnoliaMessageBox.Show(
                        "Seleccione cuenta",
                        "Debe seleccionar una cuenta para ver su historial.",
                        Window.GetWindow(this));

                    return;
                }

                string historial = cuenta.EsCuentaPorCobrar
                    ? _accountsReceivableService.ObtenerHistorialTexto(cuenta.Id)
                    : _accountsPayableService.ObtenerHistorialTexto(cuenta.Id);

                SelnoliaMessageBox.Show(
                    "Historial financiero",
                    string.IsNullOrWhiteSpace(historial)
                        ? "Esta cuenta todavía no tiene movimientos registrados."
                        : historial,
                    SelnoliaMessageType.Info,
                    Window.GetWindow(this));
            },
            modulo: "Finanzas",
            tituloError: "No fue posible cargar el historial financiero.",
            mensajeUsuario: "Verifique que existan las tablas AbonosCuentasPorCobrar y PagosCuentasPorPagar.",
            owner: Window.GetWindow(this));
        }

        /// <summary>
        /// Also fires when CargarFinanzas replaces the grid's items and the selection becomes null,
        /// which takes the else branch.
        /// </summary>
        private void DgFinanzas_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (DgFinanzas.SelectedItem is FinanzaMovimientoView cuenta)
            {
                // Uses the preformatted Pendiente string, so the label shows the same currency
                // format as the grid.
                TxtCuentaSeleccionada.Text = $"{cuenta.Tipo} · {cuenta.Entidad} · Pendiente {cuenta.Pendiente}";
                BtnAplicarPago.Content = cuenta.EsCuentaPorCobrar ? "Aplicar abono" : "Aplicar pago";
                CargarHistorialCuenta(cuenta);
            }
            else
            {
                TxtCuentaSeleccionada.Text = "Seleccione una cuenta pendiente";
                BtnAplicarPago.Content = "Aplicar";
                LimpiarHistorialCuenta();
            }
        }

        /// <summary>
        /// Runs five queries one after another on a single connection. The totals and the two
        /// counts ignore the filters; only the grid rows honor them.
        /// </summary>
        private void CargarFinanzas()
        {
            SafeActionService.Ejecutar(() =>
            {
                using SqlConnection connection = new(_databaseService.ObtenerConnectionString());
                connection.Open();

                // ISNULL turns the SUM over zero open rows into 0 instead of NULL. ObtenerDecimal
                // would also map a NULL to 0.
                TxtCuentasCobrar.Text = FormatoMoneda(ObtenerDecimal(connection, @"SELECT ISNULL(SUM(MontoPendiente), 0)
FROM CuentasPorCobrar
WHERE Estado NOT IN ('Pagada', 'Anulada');"));

                TxtCuentasPagar.Text = FormatoMoneda(ObtenerDecimal(connection, @"SELECT ISNULL(SUM(MontoPendiente), 0)
FROM CuentasPorPagar
WHERE Estado NOT IN ('Pagada', 'Anulada');"));

                // Counts open rows from both tables together. CAST(GETDATE() AS date) drops the
                // time, so an account due today is not overdue; the date is the database server's,
                // not the client's.
                int vencidas = ObtenerEntero(connection, @"SELECT COUNT(*)
FROM
(
    SELECT FechaVencimiento FROM CuentasPorCobrar WHERE Estado NOT IN ('Pagada', 'Anulada')
    UNION ALL
    SELECT FechaVencimiento FROM CuentasPorPagar WHERE Estado NOT IN ('Pagada', 'Anulada')
) x
WHERE x.FechaVencimiento < CAST(GETDATE() AS date);");

                // Singular for exactly one account; zero and everything above one use the plural
                // form.
                TxtVencidas.Text = vencidas == 1 ? "1 cuenta" : $"{vencidas} cuentas";

                // The window runs from today through today plus 7, both ends inclusive, which is
                // eight calendar dates. For example, with today the 10th, due dates from the 10th
                // to the 17th are counted.
                int proximas = ObtenerEntero(connection, @"SELECT COUNT(*)
FROM
(
    SELECT FechaVencimiento FROM CuentasPorCobrar WHERE Estado NOT IN ('Pagada', 'Anulada')
    UNION ALL
    SELECT FechaVencimiento FROM CuentasPorPagar WHERE Estado NOT IN ('Pagada', 'Anulada')
) x
WHERE x.FechaVencimiento >= CAST(GETDATE() AS date)
  AND x.FechaVencimiento <= DATEADD(day, 7, CAST(GETDATE() AS date));");

                TxtProximas.Text = proximas == 1 ? "1 cuenta" : $"{proximas} cuentas";

                // Filter text is trimmed. A combo with nothing selected, or with non-string
                // content, passes its default of Todas or Activas.
                DgFinanzas.ItemsSource = ObtenerMovimientos(
                    connection,
                    TxtFiltroCuenta.Text.Trim(),
                    ObtenerContenidoCombo(CbFiltroTipo, "Todas"),
                    ObtenerContenidoCombo(CbFiltroEstado, "Activas"));
            },
            modulo: "Finanzas",
            tituloError: "No fue posible cargar el resumen financiero.",
            mensajeUsuario: "Verifique que la base de datos tenga las tablas de Cuentas por Cobrar, Cuentas por Pagar y movimientos financieros.",
            owner: Window.GetWindow(this));
        }

        /// <summary>
        /// Lists only active methods, sorted by name, and preselects the first. If none are active
        /// the combo stays empty and BtnAplicarPago_Click will stop at its method check.
        /// </summary>
        private void CargarMetodosPago()
        {
            SafeActionService.Ejecutar(() =>
            {
                using SqlConnection connection = new(_databaseService.ObtenerConnectionString());
                connection.Open();

                const string sql =
                @"SELECT MetodoPagoId, Nombre
FROM MetodosPago
WHERE Activo = 1
ORDER BY Nombre;";

                List<MetodoPagoOption> metodos = new();

                using SqlCommand command = new(sql, connection);
                using SqlDataReader reader = command.ExecuteReader();

                while (reader.Read())
                {
                    // The combo shows each item through MetodoPagoOption.ToString, so Nombre is
                    // the visible text and MetodoPagoId is what the services receive.
                    metodos.Add(new MetodoPagoOption
                    {
                        MetodoPagoId = reader.GetInt32(0),
                        Nombre = reader.GetString(1)
                    });
                }

                CbMetodoPago.ItemsSource = metodos;

                if (metodos.Count > 0)
                {
                    CbMetodoPago.SelectedIndex = 0;
                }
            },
            modulo: "Finanzas",
            tituloError: "No fue posible cargar los métodos de pago.",
            mensajeUsuario: "Verifique que existan métodos de pago activos en Configuración/Base de datos.",
            owner: Window.GetWindow(this));
        }

        /// <summary>
        /// ExecuteScalar returns the first column of the first row. That is null when there are no
        /// rows and DBNull.Value when the value is SQL NULL, and both cases become 0.
        /// </summary>
        private static decimal ObtenerDecimal(
            SqlConnection connection,
            string sql)
        {
            using SqlCommand command = new(sql, connection);
            object value = command.ExecuteScalar();

            return value == null || value == DBNull.Value
                ? 0
                : Convert.ToDecimal(value);
        }

        /// <summary>
        /// Same null and DBNull handling as ObtenerDecimal, converting the scalar to int. COUNT(*)
        /// always returns one row.
        /// </summary>
        private static int ObtenerEntero(
            SqlConnection connection,
            string sql)
        {
            using SqlCommand command = new(sql, connection);
            object value = command.ExecuteScalar();

            return value == null || value == DBNull.Value
                ? 0
                : Convert.ToInt32(value);
        }

        /// <summary>
        /// Opens its own connection so the history can load on selection, separately from
        /// CargarFinanzas.
        /// </summary>
        private void CargarHistorialCuenta(FinanzaMovimientoView cuenta)
        {
            SafeActionService.Ejecutar(() =>
            {
                using SqlConnection connection = new(_databaseService.ObtenerConnectionString());
                connection.Open();

                DgHistorialCuenta.ItemsSource = ObtenerHistorialMovimientos(connection, cuenta);

                TxtHistorialCuentaTitulo.Text =
                    $"Movimientos de {cuenta.Tipo} · {cuenta.Entidad} · Documento {cuenta.Documento}";
            },
            modulo: "Finanzas",
            tituloError: "No fue posible cargar los movimientos de la cuenta.",
            mensajeUsuario: "Verifique que las tablas de abonos y pagos estén actualizadas.",
            owner: Window.GetWindow(this));
        }

        private void LimpiarHistorialCuenta()
        {
            DgHistorialCuenta.ItemsSource = null;
            TxtHistorialCuentaTitulo.Text = "Seleccione una cuenta para ver sus abonos o pagos.";
        }

        /// <summary>
        /// Builds the grid rows from open receivables and payables, with the type, status and text
        /// filters applied in SQL.
        /// </summary>
        private static List<FinanzaMovimientoView> ObtenerMovimientos(
            SqlConnection connection,
            string filtro,
            string tipo,
            string estado)
        {
            List<FinanzaMovimientoView> movimientos = new();

            // Both branches of the inner query already exclude Pagada and Anulada, so Todas and
            // Activas return the same rows. TOP 200 is applied after ORDER BY, which keeps the 200
            // earliest due dates. EstadoVisual replaces the stored status with 'Vencida' for
            // past-due rows, while the status and text filters test the stored x.Estado. Documento
            // is the sale or purchase id as text, or 'Manual' when that id is NULL.
            const string sql =
                @"SELECT TOP 200
    x.Id,
    x.EsCuentaPorCobrar,
    x.Tipo,
    x.Entidad,
    x.Documento,
    x.FechaVencimiento,
    x.MontoOriginal,
    x.MontoPendiente,
    CASE
        WHEN x.FechaVencimiento < CAST(GETDATE() AS date) THEN 'Vencida'
        ELSE x.Estado
    END AS EstadoVisual
FROM
(
    SELECT
        cc.CuentaCobrarId AS Id,
        CAST(1 AS bit) AS EsCuentaPorCobrar,
        'Cuenta por Cobrar' AS Tipo,
        c.Nombre AS Entidad,
        ISNULL(CONVERT(nvarchar(30), cc.VentaId), 'Manual') AS Documento,
        cc.FechaVencimiento,
        cc.MontoOriginal,
        cc.MontoPendiente,
        cc.Estado
    FROM CuentasPorCobrar cc
    INNER JOIN Clientes c ON c.ClienteId = cc.ClienteId
    WHERE cc.Estado NOT IN ('Pagada', 'Anulada')

    UNION ALL

    SELECT
        cp.CuentaPagarId AS Id,
        CAST(0 AS bit) AS EsCuentaPorCobrar,
        'Cuenta por Pagar' AS Tipo,
        p.Nombre AS Entidad,
        ISNULL(CONVERT(nvarchar(30), cp.CompraId), 'Manual') AS Documento,
        cp.FechaVencimiento,
        cp.MontoOriginal,
        cp.MontoPendiente,
        cp.Estado
    FROM CuentasPorPagar cp
    INNER JOIN Proveedores p ON p.ProveedorId = cp.ProveedorId
    WHERE cp.Estado NOT IN ('Pagada', 'Anulada')
) x
WHERE
    (@Tipo = 'Todas'
        OR (@Tipo = 'Por cobrar' AND x.EsCuentaPorCobrar = 1)
        OR (@Tipo = 'Por pagar' AND x.EsCuentaPorCobrar = 0))
    AND
    (
        @Estado = 'Todas'
        OR (@Estado = 'Activas' AND x.Estado NOT IN ('Pagada', 'Anulada'))
        OR (@Estado = 'Vencidas' AND x.FechaVencimiento < CAST(GETDATE() AS date))
        OR (@Estado = 'Próximas'
            AND x.FechaVencimiento >= CAST(GETDATE() AS date)
            AND x.FechaVencimiento <= DATEADD(day, 7, CAST(GETDATE() AS date)))
    )
    AND
    (
        @Filtro = ''
        OR x.Entidad LIKE @FiltroLike
        OR x.Documento LIKE @FiltroLike
        OR x.Tipo LIKE @FiltroLike
        OR x.Estado LIKE @FiltroLike
    )
ORDER BY x.FechaVencimiento ASC;";

            using SqlCommand command = new(sql, connection);

            // An empty @Filtro disables the text condition. Otherwise @FiltroLike wraps the text
            // for a contains match, for example "Ana" becomes "%Ana%", which is tested against
            // entity, document, type and stored status.
            command.Parameters.AddWithValue("@Filtro", filtro);
            command.Parameters.AddWithValue("@FiltroLike", $"%{filtro}%");
            // Only recognized values pass to the SQL. Anything else becomes Todas for type or
            // Activas for status, so the WHERE clause always has one branch that can match.
            command.Parameters.AddWithValue("@Tipo", tipo == "Por cobrar" || tipo == "Por pagar" ? tipo : "Todas");
            command.Parameters.AddWithValue("@Estado", estado == "Vencidas" || estado == "Próximas" || estado == "Todas" ? estado : "Activas");

            using SqlDataReader reader = command.ExecuteReader();

            while (reader.Read())
            {
                // Ordinals follow the SELECT list: 6 is MontoOriginal, 7 is MontoPendiente, and 8
                // is EstadoVisual.
                decimal original = reader.GetDecimal(6);
                decimal pendiente = reader.GetDecimal(7);

                // Vencimiento always uses the fixed dd/MM/yyyy pattern, while amounts go through
                // FormatoMoneda. Estado receives EstadoVisual, so past-due rows show 'Vencida'.
                movimientos.Add(new FinanzaMovimientoView
                {
                    Id = reader.GetInt64(0),
                    EsCuentaPorCobrar = reader.GetBoolean(1),
                    Tipo = reader.GetString(2),
                    Entidad = reader.GetString(3),
                    Documento = reader.GetString(4),
                    Vencimiento = reader.GetDateTime(5).ToString("dd/MM/yyyy"),
                    Original = FormatoMoneda(original),
                    Pendiente = FormatoMoneda(pendiente),
                    PendienteValor = pendiente,
                    Estado = reader.GetString(8)
                });
            }

            return movimientos;
        }

        /// <summary>
        /// Picks the abonos query or the payments query by EsCuentaPorCobrar. Both return the same
        /// seven columns in the same order, so a single reader loop handles either. Each returns at
        /// most the 100 newest movements, and the user column falls back to the login name and then
        /// 'Sistema'.
        /// </summary>
        private static List<CuentaHistorialView> ObtenerHistorialMovimientos(
            SqlConnection connection,
            FinanzaMovimientoView cuenta)
        {
            string sql = cuenta.EsCuentaPorCobrar
                ? @"SELECT TOP 100
    a.Fecha,
    'Abono' AS Movimiento,
    ISNULL(mp.Nombre, 'No especificado') AS Metodo,
    a.Monto,
    ISNULL(a.Referencia, '') AS Referencia,
    ISNULL(a.Observacion, '') AS Observacion,
    COALESCE(u.Nombre, u.UsuarioLogin, 'Sistema') AS Usuario
FROM AbonosCuentasPorCobrar a
LEFT JOIN MetodosPago mp ON mp.MetodoPagoId = a.MetodoPagoId
LEFT JOIN Usuarios u ON u.UsuarioId = a.UsuarioId
WHERE a.CuentaCobrarId = @CuentaId
ORDER BY a.Fecha DESC;"
                : @"SELECT TOP 100
    p.Fecha,
    'Pago' AS Movimiento,
    ISNULL(mp.Nombre, 'No especificado') AS Metodo,
    p.Monto,
    ISNULL(p.Referencia, '') AS Referencia,
    ISNULL(p.Observacion, '') AS Observacion,
    COALESCE(u.Nombre, u.UsuarioLogin, 'Sistema') AS Usuario
FROM PagosCuentasPorPagar p
LEFT JOIN MetodosPago mp ON mp.MetodoPagoId = p.MetodoPagoId
LEFT JOIN Usuarios u ON u.UsuarioId = p.UsuarioId
WHERE p.CuentaPagarId = @CuentaId
ORDER BY p.Fecha DESC;";

            List<CuentaHistorialView> movimientos = new();

            using SqlCommand command = new(sql, connection);

            // The same parameter name serves both queries. Its value is a CuentaCobrarId or a
            // CuentaPagarId depending on the branch chosen above.
            command.Parameters.AddWithValue("@CuentaId", cuenta.Id);

            using SqlDataReader reader = command.ExecuteReader();

            while (reader.Read())
            {
                // The date uses a 12-hour clock with the current culture's AM/PM designator. The
                // ISNULL and COALESCE calls in the SQL keep columns 2, 4, 5 and 6 from being NULL.
                movimientos.Add(new CuentaHistorialView
                {
                    Fecha = reader.GetDateTime(0).ToString("dd/MM/yyyy hh:mm tt"),
                    Movimiento = reader.GetString(1),
                    Metodo = reader.GetString(2),
                    Monto = FormatoMoneda(reader.GetDecimal(3)),
                    Referencia = reader.GetString(4),
                    Observacion = reader.GetString(5),
                    Usuario = reader.GetString(6)
                });
            }

            return movimientos;
        }

        /// <summary>
        /// Returns the text only when the selected item is a ComboBoxItem whose Content is a
        /// string; otherwise it returns valorDefault. For example, with no selection and "Todas" as
        /// the default, the result is "Todas".
        /// </summary>
        private static string ObtenerContenidoCombo(
            ComboBox comboBox,
            string valorDefault)
        {
            if (comboBox.SelectedItem is ComboBoxItem item &&
                item.Content is string texto)
            {
                return texto;
            }

            return valorDefault;
        }

        /// <summary>
        /// Static because ObtenerMovimientos and ObtenerHistorialMovimientos are static, so it
        /// creates a fresh RegionalProfileService on each call.
        /// </summary>
        private static string FormatoMoneda(decimal value)
        {
            return new RegionalProfileService().FormatearMoneda(value);
        }

        /// <summary>
        /// Combo item for a payment method. ToString supplies the text the combo displays and
        /// substitutes a placeholder when Nombre is blank.
        /// </summary>
        private sealed class MetodoPagoOption
        {
            public int MetodoPagoId { get; set; }

            public string Nombre { get; set; } = string.Empty;

            public override string ToString()
            {
                return string.IsNullOrWhiteSpace(Nombre)
                    ? "Método sin nombre"
                    : Nombre;
            }
        }

        /// <summary>
        /// Grid row that holds formatted strings for display and PendienteValor as a raw decimal
        /// for the amount check. Id is read as the account key of whichever table EsCuentaPorCobrar
        /// indicates.
        /// </summary>
        private sealed class FinanzaMovimientoView
        {
            public long Id { get; set; }

            public bool EsCuentaPorCobrar { get; set; }

            public string Tipo { get; set; } = string.Empty;

            public string Entidad { get; set; } = string.Empty;

            public string Documento { get; set; } = string.Empty;

            public string Vencimiento { get; set; } = string.Empty;

            public string Original { get; set; } = string.Empty;

            public string Pendiente { get; set; } = string.Empty;

            public decimal PendienteValor { get; set; }

            public string Estado { get; set; } = string.Empty;
        }

        /// <summary>
        /// History grid row whose values are all preformatted strings; the date and amount are
        /// formatted in ObtenerHistorialMovimientos.
        /// </summary>
        private sealed class CuentaHistorialView
        {
            public string Fecha { get; set; } = string.Empty;

            public string Movimiento { get; set; } = string.Empty;

            public string Metodo { get; set; } = string.Empty;

            public string Monto { get; set; } = string.Empty;

            public string Referencia { get; set; } = string.Empty;

            public string Observacion { get; set; } = string.Empty;

            public string Usuario { get; set; } = string.Empty;
        }
    }
}
