/*
 * Builds a read-only commercial profile for one customer or supplier, chosen by the id and flag
 * passed to the constructor. On construction and on refresh, CargarFicha opens one SQL connection
 * inside SafeActionService.Ejecutar. CrearData runs the identity, totals and balance queries and
 * then the recent-operations query, and MostrarData copies the result into the page's controls.
 * The _esCliente flag picks the tables, labels and navigation targets at every step. Exceptions
 * raised inside the lambda, such as a missing entity, reach Ejecutar along with the title and
 * messages passed to it.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Data.SqlClient;
using SELNOLIA.Desktop.Services;

namespace SELNOLIA.Desktop.Pages;

public partial class TerceroFichaComercialPage : Page
{
    private readonly DatabaseService _databaseService = new();
    /// <summary>
    /// Supplies the tax-id labels used in the identification text; FormatoMoneda is static and
    /// creates its own instance instead of using this one.
    /// </summary>
    private readonly RegionalProfileService _regionalProfileService = new();
    private readonly int _entidadId;
    private readonly string _entidadNombre;
    /// <summary>
    /// True selects Clientes/Ventas/CuentasPorCobrar; false selects
    /// Proveedores/Compras/CuentasPorPagar.
    /// </summary>
    private readonly bool _esCliente;

    public TerceroFichaComercialPage(int entidadId, string entidadNombre, bool esCliente)
    {
        InitializeComponent();
        _entidadId = entidadId;
        _entidadNombre = entidadNombre;
        _esCliente = esCliente;

        // Labels are set before loading, so they are correct even if the load fails.
        ConfigurarVista();
        CargarFicha();
    }

    private void ConfigurarVista()
    {
        TxtTitulo.Text = _esCliente ? "Ficha comercial del cliente" : "Ficha comercial del proveedor";
        TxtEntidadTipo.Text = _esCliente ? "Cliente" : "Proveedor";
        BtnRegresar.Content = _esCliente ? "← Regresar a Clientes" : "← Regresar a Proveedores";
    }

    private void CargarFicha()
    {
        SafeActionService.Ejecutar(() =>
        {
            // One connection serves every query of a load and is disposed when the lambda ends;
            // each reader is disposed before the next command runs, because a plain connection
            // allows only one open reader at a time.
            using var connection = new SqlConnection(_databaseService.ObtenerConnectionString());
            connection.Open();

            var data = CrearData(connection);
            MostrarData(data);
        },
        "Ficha comercial",
        _esCliente
            ? "No fue posible cargar la ficha comercial del cliente."
            : "No fue posible cargar la ficha comercial del proveedor.",
        "Seleccione una entidad válida e intente nuevamente.",
        Window.GetWindow(this));
    }

    private FichaTerceroData CrearData(SqlConnection connection)
    {
        // The summary runs first and the operations query second, both on the same open
        // connection.
        var resumen = _esCliente
            ? ObtenerResumenCliente(connection)
            : ObtenerResumenProveedor(connection);

        var operaciones = _esCliente
            ? ObtenerOperacionesCliente(connection)
            : ObtenerOperacionesProveedor(connection);

        return new FichaTerceroData
        {
            Resumen = resumen,
            Operaciones = operaciones
        };
    }

    private void MostrarData(FichaTerceroData data)
    {
        var resumen = data.Resumen;

        TxtNombre.Text = resumen.Nombre;
        TxtIdentificacion.Text = resumen.Identificacion;
        TxtContacto.Text = resumen.Contacto;
        TxtDireccion.Text = resumen.Direccion;
        TxtEstado.Text = resumen.Activo ? "Activo" : "Inactivo";

        TxtTotalOperado.Text = FormatoMoneda(resumen.TotalOperado);
        // "N0" adds group separators with no decimals, for example 1234 becomes "1,234" under an
        // English culture.
        TxtDocumentos.Text = resumen.Documentos.ToString("N0");
        TxtPendiente.Text = FormatoMoneda(resumen.Pendiente);
        TxtVencidas.Text = resumen.Vencidas.ToString("N0");
        // "hh:mm tt" is a 12-hour clock with an AM/PM designator, so 14:05 shows as 02:05 PM.
        TxtUltimaOperacion.Text = resumen.UltimaOperacion.HasValue
            ? resumen.UltimaOperacion.Value.ToString("dd/MM/yyyy hh:mm tt")
            : "Sin movimientos";

        DgOperaciones.ItemsSource = data.Operaciones;
    }

    private FichaTerceroResumen ObtenerResumenCliente(SqlConnection connection)
    {
        // Throws if the client row does not exist, which aborts the whole load before any totals
        // are queried.
        var resumen = ObtenerDatosCliente(connection);

        // ISNULL(Estado, '') keeps rows with a null Estado in the totals, since NULL <> 'Anulada'
        // would be unknown and drop them. With sales of 100, 50 (Anulada) and 30, TotalOperado is
        // 130 and Documentos is 2. UltimaOperacion stays NULL when there are no rows.
        using var command = new SqlCommand(
            @"SELECT
    ISNULL(SUM(CASE WHEN ISNULL(Estado, '') <> 'Anulada' THEN Total ELSE 0 END), 0) AS TotalOperado,
    ISNULL(SUM(CASE WHEN ISNULL(Estado, '') <> 'Anulada' THEN 1 ELSE 0 END), 0) AS Documentos,
    MAX(CASE WHEN ISNULL(Estado, '') <> 'Anulada' THEN Fecha END) AS UltimaOperacion
FROM Ventas
WHERE ClienteId = @EntidadId;", connection);

        command.Parameters.AddWithValue("@EntidadId", _entidadId);

        // The reader sits in its own block so it is closed before
        // CompletarResumenFinancieroCliente runs a command on the same connection.
        using (var reader = command.ExecuteReader())
        {
            // An aggregate without GROUP BY always yields one row, so this succeeds even for a
            // client with no sales.
            if (reader.Read())
            {
                resumen.TotalOperado = reader.GetDecimal(0);
                // The count is read as an object and converted, so the code does not depend on the
                // SQL type that SUM returns.
                resumen.Documentos = Convert.ToInt32(reader.GetValue(1));
                resumen.UltimaOperacion = reader.IsDBNull(2) ? null : reader.GetDateTime(2);
            }
        }

        CompletarResumenFinancieroCliente(connection, resumen);

        return resumen;
    }

    private FichaTerceroResumen ObtenerResumenProveedor(SqlConnection connection)
    {
        // Mirrors the client summary but reads Compras by ProveedorId.
        var resumen = ObtenerDatosProveedor(connection);

        using var command = new SqlCommand(
            @"SELECT
    ISNULL(SUM(CASE WHEN ISNULL(Estado, '') <> 'Anulada' THEN Total ELSE 0 END), 0) AS TotalOperado,
    ISNULL(SUM(CASE WHEN ISNULL(Estado, '') <> 'Anulada' THEN 1 ELSE 0 END), 0) AS Documentos,
    MAX(CASE WHEN ISNULL(Estado, '') <> 'Anulada' THEN Fecha END) AS UltimaOperacion
FROM Compras
WHERE ProveedorId = @EntidadId;", connection);

        command.Parameters.AddWithValue("@EntidadId", _entidadId);

        using (var reader = command.ExecuteReader())
        {
            if (reader.Read())
            {
                resumen.TotalOperado = reader.GetDecimal(0);
                resumen.Documentos = Convert.ToInt32(reader.GetValue(1));
                resumen.UltimaOperacion = reader.IsDBNull(2) ? null : reader.GetDateTime(2);
            }
        }

        CompletarResumenFinancieroProveedor(connection, resumen);

        return resumen;
    }

    private FichaTerceroResumen ObtenerDatosCliente(SqlConnection connection)
    {
        // Optional columns are wrapped in ISNULL so GetString never meets DBNull; Nombre and
        // Activo are read as stored.
        using var command = new SqlCommand(
            @"SELECT
    Nombre,
    ISNULL(RNC, ''),
    ISNULL(Cedula, ''),
    ISNULL(Telefono, ''),
    ISNULL(Correo, ''),
    ISNULL(Direccion, ''),
    Activo
FROM Clientes
WHERE ClienteId = @EntidadId;", connection);

        command.Parameters.AddWithValue("@EntidadId", _entidadId);

        using var reader = command.ExecuteReader();
        if (!reader.Read())
        {
            throw new InvalidOperationException("El cliente seleccionado no existe.");
        }

        var rnc = reader.GetString(1);
        var cedula = reader.GetString(2);
        var telefono = reader.GetString(3);
        var correo = reader.GetString(4);

        return new FichaTerceroResumen
        {
            Nombre = reader.GetString(0),
            Identificacion = CrearIdentificacion(rnc, cedula),
            Contacto = CrearContacto(telefono, correo),
            Direccion = TextoOrDefault(reader.GetString(5)),
            Activo = reader.GetBoolean(6)
        };
    }

    private FichaTerceroResumen ObtenerDatosProveedor(SqlConnection connection)
    {
        using var command = new SqlCommand(
            @"SELECT
    Nombre,
    ISNULL(RNC, ''),
    ISNULL(Telefono, ''),
    ISNULL(Correo, ''),
    ISNULL(Direccion, ''),
    Activo
FROM Proveedores
WHERE ProveedorId = @EntidadId;", connection);

        command.Parameters.AddWithValue("@EntidadId", _entidadId);

        using var reader = command.ExecuteReader();
        if (!reader.Read())
        {
            throw new InvalidOperationException("El proveedor seleccionado no existe.");
        }

        return new FichaTerceroResumen
        {
            Nombre = reader.GetString(0),
            Identificacion = string.IsNullOrWhiteSpace(reader.GetString(1))
                ? $"{_regionalProfileService.ObtenerPerfilActual().BusinessTaxIdName}: -"
                : $"{_regionalProfileService.ObtenerPerfilActual().BusinessTaxIdName}: {reader.GetString(1)}",
            Contacto = CrearContacto(reader.GetString(2), reader.GetString(3)),
            Direccion = TextoOrDefault(reader.GetString(4)),
            Activo = reader.GetBoolean(5)
        };
    }

    private void CompletarResumenFinancieroCliente(SqlConnection connection, FichaTerceroResumen resumen)
    {
        // Pendiente sums MontoPendiente over the client's non-annulled receivables. Vencidas
        // counts those that are neither paid nor annulled, still owe money, and have a due date
        // strictly before today; the date-only cast means an account due today is not overdue.
        using var command = new SqlCommand(
            @"SELECT
    ISNULL(SUM(MontoPendiente), 0) AS Pendiente,
    ISNULL(SUM(CASE
        WHEN Estado NOT IN ('Pagada', 'Anulada')
         AND MontoPendiente > 0
         AND FechaVencimiento < CAST(GETDATE() AS date)
        THEN 1 ELSE 0 END), 0) AS Vencidas
FROM CuentasPorCobrar
WHERE ClienteId = @EntidadId
  AND Estado <> 'Anulada';", connection);

        command.Parameters.AddWithValue("@EntidadId", _entidadId);

        using var reader = command.ExecuteReader();
        // The aggregate always returns a row; if none came back, Pendiente and Vencidas would keep
        // their defaults of zero.
        if (!reader.Read())
        {
            return;
        }

        resumen.Pendiente = reader.GetDecimal(0);
        resumen.Vencidas = Convert.ToInt32(reader.GetValue(1));
    }

    private void CompletarResumenFinancieroProveedor(SqlConnection connection, FichaTerceroResumen resumen)
    {
        using var command = new SqlCommand(
            @"SELECT
    ISNULL(SUM(MontoPendiente), 0) AS Pendiente,
    ISNULL(SUM(CASE
        WHEN Estado NOT IN ('Pagada', 'Anulada')
         AND MontoPendiente > 0
         AND FechaVencimiento < CAST(GETDATE() AS date)
        THEN 1 ELSE 0 END), 0) AS Vencidas
FROM CuentasPorPagar
WHERE ProveedorId = @EntidadId
  AND Estado <> 'Anulada';", connection);

        command.Parameters.AddWithValue("@EntidadId", _entidadId);

        using var reader = command.ExecuteReader();
        if (!reader.Read())
        {
            return;
        }

        resumen.Pendiente = reader.GetDecimal(0);
        resumen.Vencidas = Convert.ToInt32(reader.GetValue(1));
    }

    private List<FichaOperacionView> ObtenerOperacionesCliente(SqlConnection connection)
    {
        // Merges sales, returns on this client's sales and payments received, then keeps the 50
        // most recent by Fecha across all three. Documento is the sale id, "DEV-" plus the return
        // id, or "CxC-" plus the receivable id. Payment rows show the receivable's Estado, and
        // annulled sales are listed here although the totals leave them out.
        using var command = new SqlCommand(
            @"SELECT TOP 50 Fecha, Movimiento, Documento, Total, Estado, Detalle
FROM
(
    SELECT
        Fecha,
        'Venta' AS Movimiento,
        CONVERT(nvarchar(30), VentaId) AS Documento,
        Total,
        Estado,
        CASE WHEN TipoVenta = 'Credito' THEN 'Venta a crédito' ELSE 'Venta de contado' END AS Detalle
    FROM Ventas
    WHERE ClienteId = @EntidadId

    UNION ALL

    SELECT
        d.Fecha,
        'Devolución de venta' AS Movimiento,
        CONCAT('DEV-', d.DevolucionId) AS Documento,
        d.Total,
        ISNULL(d.Estado, 'Registrada') AS Estado,
        ISNULL(d.Motivo, '') AS Detalle
    FROM Devoluciones d
    INNER JOIN Ventas v ON v.VentaId = d.VentaId
    WHERE v.ClienteId = @EntidadId
      AND d.TipoDevolucion = 'Venta'

    UNION ALL

    SELECT
        a.Fecha,
        'Abono recibido' AS Movimiento,
        CONCAT('CxC-', cc.CuentaCobrarId) AS Documento,
        a.Monto AS Total,
        cc.Estado,
        ISNULL(a.Referencia, '') AS Detalle
    FROM AbonosCuentasPorCobrar a
    INNER JOIN CuentasPorCobrar cc ON cc.CuentaCobrarId = a.CuentaCobrarId
    WHERE cc.ClienteId = @EntidadId
) x
ORDER BY Fecha DESC;", connection);

        command.Parameters.AddWithValue("@EntidadId", _entidadId);
        return LeerOperaciones(command);
    }

    private List<FichaOperacionView> ObtenerOperacionesProveedor(SqlConnection connection)
    {
        // Mirrors the client version for purchases, purchase returns and payments made, with
        // "CxP-" prefixing payable ids.
        using var command = new SqlCommand(
            @"SELECT TOP 50 Fecha, Movimiento, Documento, Total, Estado, Detalle
FROM
(
    SELECT
        Fecha,
        'Compra' AS Movimiento,
        CONVERT(nvarchar(30), CompraId) AS Documento,
        Total,
        Estado,
        CASE WHEN TipoCompra = 'Credito' THEN 'Compra a crédito' ELSE 'Compra de contado' END AS Detalle
    FROM Compras
    WHERE ProveedorId = @EntidadId

    UNION ALL

    SELECT
        d.Fecha,
        'Devolución al proveedor' AS Movimiento,
        CONCAT('DEV-', d.DevolucionId) AS Documento,
        d.Total,
        ISNULL(d.Estado, 'Registrada') AS Estado,
        ISNULL(d.Motivo, '') AS Detalle
    FROM Devoluciones d
    INNER JOIN Compras c ON c.CompraId = d.CompraId
    WHERE c.ProveedorId = @EntidadId
      AND d.TipoDevolucion = 'Compra'

    UNION ALL

    SELECT
        p.Fecha,
        'Pago realizado' AS Movimiento,
        CONCAT('CxP-', cp.CuentaPagarId) AS Documento,
        p.Monto AS Total,
        cp.Estado,
        ISNULL(p.Referencia, '') AS Detalle
    FROM PagosCuentasPorPagar p
    INNER JOIN CuentasPorPagar cp ON cp.CuentaPagarId = p.CuentaPagarId
    WHERE cp.ProveedorId = @EntidadId
) x
ORDER BY Fecha DESC;", connection);

        command.Parameters.AddWithValue("@EntidadId", _entidadId);
        return LeerOperaciones(command);
    }

    /// <summary>
    /// Every column is null-checked: missing text becomes "", a missing date becomes "", and a
    /// missing total is shown as a formatted zero.
    /// </summary>
    private static List<FichaOperacionView> LeerOperaciones(SqlCommand command)
    {
        var data = new List<FichaOperacionView>();
        using var reader = command.ExecuteReader();

        while (reader.Read())
        {
            data.Add(new FichaOperacionView
            {
                Fecha = reader.IsDBNull(0) ? "" : reader.GetDateTime(0).ToString("dd/MM/yyyy hh:mm tt"),
                Movimiento = reader.IsDBNull(1) ? "" : reader.GetString(1),
                Documento = reader.IsDBNull(2) ? "" : reader.GetString(2),
                Total = reader.IsDBNull(3) ? FormatoMoneda(0) : FormatoMoneda(reader.GetDecimal(3)),
                Estado = reader.IsDBNull(4) ? "" : reader.GetString(4),
                Detalle = reader.IsDBNull(5) ? "" : reader.GetString(5)
            });
        }

        return data;
    }

    /// <summary>
    /// NavigationService is null when the page is not hosted in a navigation container, and then
    /// the click does nothing.
    /// </summary>
    private void BtnRegresar_Click(object sender, RoutedEventArgs e)
    {
        if (_esCliente)
        {
            NavigationService?.Navigate(new ClientesPage());
            return;
        }

        NavigationService?.Navigate(new ProveedoresPage());
    }

    private void BtnEstadoCuenta_Click(object sender, RoutedEventArgs e)
    {
        // Passes the same id, name and flag on, so the statement page shows the same entity.
        NavigationService?.Navigate(new EstadoCuentaPage(_entidadId, _entidadNombre, _esCliente));
    }

    private void BtnActualizar_Click(object sender, RoutedEventArgs e)
    {
        CargarFicha();
    }

    /// <summary>
    /// Joins whichever ids are present: rnc "123" with a blank cedula gives "&lt;business
    /// label&gt;: 123", both present are joined with " · ", and neither gives "Identificación: -".
    /// </summary>
    private string CrearIdentificacion(string rnc, string cedula)
    {
        var perfil = _regionalProfileService.ObtenerPerfilActual();
        var partes = new List<string>();

        if (!string.IsNullOrWhiteSpace(rnc))
        {
            partes.Add($"{perfil.BusinessTaxIdName}: {rnc}");
        }

        if (!string.IsNullOrWhiteSpace(cedula))
        {
            partes.Add($"{perfil.PersonalTaxIdName}: {cedula}");
        }

        return partes.Count == 0 ? "Identificación: -" : string.Join(" · ", partes);
    }

    /// <summary>
    /// Same pattern as CrearIdentificacion: "Tel.: 555" and an e-mail are joined with " · ", and
    /// "Contacto: -" is returned when both are blank.
    /// </summary>
    private static string CrearContacto(string telefono, string correo)
    {
        var partes = new List<string>();

        if (!string.IsNullOrWhiteSpace(telefono))
        {
            partes.Add($"Tel.: {telefono}");
        }

        if (!string.IsNullOrWhiteSpace(correo))
        {
            partes.Add(correo);
        }

        return partes.Count == 0 ? "Contacto: -" : string.Join(" · ", partes);
    }

    private static string TextoOrDefault(string valor)
    {
        return string.IsNullOrWhiteSpace(valor) ? "-" : valor;
    }

    /// <summary>
    /// Static, so it builds a new RegionalProfileService on each call, including once per operation
    /// row.
    /// </summary>
    private static string FormatoMoneda(decimal valor)
    {
        return new RegionalProfileService().FormatearMoneda(valor);
    }

    /// <summary>
    /// Carries one load's result from CrearData to MostrarData; both members start empty, never
    /// null.
    /// </summary>
    private sealed class FichaTerceroData
    {
        public FichaTerceroResumen Resumen { get; set; } = new();
        public List<FichaOperacionView> Operaciones { get; set; } = new();
    }

    /// <summary>
    /// ObtenerDatos* fills the identity fields and the later queries fill the numbers, which stay
    /// at 0 or null if a query sets nothing.
    /// </summary>
    private sealed class FichaTerceroResumen
    {
        public string Nombre { get; set; } = "";
        public string Identificacion { get; set; } = "";
        public string Contacto { get; set; } = "";
        public string Direccion { get; set; } = "";
        public bool Activo { get; set; }
        public decimal TotalOperado { get; set; }
        public int Documentos { get; set; }
        public decimal Pendiente { get; set; }
        public int Vencidas { get; set; }
        public DateTime? UltimaOperacion { get; set; }
    }

    /// <summary>
    /// Every field is preformatted text, so the grid shows values without converters.
    /// </summary>
    private sealed class FichaOperacionView
    {
        public string Fecha { get; set; } = "";
        public string Movimiento { get; set; } = "";
        public string Documento { get; set; } = "";
        public string Total { get; set; } = "";
        public string Estado { get; set; } = "";
        public string Detalle { get; set; } = "";
    }
}
