/*
 * Builds a local XML file for preparing an electronic fiscal document from one sale stored in SQL
 * Server, and checks that sale for basic fiscal problems. The flow is header query, line-item
 * query, validation, then XML assembly, and the validation results are embedded in the XML itself.
 * The header must load first because its VentaId selects the line items. ValidarDocumento runs the
 * same load and validation but skips the XML. The caller supplies and owns the open connection,
 * and optionally a transaction, and both queries run one after the other on it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows;
using System.Xml.Linq;
using Microsoft.Data.SqlClient;
using SELNOLIA.Desktop.Models;

namespace SELNOLIA.Desktop.Services
{
    /// <summary>
    /// Holds no fields. Every helper is static, so one instance can be reused or shared between
    /// calls without carrying state.
    /// </summary>
    public class FiscalXmlPreparationService
    {
        /// <summary>
        /// Throws InvalidOperationException when the id matches no header row. The XML is still
        /// produced when validation finds errors; those errors are reported through TieneErrores
        /// and the ValidacionPreparacion element, not by an exception. The optional transaction is
        /// passed to both queries so they can run inside the caller's unit of work.
        /// </summary>
        public FiscalXmlBuildResultModel GenerarXmlPreparacion(long facturaElectronicaId, SqlConnection connection, SqlTransaction? transaction = null)
        {
            var header = CargarEncabezado(facturaElectronicaId, connection, transaction);
            var detalles = CargarDetalles(header.VentaId, connection, transaction);
            var validaciones = Validar(header, detalles);

            // The root attributes and the Version, TipoIngresos, UnidadMedida and MontoExento
            // values are fixed literals. Type code and description come from the NCF prefix.
            // IndicadorMontoGravado is "1" and ITBIS18 is "18" only when the header tax is above
            // zero. MontoPeriodo and ValorPagar repeat Total. Item NumeroLinea is the 1-based
            // position in query order. IndicadorFacturacion is "1" for a taxed line and "4"
            // otherwise. FechaEmision uses dd-MM-yyyy and FechaVenta uses a sortable timestamp,
            // both with the invariant culture. TieneErrores is written from a bool, so XElement
            // stores it as "true" or "false".
            var doc = new XDocument(
                new XDeclaration("1.0", "utf-8", null),
                new XElement("ECF",
                    new XAttribute("version", "preparacion-local-fase33"),
                    new XAttribute("ambiente", "Local"),
                    new XAttribute("envioDGII", "NoAplicaEntregaFisica"),
                    new XAttribute("conexionDirectaDGII", "No"),

                    new XElement("Encabezado",
                        new XElement("Version", "Fase33-Preparacion"),
                        new XElement("IdDoc",
                            new XElement("TipoeCF", ObtenerTipoECFCodigo(header.Ncf)),
                            new XElement("DescripcionTipoeCF", ObtenerTipoECFDescripcion(header.Ncf)),
                            new XElement("eNCF", header.Ncf),
                            new XElement("FechaVencimientoSecuencia", string.Empty),
                            new XElement("IndicadorMontoGravado", header.Impuesto > 0 ? "1" : "0"),
                            new XElement("TipoIngresos", "01"),
                            new XElement("TipoPago", NormalizarTipoPago(header.TipoVenta, header.MetodoPago))
                        ),

                        new XElement("Emisor",
                            new XElement("RNCEmisor", SoloDigitos(header.RncEmisor)),
                            new XElement("RazonSocialEmisor", header.Empresa),
                            new XElement("NombreComercial", header.Empresa),
                            new XElement("Sucursal", header.Sucursal),
                            new XElement("DireccionEmisor", header.DireccionEmpresa),
                            new XElement("CorreoEmisor", header.CorreoEmpresa),
                            new XElement("TelefonoEmisor", SoloDigitos(header.TelefonoEmpresa)),
                            new XElement("FechaEmision", header.Fecha.ToString("dd-MM-yyyy", CultureInfo.InvariantCulture))
                        ),

                        new XElement("Comprador",
                            new XElement("RNCComprador", SoloDigitos(header.IdentificacionComprador)),
                            new XElement("RazonSocialComprador", header.Cliente),
                            new XElement("CorreoComprador", header.CorreoComprador),
                            new XElement("DireccionComprador", header.DireccionComprador)
                        ),

                        new XElement("Totales",
                            new XElement("MontoGravadoTotal", FormatoMonto(header.Subtotal)),
                            new XElement("MontoExento", FormatoMonto(0)),
                            new XElement("ITBIS18", header.Impuesto > 0 ? "18" : "0"),
                            new XElement("TotalITBIS", FormatoMonto(header.Impuesto)),
                            new XElement("MontoTotal", FormatoMonto(header.Total)),
                            new XElement("MontoPeriodo", FormatoMonto(header.Total)),
                            new XElement("ValorPagar", FormatoMonto(header.Total))
                        )
                    ),

                    new XElement("DetallesItems",
                        detalles.Select((item, index) =>
                            new XElement("Item",
                                new XElement("NumeroLinea", index + 1),
                                new XElement("IndicadorFacturacion", item.Impuesto > 0 ? "1" : "4"),
                                new XElement("NombreItem", item.Producto),
                                new XElement("DescripcionItem", item.Producto),
                                new XElement("CantidadItem", FormatoMonto(item.Cantidad)),
                                new XElement("UnidadMedida", "UND"),
                                new XElement("PrecioUnitarioItem", FormatoMonto(item.Precio)),
                                new XElement("DescuentoMonto", FormatoMonto(item.Descuento)),
                                new XElement("MontoItem", FormatoMonto(item.TotalLinea))
                            )
                        )
                    ),

                    new XElement("InformacionReferencia",
                        new XElement("VentaId", header.VentaId),
                        new XElement("FacturaElectronicaId", facturaElectronicaId),
                        new XElement("FechaVenta", header.Fecha.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture)),
                        new XElement("EstadoVenta", header.EstadoVenta),
                        new XElement("Nota", "Archivo fiscal de preparacion local. SELNOLIA no realiza conexion directa con DGII; la firma, sello y entrega son fisicos.")
                    ),

                    new XElement("ValidacionPreparacion",
                        new XElement("TieneErrores", validaciones.Any(x => x.EsError)),
                        new XElement("Resultado", CrearResumen(validaciones)),
                        validaciones.Select(v => new XElement("Validacion",
                            new XAttribute("nivel", v.Nivel),
                            new XElement("Campo", v.Campo),
                            new XElement("Mensaje", v.Mensaje)
                        ))
                    )
                )
            );

            // XDocument.ToString returns the indented element tree without the XDeclaration line.
            // TieneErrores and ResumenValidacion are recomputed from the same list, so they always
            // match what the XML reports.
            return new FiscalXmlBuildResultModel
            {
                Xml = doc.ToString(),
                Validaciones = validaciones,
                TieneErrores = validaciones.Any(x => x.EsError),
                ResumenValidacion = CrearResumen(validaciones)
            };
        }

        /// <summary>
        /// Takes no transaction, so it reads only committed data or whatever the connection's
        /// isolation allows. The returned list is never empty, because Validar adds an "OK" entry
        /// when nothing else applies.
        /// </summary>
        public List<FiscalXmlValidationResultModel> ValidarDocumento(long facturaElectronicaId, SqlConnection connection)
        {
            var header = CargarEncabezado(facturaElectronicaId, connection, null);
            var detalles = CargarDetalles(header.VentaId, connection, null);
            return Validar(header, detalles);
        }

        /// <summary>
        /// Returns the first row the query yields. Because Sucursales and Empresas are inner joins,
        /// a sale whose branch or company row is missing produces no row and ends in the not-found
        /// exception. The client join is a LEFT JOIN, so a sale with no client still loads.
        /// </summary>
        private static DocumentoFiscalHeader CargarEncabezado(long facturaElectronicaId, SqlConnection connection, SqlTransaction? transaction = null)
        {
            // Column order is part of the contract, because the reader below reads by ordinal 0 to
            // 19. ISNULL supplies the defaults, such as 'Consumidor final' for a missing client.
            // The buyer identification prefers the client's RNC and falls back to Cedula, then to
            // an empty string.
            const string sql = @"SELECT fe.NCF,
       fe.VentaId,
       v.Fecha,
       ISNULL(v.Subtotal, 0),
       ISNULL(v.Impuesto, 0),
       ISNULL(v.Descuento, 0),
       ISNULL(v.Total, 0),
       ISNULL(v.TipoVenta, 'Contado'),
       ISNULL(v.MetodoPago, 'Efectivo'),
       ISNULL(v.Estado, ''),
       ISNULL(emp.Nombre, ''),
       ISNULL(emp.RNC, ''),
       ISNULL(emp.Telefono, ''),
       ISNULL(emp.Correo, ''),
       ISNULL(emp.Direccion, ''),
       ISNULL(s.Nombre, ''),
       ISNULL(c.Nombre, 'Consumidor final'),
       ISNULL(c.RNC, ISNULL(c.Cedula, '')),
       ISNULL(c.Correo, ''),
       ISNULL(c.Direccion, '')
FROM FacturasElectronicas fe
INNER JOIN Ventas v ON v.VentaId = fe.VentaId
INNER JOIN Sucursales s ON s.SucursalId = v.SucursalId
INNER JOIN Empresas emp ON emp.EmpresaId = s.EmpresaId
LEFT JOIN Clientes c ON c.ClienteId = v.ClienteId
WHERE fe.FacturaElectronicaId = @Id;";

            // AddWithValue infers the parameter type from the long argument, so the id is sent as
            // a bigint.
            using var cmd = new SqlCommand(sql, connection, transaction);
            cmd.Parameters.AddWithValue("@Id", facturaElectronicaId);
            // The using declaration disposes the reader when the method returns. This matters
            // because CargarDetalles opens a second reader on the same connection right after.
            using var read = cmd.ExecuteReader();

            if (!read.Read())
            {
                // Also raised when the factura row exists but one of the inner-joined rows does
                // not.
                throw new InvalidOperationException("No se encontró el documento fiscal seleccionado.");
            }

            // NCF, VentaId and Fecha are the only columns without an ISNULL default. NCF gets an
            // explicit IsDBNull check, while VentaId and Fecha are read directly. The decimal
            // columns can be read without checks because the query already turns NULL into 0.
            return new DocumentoFiscalHeader
            {
                Ncf = !read.IsDBNull(0) ? read.GetString(0) : string.Empty,
                VentaId = read.GetInt64(1),
                Fecha = read.GetDateTime(2),
                Subtotal = read.GetDecimal(3),
                Impuesto = read.GetDecimal(4),
                Descuento = read.GetDecimal(5),
                Total = read.GetDecimal(6),
                TipoVenta = !read.IsDBNull(7) ? read.GetString(7) : string.Empty,
                MetodoPago = !read.IsDBNull(8) ? read.GetString(8) : string.Empty,
                EstadoVenta = !read.IsDBNull(9) ? read.GetString(9) : string.Empty,
                Empresa = !read.IsDBNull(10) ? read.GetString(10) : string.Empty,
                RncEmisor = !read.IsDBNull(11) ? read.GetString(11) : string.Empty,
                TelefonoEmpresa = !read.IsDBNull(12) ? read.GetString(12) : string.Empty,
                CorreoEmpresa = !read.IsDBNull(13) ? read.GetString(13) : string.Empty,
                DireccionEmpresa = !read.IsDBNull(14) ? read.GetString(14) : string.Empty,
                Sucursal = !read.IsDBNull(15) ? read.GetString(15) : string.Empty,
                Cliente = !read.IsDBNull(16) ? read.GetString(16) : string.Empty,
                IdentificacionComprador = !read.IsDBNull(17) ? read.GetString(17) : string.Empty,
                CorreoComprador = !read.IsDBNull(18) ? read.GetString(18) : string.Empty,
                DireccionComprador = !read.IsDBNull(19) ? read.GetString(19) : string.Empty
            };
        }

        /// <summary>
        /// Returns an empty list when the sale has no lines, and Validar reports that as an error.
        /// Ordering by VentaDetalleId keeps line order stable, so NumeroLinea in the XML follows
        /// insertion order. Lines whose product row is missing are dropped by the inner join.
        /// </summary>
        private static List<DocumentoFiscalDetalle> CargarDetalles(long ventaId, SqlConnection connection, SqlTransaction? transaction = null)
        {
            // As with the header, the reader below depends on the seven columns staying in this
            // order.
            const string sql = @"SELECT ISNULL(p.Codigo, ''),
       ISNULL(p.Nombre, ''),
       ISNULL(vd.Cantidad, 0),
       ISNULL(vd.Precio, 0),
       ISNULL(vd.Descuento, 0),
       ISNULL(vd.Impuesto, 0),
       ISNULL(vd.TotalLinea, 0)
FROM VentaDetalles vd
INNER JOIN Productos p ON p.ProductoId = vd.ProductoId
WHERE vd.VentaId = @VentaId
ORDER BY vd.VentaDetalleId;";

            using var cmd = new SqlCommand(sql, connection, transaction);
            cmd.Parameters.AddWithValue("@VentaId", ventaId);
            using var read = cmd.ExecuteReader();
            var lista = new List<DocumentoFiscalDetalle>();

            while (read.Read())
            {
                lista.Add(new DocumentoFiscalDetalle
                {
                    Codigo = !read.IsDBNull(0) ? read.GetString(0) : string.Empty,
                    Producto = !read.IsDBNull(1) ? read.GetString(1) : string.Empty,
                    Cantidad = read.GetDecimal(2),
                    Precio = read.GetDecimal(3),
                    Descuento = read.GetDecimal(4),
                    Impuesto = read.GetDecimal(5),
                    TotalLinea = read.GetDecimal(6)
                });
            }

            return lista;
        }

        /// <summary>
        /// Builds the list in a fixed order: header checks, the totals comparison, then one entry
        /// per bad line. An "OK" entry is added only when nothing else was recorded. Severity is
        /// carried as the strings "Error", "Advertencia" or "OK" in Nivel.
        /// </summary>
        private static List<FiscalXmlValidationResultModel> Validar(DocumentoFiscalHeader header, List<DocumentoFiscalDetalle> detalles)
        {
            var lista = new List<FiscalXmlValidationResultModel>();

            AgregarSi(header.VentaId <= 0, "Error", "VentaId", "El documento no está vinculado a una venta válida.", lista);
            AgregarSi(string.IsNullOrWhiteSpace(header.Ncf), "Error", "eNCF", "El documento no tiene NCF/e-NCF.", lista);
            // Runs even when the NCF is empty, so an empty NCF produces both the error above and
            // this warning. A value such as "B0100000001" gets only this warning, and its TipoeCF
            // in the XML becomes "00".
            AgregarSi(!header.Ncf.StartsWith("E", StringComparison.OrdinalIgnoreCase), "Advertencia", "eNCF", "El comprobante no parece ser e-CF; revise la secuencia fiscal antes de preparar documentos físicos.", lista);
            AgregarSi(string.IsNullOrWhiteSpace(header.Empresa), "Error", "Emisor.Nombre", "Falta el nombre de la empresa emisora.", lista);
            // Digits are stripped first, so an RNC made only of dashes or spaces counts as
            // missing.
            AgregarSi(string.IsNullOrWhiteSpace(SoloDigitos(header.RncEmisor)), "Error", "Emisor.RNC", "Falta el RNC de la empresa emisora.", lista);
            AgregarSi(header.Total <= 0, "Error", "Totales.MontoTotal", "El total de la factura debe ser mayor que cero.", lista);
            AgregarSi(detalles.Count == 0, "Error", "DetallesItems", "La venta no tiene productos en el detalle.", lista);
            // The status comparison ignores case, so "ANULADA" is also rejected.
            AgregarSi(string.Equals(header.EstadoVenta, "Anulada", StringComparison.OrdinalIgnoreCase), "Error", "Venta.Estado", "Las ventas anuladas no pueden prepararse para facturación electrónica.", lista);

            // The sum uses each line's stored TotalLinea and does not recompute quantity times
            // price.
            var totalDetalle = detalles.Sum(x => x.TotalLinea);
            // Uses an absolute tolerance of 2 currency units and raises only a warning. For
            // example, lines summing to 1000.00 against a total of 1001.50 differ by 1.50 and
            // pass, while 1003.00 differs by 3 and warns. The check is skipped when there are no
            // lines, because that case is already an error.
            if (detalles.Count > 0 && Math.Abs(totalDetalle - header.Total) > 2)
            {
                lista.Add(new FiscalXmlValidationResultModel
                {
                    Nivel = "Advertencia",
                    Campo = "Totales.Detalle",
                    Mensaje = $"El total de líneas ({totalDetalle:N2}) no coincide exactamente con el total de la venta ({header.Total:N2}). Revise descuentos, ITBIS o redondeos."
                });
            }

            // Each failing line adds its own error. A zero price passes, but zero or negative
            // quantity, a negative price or a blank product name fails.
            foreach (var item in detalles.Where(x => x.Cantidad <= 0 || x.Precio < 0 || string.IsNullOrWhiteSpace(x.Producto)))
            {
                lista.Add(new FiscalXmlValidationResultModel
                {
                    Nivel = "Error",
                    Campo = "DetalleItems.Item",
                    Mensaje = $"Producto '{item.Producto}' tiene datos incompletos: cantidad, precio o descripción inválida."
                });
            }

            // Added only when the list is still empty, which guarantees callers and the XML always
            // get at least one entry.
            if (lista.Count == 0)
            {
                lista.Add(new FiscalXmlValidationResultModel
                {
                    Nivel = "OK",
                    Campo = "DocumentoFiscal",
                    Mensaje = "La estructura de preparación no presenta errores básicos. Lista para impresión, firma/sello y entrega física."
                });
            }

            return lista;
        }

        /// <summary>
        /// Keeps the header checks to one line each. The message is built by the caller even when
        /// the condition is false.
        /// </summary>
        private static void AgregarSi(bool condicion, string nivel, string campo, string mensaje, List<FiscalXmlValidationResultModel> lista)
        {
            if (condicion)
            {
                lista.Add(new FiscalXmlValidationResultModel { Nivel = nivel, Campo = campo, Mensaje = mensaje });
            }
        }

        /// <summary>
        /// Errors take precedence over warnings. For example, 2 errors and 1 warning give the first
        /// message, and 0 errors with 3 warnings give the second. The final message is returned
        /// only when neither count is positive.
        /// </summary>
        private static string CrearResumen(List<FiscalXmlValidationResultModel> validaciones)
        {
            var errores = validaciones.Count(x => x.EsError);
            var advertencias = validaciones.Count(x => x.EsAdvertencia);

            if (errores > 0)
                return $"Preparación con {errores} error(es) y {advertencias} advertencia(s). No debe imprimirse ni firmarse.";

            if (advertencias > 0)
                return $"Preparación sin errores críticos, con {advertencias} advertencia(s). Revisar antes de imprimir y entregar físicamente.";

            return "Preparación fiscal local validada sin errores básicos. Lista para impresión, firma/sello y entrega física.";
        }

        /// <summary>
        /// Prefix matching ignores case, so "e32…" yields "32". Any other prefix, including an
        /// empty NCF, yields "00". The prefixes and their order must stay in step with
        /// ObtenerTipoECFDescripcion so that code and description agree.
        /// </summary>
        private static string ObtenerTipoECFCodigo(string ncf)
        {
            return ncf.StartsWith("E31", StringComparison.OrdinalIgnoreCase) ? "31" :
                   ncf.StartsWith("E32", StringComparison.OrdinalIgnoreCase) ? "32" :
                   ncf.StartsWith("E33", StringComparison.OrdinalIgnoreCase) ? "33" :
                   ncf.StartsWith("E34", StringComparison.OrdinalIgnoreCase) ? "34" :
                   "00";
        }

        /// <summary>
        /// Uses the same prefixes as the code lookup. The fallback text pairs with the "00" code.
        /// </summary>
        private static string ObtenerTipoECFDescripcion(string ncf)
        {
            return ncf.StartsWith("E31", StringComparison.OrdinalIgnoreCase) ? "Factura de crédito fiscal electrónica" :
                   ncf.StartsWith("E32", StringComparison.OrdinalIgnoreCase) ? "Factura de consumo electrónica" :
                   ncf.StartsWith("E33", StringComparison.OrdinalIgnoreCase) ? "Nota de débito electrónica" :
                   ncf.StartsWith("E34", StringComparison.OrdinalIgnoreCase) ? "Nota de crédito electrónica" :
                   "Documento fiscal electrónico pendiente de clasificar";
        }

        /// <summary>
        /// Returns "2" when either field contains "credito", with or without the accent, ignoring
        /// case. Otherwise it returns "1". For example, TipoVenta "Contado" with MetodoPago
        /// "Tarjeta de crédito" gives "2". The SQL defaults 'Contado' and 'Efectivo' give "1".
        /// </summary>
        private static string NormalizarTipoPago(string tipoVenta, string metodoPago)
        {
            if (tipoVenta.Contains("credito", StringComparison.OrdinalIgnoreCase) || tipoVenta.Contains("crédito", StringComparison.OrdinalIgnoreCase))
                return "2";

            if (metodoPago.Contains("credito", StringComparison.OrdinalIgnoreCase) || metodoPago.Contains("crédito", StringComparison.OrdinalIgnoreCase))
                return "2";

            return "1";
        }

        /// <summary>
        /// Always writes two decimals with a period separator and no thousands grouping, regardless
        /// of the machine culture. For example, 1234.5 becomes "1234.50", and 12.345 is rounded to
        /// "12.35". Quantities also go through this formatter.
        /// </summary>
        private static string FormatoMonto(decimal value)
        {
            return value.ToString("0.00", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Keeps only characters that char.IsDigit accepts, which includes non-ASCII Unicode
        /// decimal digits. For example, "101-23456-7" becomes "101234567", and a string with no
        /// digits becomes empty.
        /// </summary>
        private static string SoloDigitos(string value)
        {
            return new string(value.Where(char.IsDigit).ToArray());
        }

        /// <summary>
        /// Flat, in-memory form of the single header row. String properties default to empty so the
        /// XML builder and validator never receive null from it.
        /// </summary>
        private sealed class DocumentoFiscalHeader
        {
            public long VentaId { get; set; }
            public string Ncf { get; set; } = string.Empty;
            public DateTime Fecha { get; set; }
            public decimal Subtotal { get; set; }
            public decimal Impuesto { get; set; }
            public decimal Descuento { get; set; }
            public decimal Total { get; set; }
            public string TipoVenta { get; set; } = string.Empty;
            public string MetodoPago { get; set; } = string.Empty;
            public string EstadoVenta { get; set; } = string.Empty;
            public string Empresa { get; set; } = string.Empty;
            public string RncEmisor { get; set; } = string.Empty;
            public string TelefonoEmpresa { get; set; } = string.Empty;
            public string CorreoEmpresa { get; set; } = string.Empty;
            public string DireccionEmpresa { get; set; } = string.Empty;
            public string Sucursal { get; set; } = string.Empty;
            public string Cliente { get; set; } = string.Empty;
            public string IdentificacionComprador { get; set; } = string.Empty;
            public string CorreoComprador { get; set; } = string.Empty;
            public string DireccionComprador { get; set; } = string.Empty;
        }

        /// <summary>
        /// One sale line as read by CargarDetalles. Amounts default to 0 and strings to empty.
        /// </summary>
        private sealed class DocumentoFiscalDetalle
        {
            public string Codigo { get; set; } = string.Empty;
            public string Producto { get; set; } = string.Empty;
            public decimal Cantidad { get; set; }
            public decimal Precio { get; set; }
            public decimal Descuento { get; set; }
            public decimal Impuesto { get; set; }
            public decimal TotalLinea { get; set; }
        }
    }
}
