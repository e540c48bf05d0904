/*
 * Answers fixed management questions from a keyword by sending it to one of several report
 * builders. Each builder pulls figures from the shared DashboardService field and fills a response
 * with a title, a level label, a matching hex color, a summary, a recommended action and bullet
 * points. Responder normalizes the keyword and picks the builder, falling back to the daily
 * summary for anything it doesn't recognize. The builders can also be called directly. Money
 * amounts go through Dinero so every builder formats currency the same way.
 */
using System.Linq;
using SELNOLIA.Desktop.Models;

namespace SELNOLIA.Desktop.Services;

/// <summary>
/// Consultas conversacionales sobre datos reales del negocio.
/// No ejecuta operaciones: solo interpreta información existente para orientar al usuario.
/// </summary>
public sealed class AsistenteGerencialService
{
    /// <summary>
    /// Created once per assistant instance and reused by every builder, so all answers from one
    /// assistant read through the same dashboard object.
    /// </summary>
    private readonly DashboardService _dashboardService = new();

    public AsistenteGerencialResponseModel Responder(string pregunta, int? sucursalId = null)
    {
        // Trim plus ToUpperInvariant makes matching ignore case and surrounding spaces without
        // depending on the current culture, so " caja " becomes "CAJA". A null pregunta throws
        // here.
        var texto = pregunta.Trim().ToUpperInvariant();

        // Only exact keywords match: a full sentence such as "¿cómo está la caja?" falls to the
        // default arm and gets the daily summary. Some builders answer two synonyms, such as
        // COMPRAR and INVENTARIO.
        return texto switch
        {
            "HOY" => QuePasoHoy(sucursalId),
            "COMPRAR" or "INVENTARIO" => QueDeboComprar(sucursalId),
            "URGENTE" or "ALERTAS" => HayAlgoUrgente(sucursalId),
            "APRENDIZAJE" => QueAprendioSelnolia(sucursalId),
            "MASVENDIDOS" => ProductosMasVendidos(sucursalId),
            "CAJA" => ComoEstaLaCaja(sucursalId),
            "CUENTAS" or "CREDITOS" => QuienMeDebe(sucursalId),
            "DORMIDOS" => ProductosDormidos(sucursalId),
            "MARGEN" => ComoEstaElMargen(sucursalId),
            _ => QuePasoHoy(sucursalId)
        };
    }

    public AsistenteGerencialResponseModel QuePasoHoy(int? sucursalId = null)
    {
        var resumen = _dashboardService.ObtenerResumen(sucursalId);
        var productosHoy = _dashboardService.ObtenerProductosVendidos(soloHoy: true, sucursalId: sucursalId);
        // The first product in today's list is taken as the leader, so this depends on the order
        // the dashboard returns. An empty list gives the fallback text instead of a null.
        var productoLider = productosHoy.FirstOrDefault()?.Producto ?? "sin producto líder todavía";

        return new AsistenteGerencialResponseModel
        {
            Titulo = "¿Qué pasó hoy en mi negocio?",
            Nivel = resumen.AlertasCriticas > 0 ? "CRITICO" : resumen.AlertasInventario > 0 ? "REVISION" : "ESTABLE",
            NivelColor = resumen.AlertasCriticas > 0 ? "#EF4444" : resumen.AlertasInventario > 0 ? "#F59E0B" : "#22C55E",
            Resumen = $"Hoy SELNOLIA detecta {resumen.CantidadVentasHoy:0.##} venta(s) por {Dinero(resumen.VentasHoy)}, con utilidad estimada de {Dinero(resumen.UtilidadEstimadaHoy)}.",
            AccionRecomendada = resumen.AlertasInventario > 0
                ? "Revise inventario antes del cierre para evitar vender productos con stock crítico."
                : "Mantenga el ritmo operativo y revise caja antes del cierre del día.",
            Puntos =
            {
                $"Producto con mayor movimiento reciente: {productoLider}.",
                $"Caja actual registrada: {Dinero(resumen.CajaActual)}. Cajas abiertas: {resumen.CajasAbiertas:N0}.",
                $"Semana actual: {Dinero(resumen.VentasSemanaActual)} frente a {Dinero(resumen.VentasSemanaAnterior)} de la semana anterior.",
                $"Cuentas pendientes: CxC {Dinero(resumen.CuentasPorCobrarPendientes)} / CxP {Dinero(resumen.CuentasPorPagarPendientes)}.",
                $"Alertas activas no leídas: {resumen.AlertasNoLeidas:N0}. Críticas: {resumen.AlertasCriticas:N0}."
            }
        };
    }

    public AsistenteGerencialResponseModel QueDeboComprar(int? sucursalId = null)
    {
        // Keeps rows with a positive suggested quantity or whose recommendation text mentions
        // "Comprar" in any case. It then keeps only the first five in the order returned.
        var compras = _dashboardService.ObtenerRecomendacionesCompra(sucursalId)
            .Where(x => x.CompraSugerida > 0 || x.Recomendacion.Contains("Comprar", System.StringComparison.OrdinalIgnoreCase))
            .Take(5)
            .ToList();

        var respuesta = new AsistenteGerencialResponseModel
        {
            Titulo = "¿Qué debo comprar?",
            Nivel = compras.Any(x => x.Recomendacion.Contains("urgente", System.StringComparison.OrdinalIgnoreCase)) ? "URGENTE" : "ANALISIS",
            NivelColor = compras.Any(x => x.Recomendacion.Contains("urgente", System.StringComparison.OrdinalIgnoreCase)) ? "#EF4444" : "#38BDF8",
            Resumen = compras.Count == 0
                ? "No encontré una compra urgente con los datos actuales. El inventario luce controlado para los productos con rotación reciente."
                : $"SELNOLIA encontró {compras.Count:N0} producto(s) que conviene revisar para compra.",
            AccionRecomendada = compras.Count == 0
                ? "Revise productos dormidos antes de comprar mercancía adicional."
                : "Priorice los productos con stock bajo y venta reciente antes de hacer compras generales."
        };

        foreach (var item in compras)
        {
            // The 0.## format drops trailing zeros: a stock of 3.00 prints as "3" and 12.50 as
            // "12.5".
            respuesta.Puntos.Add($"{item.Producto}: {item.Recomendacion}. Stock {item.StockActual:0.##}, venta 30 días {item.Venta30Dias:0.##}, sugerido {item.CompraSugerida:0.##}. {item.Motivo}");
        }

        return respuesta;
    }

    public AsistenteGerencialResponseModel HayAlgoUrgente(int? sucursalId = null)
    {
        var resumen = _dashboardService.ObtenerResumen(sucursalId);
        // Called with no branch argument, so these executive alerts are not narrowed by sucursalId
        // even when the other figures are.
        var alertas = _dashboardService.ObtenerAlertasEjecutivas();

        var respuesta = new AsistenteGerencialResponseModel
        {
            Titulo = "¿Hay algo urgente?",
            Nivel = resumen.AlertasCriticas > 0 || resumen.CuentasPorCobrarVencidas > 0 || resumen.CuentasPorPagarVencidas > 0 ? "ATENCION" : "CONTROLADO",
            NivelColor = resumen.AlertasCriticas > 0 ? "#EF4444" : "#F59E0B",
            Resumen = "SELNOLIA revisó alertas, cuentas vencidas, caja e inventario para detectar prioridades.",
            AccionRecomendada = "Atienda primero las alertas críticas, luego cuentas vencidas y finalmente inventario bajo."
        };

        if (resumen.AlertasCriticas > 0)
        {
            respuesta.Puntos.Add($"Hay {resumen.AlertasCriticas:N0} alerta(s) crítica(s) sin leer.");
        }

        if (resumen.CuentasPorCobrarVencidas > 0)
        {
            respuesta.Puntos.Add($"Hay {resumen.CuentasPorCobrarVencidas:N0} cuenta(s) por cobrar vencida(s).");
        }

        if (resumen.CuentasPorPagarVencidas > 0)
        {
            respuesta.Puntos.Add($"Hay {resumen.CuentasPorPagarVencidas:N0} cuenta(s) por pagar vencida(s).");
        }

        if (resumen.AlertasInventario > 0)
        {
            respuesta.Puntos.Add($"Inventario tiene {resumen.AlertasInventario:N0} alerta(s) de stock bajo o crítico.");
        }

        // Having no open register counts as a point, so the all-clear branch below needs at least
        // one open register.
        if (resumen.CajasAbiertas == 0)
        {
            respuesta.Puntos.Add("No hay caja abierta registrada.");
        }

        // Up to three executive alerts are added after the summary checks, in the order they were
        // returned.
        foreach (var alerta in alertas.Take(3))
        {
            respuesta.Puntos.Add($"{alerta.Nivel}: {alerta.Titulo}. {alerta.Mensaje}");
        }

        // Reached only when no check added a point. Every condition that sets ATENCION also adds a
        // point, so the level here is always CONTROLADO, and only the color and the advice are
        // replaced.
        if (respuesta.Puntos.Count == 0)
        {
            respuesta.NivelColor = "#22C55E";
            respuesta.Puntos.Add("No detecté urgencias operativas con los datos actuales.");
            respuesta.AccionRecomendada = "Mantenga revisión normal de caja e inventario.";
        }

        return respuesta;
    }

    public AsistenteGerencialResponseModel QueAprendioSelnolia(int? sucursalId = null)
    {
        var tendencia = _dashboardService.ObtenerTendenciaVentas30Dias(sucursalId);
        // Uses the same today-only product list as the daily summary, while the trend and dormant
        // lists come from their own queries.
        var productosVendidos = _dashboardService.ObtenerProductosVendidos(soloHoy: true, sucursalId: sucursalId);
        var dormidos = _dashboardService.ObtenerProductosDormidos(sucursalId);

        // Adds up the Total of every trend point, whatever number of days the dashboard returns.
        var ventas30 = tendencia.Sum(x => x.Total);
        // Picks the point with the highest Total; on a tie, the stable sort keeps the earlier one.
        // An empty trend gives a default model, so the strongest-day line below is still written,
        // using that model's default values.
        var dia = tendencia.OrderByDescending(x => x.Total).FirstOrDefault() ?? new SalesTrendPointModel();

        var respuesta = new AsistenteGerencialResponseModel
        {
            Titulo = "¿Qué aprendió SELNOLIA esta semana?",
            Nivel = "APRENDIZAJE",
            NivelColor = "#8B5CF6",
            Resumen = $"SELNOLIA está aprendiendo de la rotación real del negocio. En la ventana reciente analizó {Dinero(ventas30)} en tendencia de ventas.",
            AccionRecomendada = "Use este aprendizaje para comprar por rotación, no por intuición."
        };

        if (productosVendidos.Count > 0)
        {
            respuesta.Puntos.Add($"Producto líder por rotación: {productosVendidos[0].Producto}, con {productosVendidos[0].Cantidad:0.##} unidad(es) vendida(s).");
        }

        respuesta.Puntos.Add($"Día más fuerte dentro de la tendencia mostrada: día {dia.Dia}, con {Dinero(dia.Total)}.");

        if (dormidos.Count > 0)
        {
            respuesta.Puntos.Add($"Producto dormido a revisar: {dormidos[0].Producto}. {dormidos[0].EstadoTexto}.");
        }

        // This closing point is fixed text and is added whatever data was found.
        respuesta.Puntos.Add("SELNOLIA compara ventas, inventario y alertas para adaptar sus recomendaciones al comportamiento local del negocio.");

        return respuesta;
    }

    public AsistenteGerencialResponseModel ProductosMasVendidos(int? sucursalId = null)
    {
        // At most five of today's products, in the order the dashboard lists them.
        var productos = _dashboardService.ObtenerProductosVendidos(soloHoy: true, sucursalId: sucursalId).Take(5).ToList();
        var respuesta = new AsistenteGerencialResponseModel
        {
            Titulo = "¿Qué productos se venden más?",
            Nivel = "ROTACION",
            NivelColor = "#06B6D4",
            Resumen = productos.Count == 0
                ? "Todavía no hay ventas suficientes para detectar productos líderes."
                : "Estos son los productos con mayor rotación reciente.",
            AccionRecomendada = "Mantenga existencia disponible para los productos líderes y revise margen antes de hacer promociones."
        };

        for (var i = 0; i < productos.Count; i++)
        {
            var p = productos[i];
            // The list is numbered from one: index 0 prints as "1. ".
            respuesta.Puntos.Add($"{i + 1}. {p.Producto}: {p.Cantidad:0.##} unidad(es), ingreso {Dinero(p.Ingreso)}.");
        }

        return respuesta;
    }

    public AsistenteGerencialResponseModel ComoEstaLaCaja(int? sucursalId = null)
    {
        var resumen = _dashboardService.ObtenerResumen(sucursalId);
        var respuesta = new AsistenteGerencialResponseModel
        {
            Titulo = "¿Cómo está la caja?",
            Nivel = resumen.CajasAbiertas > 0 ? "OPERANDO" : "SIN CAJA",
            NivelColor = resumen.CajasAbiertas > 0 ? "#22C55E" : "#F59E0B",
            Resumen = $"SELNOLIA detecta {resumen.CajasAbiertas:N0} caja(s) abierta(s) y un movimiento neto de caja hoy de {Dinero(resumen.CajaActual)}.",
            AccionRecomendada = resumen.CajasAbiertas > 0
                ? "Antes del cierre, compare el efectivo contado contra el monto esperado y revise movimientos manuales."
                : "Abra caja antes de registrar operaciones de contado para mantener control del efectivo."
        };

        respuesta.Puntos.Add($"Ventas de hoy: {resumen.CantidadVentasHoy:0.##} transacción(es), total {Dinero(resumen.VentasHoy)}.");
        respuesta.Puntos.Add($"Compras de hoy: {resumen.CantidadComprasHoy:0.##} operación(es), total {Dinero(resumen.ComprasHoy)}.");
        respuesta.Puntos.Add($"Utilidad estimada del día: {Dinero(resumen.UtilidadEstimadaHoy)}.");

        if (resumen.AlertasCriticas > 0)
        {
            respuesta.Puntos.Add($"Hay {resumen.AlertasCriticas:N0} alerta(s) crítica(s) que pueden afectar el cierre.");
        }

        return respuesta;
    }

    public AsistenteGerencialResponseModel QuienMeDebe(int? sucursalId = null)
    {
        var resumen = _dashboardService.ObtenerResumen(sucursalId);
        // True when either receivables or payables have at least one overdue account.
        var vencidas = resumen.CuentasPorCobrarVencidas > 0 || resumen.CuentasPorPagarVencidas > 0;

        var respuesta = new AsistenteGerencialResponseModel
        {
            Titulo = "¿Quién me debe y qué debo?",
            Nivel = vencidas ? "VENCIDAS" : "CONTROL",
            NivelColor = vencidas ? "#F59E0B" : "#22C55E",
            Resumen = $"Cuentas por cobrar pendientes: {Dinero(resumen.CuentasPorCobrarPendientes)}. Cuentas por pagar pendientes: {Dinero(resumen.CuentasPorPagarPendientes)}.",
            AccionRecomendada = vencidas
                ? "Priorice la gestión de cuentas vencidas antes de autorizar nuevas ventas a crédito."
                : "Mantenga seguimiento normal de cobros y pagos programados."
        };

        respuesta.Puntos.Add($"Cuentas por cobrar vencidas: {resumen.CuentasPorCobrarVencidas:N0}.");
        respuesta.Puntos.Add($"Cuentas por pagar vencidas: {resumen.CuentasPorPagarVencidas:N0}.");
        respuesta.Puntos.Add("Use Finanzas o Estado de cuenta para ver el detalle por cliente o proveedor.");

        // When the pending totals are equal, neither comparison point is added.
        if (resumen.CuentasPorCobrarPendientes > resumen.CuentasPorPagarPendientes)
        {
            respuesta.Puntos.Add("El negocio tiene más dinero por cobrar que por pagar; conviene acelerar cobros.");
        }
        else if (resumen.CuentasPorPagarPendientes > resumen.CuentasPorCobrarPendientes)
        {
            respuesta.Puntos.Add("Las cuentas por pagar superan las cuentas por cobrar; revise flujo de caja antes de comprar.");
        }

        return respuesta;
    }

    public AsistenteGerencialResponseModel ProductosDormidos(int? sucursalId = null)
    {
        // Cut to five before counting, so the summary never reports more than five dormant
        // products, even if more exist.
        var dormidos = _dashboardService.ObtenerProductosDormidos(sucursalId).Take(5).ToList();
        var respuesta = new AsistenteGerencialResponseModel
        {
            Titulo = "¿Qué productos están dormidos?",
            Nivel = dormidos.Count > 0 ? "REVISION" : "LIMPIO",
            NivelColor = dormidos.Count > 0 ? "#F59E0B" : "#22C55E",
            Resumen = dormidos.Count == 0
                ? "No encontré productos con existencia parada en la revisión reciente."
                : $"SELNOLIA encontró {dormidos.Count:N0} producto(s) con existencia y baja rotación reciente.",
            AccionRecomendada = dormidos.Count == 0
                ? "Mantenga vigilancia normal de rotación."
                : "Revise precio, ubicación, promoción o devolución a proveedor para productos con stock parado."
        };

        foreach (var item in dormidos)
        {
            respuesta.Puntos.Add($"{item.Producto}: stock {item.StockActual:0.##}, última venta {item.UltimaVentaTexto}, estado {item.EstadoTexto}.");
        }

        return respuesta;
    }

    public AsistenteGerencialResponseModel ComoEstaElMargen(int? sucursalId = null)
    {
        var resumen = _dashboardService.ObtenerResumen(sucursalId);
        // The difference is in percentage points. For example, 28.5 this month minus 31.0 last
        // month gives -2.5, so the level is BAJANDO.
        var diferencia = resumen.MargenEstimadoMes - resumen.MargenEstimadoMesAnterior;

        return new AsistenteGerencialResponseModel
        {
            Titulo = "¿Cómo está el margen?",
            Nivel = resumen.MargenEstimadoMes <= 0 ? "SIN DATOS" : diferencia < 0 ? "BAJANDO" : "ESTABLE",
            NivelColor = resumen.MargenEstimadoMes <= 0 ? "#64748B" : diferencia < 0 ? "#F59E0B" : "#22C55E",
            Resumen = $"Margen estimado del mes: {resumen.MargenEstimadoMes:N2}%. Mes anterior: {resumen.MargenEstimadoMesAnterior:N2}%.",
            AccionRecomendada = diferencia < 0
                ? "Revise descuentos, costos y productos líderes para proteger rentabilidad."
                : "Mantenga control de costos y evite promociones sin margen claro.",
            Puntos =
            {
                $"Ventas del mes: {Dinero(resumen.VentasMes)} frente a {Dinero(resumen.VentasMesAnterior)} del mes anterior.",
                $"Ticket promedio: {Dinero(resumen.TicketPromedioMes)} frente a {Dinero(resumen.TicketPromedioMesAnterior)}.",
                $"Unidades vendidas en el mes: {resumen.ProductosVendidosMes:0.##} frente a {resumen.ProductosVendidosMesAnterior:0.##}.",
                $"Cambio de margen estimado: {diferencia:N2} punto(s)."
            }
        };
    }

    /// <summary>
    /// Builds a new RegionalProfileService on every call, so each amount is formatted with whatever
    /// regional profile that service gives at the time.
    /// </summary>
    private static string Dinero(decimal valor) => new RegionalProfileService().FormatearMoneda(valor);
}
