/*
 * Sets up WPF interface text and cultures, keeping the interface language separate from the
 * regional culture used to format numbers and dates. The active language code is resolved in this
 * order: a per-instance override, then a saved preference, then the regional profile's culture
 * reduced to "en" or "es". T looks a key up in an operational catalog, then in the active
 * language's table, then in the Spanish table. ApplyTo walks an element tree and replaces Spanish
 * literals that are not data-bound by matching them against the Spanish table's values and
 * translating the matching key. ApplyCurrentCulture should run before building windows, so that
 * later bindings and string formatting use the chosen cultures.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Markup;

namespace SELNOLIA.Desktop.Services;

/// <summary>
/// Each instance keeps only its optional language override and a regional profile service. The
/// translation tables, the preference store and the framework-metadata flag are static, so every
/// instance shares them.
/// </summary>
public sealed class LocalizationService
{
    /// <summary>
    /// Guards the one-time metadata override below, so two threads calling ApplyCurrentCulture at
    /// once cannot both try to register metadata for FrameworkElement.
    /// </summary>
    private static readonly object FrameworkLanguageLock = new();
    /// <summary>
    /// Set after the first successful LanguageProperty metadata override. It stays true for the
    /// rest of the process, because WPF rejects a second OverrideMetadata call for the same owner
    /// type.
    /// </summary>
    private static bool _frameworkLanguageMetadataApplied;

    /// <summary>
    /// Translation tables keyed by language code ("es", "pt", "en", "fr"), with dotted UI keys
    /// inside each table. Both levels compare keys ordinally and ignore case, so "EN" and
    /// "common.save" also match. The Spanish table is both the fallback for missing keys and the
    /// source for reverse lookup of literal text, so Spanish values double as lookup keys. The
    /// Portuguese and French tables lack some keys, such as Login.IndependenceDO,
    /// Login.LanguageSaveError, Login.IndependenceUS and Company.SelectSupportedCountry, and those
    /// resolve to Spanish. The initializers assign through the indexer, so a repeated key keeps its
    /// last value and does not throw. Values containing {0} are templates meant for Format.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> Dictionaries =
        new Dictionary<string, IReadOnlyDictionary<string, string>>(StringComparer.OrdinalIgnoreCase)
        {
            ["es"] = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["App.Title"] = "SELNOLIA Enterprise", ["Common.Save"] = "Guardar", ["Common.SaveConfiguration"] = "Guardar configuración",
                ["Common.Refresh"] = "Refrescar", ["Common.Search"] = "Buscar", ["Common.Clean"] = "Limpiar", ["Common.Accept"] = "Aceptar",
                ["Common.Cancel"] = "Cancelar", ["Common.Select"] = "Seleccionar", ["Common.RequiredFields"] = "Campos requeridos",
                ["Common.OperationDone"] = "Operación realizada", ["Common.Error"] = "Error",
                ["Main.ToggleSidebar"] = "Contraer o expandir menú lateral", ["Main.ExpandSidebar"] = "Expandir menú lateral", ["Main.CollapseSidebar"] = "Contraer menú lateral",
                ["Main.User"] = "Usuario", ["Main.Logout"] = "Cerrar Sesión", ["Main.MainMenu"] = "MENÚ PRINCIPAL", ["Main.Administration"] = "ADMINISTRACIÓN",
                ["Main.Company"] = "EMPRESA", ["Main.Operations"] = "OPERACIONES", ["Main.Dashboard"] = "Dashboard", ["Main.Sales"] = "Ventas",
                ["Main.Quotes"] = "Cotizaciones", ["Main.CounterPresale"] = "Preventa Mostrador", ["Main.Purchases"] = "Compras", ["Main.CashRegister"] = "Caja",
                ["Main.Inventory"] = "Inventario", ["Main.Kardex"] = "Kardex", ["Main.InventoryAlerts"] = "Alertas Inventario", ["Main.Finance"] = "Finanzas", ["Main.Products"] = "Productos",
                ["Main.Customers"] = "Clientes", ["Main.Suppliers"] = "Proveedores", ["Main.SecurityCenter"] = "Centro de Seguridad",
                ["Main.CompanySettings"] = "Empresa", ["Main.Configuration"] = "Configuración",
                ["Main.Backups"] = "Respaldos", ["Main.Payroll"] = "Nómina", ["Main.FiscalCenter"] = "Centro Fiscal", ["Main.Reports"] = "Reportes",
                ["Main.Audit"] = "Auditoría", ["Main.PrintA4"] = "Imprimir vista A4", ["Main.Exit"] = "Salir",
                ["Main.Status"] = "SQL Server: Conectado  |  Tema: RENTATRO Premium  |  Versión 1.0",
                ["Login.Title"] = "SELNOLIA Enterprise - Login", ["Login.Tagline"] = "ERP empresarial integral para negocios modernos",
                ["Login.Modules"] = "Inventario • Ventas • Caja • RRHH • Nómina • Reportes", ["Login.SignIn"] = "Iniciar sesión", ["Login.Access"] = "Acceda a SELNOLIA Enterprise",
                ["Login.User"] = "Usuario", ["Login.Password"] = "Contraseña", ["Login.RememberUser"] = "Recordar usuario",
                ["Login.ForgotUser"] = "¿Olvidó su usuario?", ["Login.ForgotPassword"] = "¿Olvidó su contraseña?",
                ["Login.SystemStatus"] = "Estado del sistema", ["Login.SqlConnected"] = "● SQL Server: Conectado", ["Login.ServerPending"] = "Servidor: pendiente de autenticación",
                ["Login.ServerLicensePending"] = "Licencia: pendiente de validar en el servidor",
                ["Login.VerifyingServer"] = "Verificando servidor...", ["Login.LicenseActive"] = "● Licencia: Activa", ["Login.Version"] = "● Versión: 1.0.0",
                ["Login.SeasonalTheme"] = "Tema estacional", ["Login.SeasonActive"] = "{0} activo", ["Login.SeasonOriginalActive"] = "Estilo original activo",
                ["Login.SeasonOriginal"] = "Original", ["Login.SeasonSpring"] = "Primavera", ["Login.SeasonSummer"] = "Verano",
                ["Login.SeasonAutumn"] = "Otoño", ["Login.SeasonWinter"] = "Invierno", ["Login.SeasonChristmas"] = "Navidad",
                ["Login.IndependenceDO"] = "Independencia dominicana - 27 de febrero",
                ["Login.LanguageSaveError"] = "No se pudo guardar el idioma. Compruebe los permisos de su perfil de Windows e intente de nuevo.",
                ["Company.SelectSupportedCountry"] = "Seleccione un país compatible antes de guardar. No se ha cambiado la configuración existente.",
                ["Login.IndependenceUS"] = "Independencia de Estados Unidos - 4 de julio",
                ["Login.RequiredMessage"] = "Debe ingresar usuario y contraseña.", ["Login.AccessDenied"] = "Acceso denegado",
                ["Company.Title"] = "Configuración de empresa", ["Company.GeneralData"] = "Datos generales",
                ["Company.Country"] = "País de operación", ["Company.CompanyName"] = "Nombre de empresa",
                ["Company.Phone"] = "Teléfono", ["Company.Email"] = "Correo", ["Company.Currency"] = "Moneda", ["Company.DefaultTax"] = "{0} % por defecto", ["Company.Address"] = "Dirección",
                ["Company.BillingPreferences"] = "Preferencias de facturación e impresión", ["Company.BillingHelp"] = "Estos datos se usan en tickets, facturas PDF, etiquetas y comprobantes impresos.",
                ["Company.ActiveCompany"] = "Empresa activa", ["Company.Logo"] = "Logo de empresa", ["Company.LogoPlaceholder"] = "Logo",
                ["Company.LogoPath"] = "Ruta del logo", ["Company.LogoRecommendation"] = "Recomendación: use un logo PNG o JPG horizontal, preferiblemente con fondo transparente. El logo se mostrará en facturas PDF y documentos impresos cuando esté disponible.",
                ["Company.RequiredName"] = "Debe ingresar el nombre de la empresa.", ["Company.Saved"] = "La información de la empresa fue guardada correctamente.",
                ["Company.NotSaved"] = "No se pudo guardar la información de la empresa.", ["Company.SaveError"] = "No fue posible guardar la información de la empresa.",
                ["Company.SaveAction"] = "Verifique los datos ingresados y la conexión con SQL Server.", ["Company.SelectLogoTitle"] = "Seleccionar logo de la empresa",
                ["Cash.Title"] = "Caja rápida", ["Cash.Subtitle"] = "Ventas ágiles para tu negocio", ["Cash.Cashier"] = "Cajero", ["Cash.Register"] = "Caja",
                ["Cash.Status"] = "Estado", ["Cash.Open"] = "Abierta", ["Cash.Closed"] = "Cerrada", ["Cash.NotOpen"] = "Sin abrir", ["Cash.Shift"] = "Turno",
                ["Cash.Current"] = "Actual", ["Cash.Date"] = "Fecha", ["Cash.Shortcuts"] = "F1 Cobrar  |  F2 Buscar  |  F4 Eliminar  |  F6 Cerrar",
                ["Cash.ScanBarcode"] = "Escanear código de barra", ["Cash.SearchTooltip"] = "Escanee el código de barras o escriba el código/nombre y presione Enter.",
                ["Cash.Quantity"] = "Cantidad", ["Cash.Price"] = "Precio", ["Cash.Discount"] = "Descuento", ["Cash.Customer"] = "Cliente",
                ["Cash.SaleType"] = "Tipo de venta", ["Cash.CashSale"] = "Contado", ["Cash.CreditSale"] = "Crédito", ["Cash.FiscalReceipt"] = "Comprobante fiscal",
                ["Cash.Initial"] = "Inicial", ["Cash.Counted"] = "Contado", ["Cash.CountedTooltip"] = "Efectivo contado al cerrar caja. SELNOLIA comparará contra el monto esperado.",
                ["Cash.OpenButton"] = "Abrir", ["Cash.CloseButton"] = "Cerrar", ["Cash.History"] = "Historial", ["Cash.PendingPresales"] = "Preventas enviadas a caja",
                ["Cash.Load"] = "Cargar", ["Cash.Code"] = "Código", ["Cash.Product"] = "Producto", ["Cash.CurrentProduct"] = "Producto actual", ["Cash.NoImage"] = "Sin imagen",
                ["Cash.NoProductSelected"] = "Sin producto seleccionado", ["Cash.ReadyToScan"] = "Caja lista para escanear.", ["Cash.SaleTotals"] = "Totales de la venta",
                ["Cash.Subtotal"] = "SUBTOTAL", ["Cash.Total"] = "TOTAL", ["Cash.TotalToPay"] = "TOTAL A PAGAR", ["Cash.Payment"] = "Pago:", ["Cash.Received"] = "Recibido:",
                ["Cash.Change"] = "Cambio", ["Cash.Charge"] = "Cobrar", ["Cash.Cancel"] = "Cancelar", ["Cash.Print"] = "Imprimir", ["Cash.ProductsCount"] = "{0} productos",
                ["Cash.NoFiscalReceipt"] = "Sin comprobante fiscal", ["Cash.AvailableProduct"] = "Producto disponible para venta.", ["Cash.ProductOut"] = "Producto agotado. No se permite vender sin existencia disponible.",
                ["Cash.LowStock"] = "Stock bajo. Mínimo recomendado: {0}.",
                ["Dashboard.Title"] = "Inteligencia de ventas", ["Dashboard.Subtitle"] = "SELNOLIA analiza lo que más se vende, lo que se queda parado y qué conviene comprar de nuevo.",
                ["Dashboard.Last30Days"] = "Últimos 30 días", ["Dashboard.Update"] = "Actualizar", ["Dashboard.AIAssistant"] = "Asistente IA", ["Dashboard.GeneralReview"] = "Revisión general",
                ["Dashboard.ManagementStatus"] = "Estado gerencial", ["Dashboard.TodaySales"] = "Ventas hoy", ["Dashboard.TodayProfit"] = "Utilidad estimada hoy",
                ["Dashboard.CalculatedByCost"] = "calculada por costo", ["Dashboard.CurrentWeek"] = "Semana actual", ["Dashboard.MultiBranch"] = "Modo multisucursal",
                ["Dashboard.MonthSales"] = "Ventas del mes", ["Dashboard.ProductsSold"] = "Productos vendidos", ["Dashboard.AverageTicket"] = "Ticket promedio",
                ["Dashboard.EstimatedMargin"] = "Margen estimado", ["Dashboard.TopProducts"] = "Productos más vendidos", ["Dashboard.QuantityIncome"] = "cantidad e ingresos",
                ["Dashboard.PurchaseRecommendation"] = "Recomendación de compra", ["Dashboard.Action"] = "Acción", ["Dashboard.SleepingProducts"] = "Productos dormidos",
                ["Dashboard.SalesTrend30"] = "Tendencia de ventas 30 días", ["Dashboard.CategoryRotation"] = "Rotación por categoría", ["Dashboard.Units"] = "unidades",
                ["Dashboard.ExecutiveSummary"] = "Resumen ejecutivo", ["Dashboard.AllBranches"] = "Todas las sucursales", ["Dashboard.Transactions"] = "{0} transacciones",
                ["Dashboard.PreviousWeek"] = "semana anterior", ["Dashboard.PreviousMonth"] = "mes anterior",
                ["Module.ProductData"] = "Datos del producto", ["Module.ProductList"] = "Lista de productos", ["Module.OptionsControl"] = "Opciones y control",
                ["Module.MainActions"] = "Acciones principales", ["Module.InternalCode"] = "Código interno SELNOLIA", ["Module.Barcode"] = "Código barra",
                ["Module.CommercialBarcode"] = "Código de barra comercial", ["Module.Name"] = "Nombre", ["Module.Description"] = "Descripción", ["Module.Cost"] = "Costo",
                ["Module.SalePrice"] = "Precio Venta", ["Module.MinimumAlert"] = "Mínimo alerta", ["Module.Lots"] = "Lotes", ["Module.Expires"] = "Vence",
                ["Module.Active"] = "Activo", ["Module.ManageLots"] = "Maneja lotes", ["Module.ManageExpiration"] = "Maneja vencimiento", ["Module.Entry"] = "Entrada",
                ["Module.RegisterEntry"] = "Registrar entrada", ["Module.PrintLabel"] = "Imprimir etiqueta", ["Module.ProductImage"] = "Imagen del producto", ["Module.SelectImage"] = "Seleccionar imagen",
                ["Module.RemoveImage"] = "Quitar imagen", ["Module.Edit"] = "Editar", ["Module.CommercialSheet"] = "Ficha comercial", ["Module.GenerateCode"] = "Generar código",
                ["Module.Enable"] = "Activar", ["Module.Disable"] = "Desactivar", ["Module.Customers"] = "Clientes", ["Module.CustomerData"] = "Datos del cliente",
                ["Module.CustomerList"] = "Lista de clientes", ["Module.PersonalId"] = "Cédula", ["Module.Phone"] = "Teléfono", ["Module.Email"] = "Correo", ["Module.Address"] = "Dirección",
                ["Module.CreditLimit"] = "Límite de crédito", ["Module.CreditDays"] = "Días crédito", ["Module.SpecialPrices"] = "Precios especiales", ["Module.Suppliers"] = "Proveedores",
                ["Module.Inventory"] = "Inventario", ["Module.Stock"] = "Stock", ["Module.CurrentStock"] = "Existencia actual", ["Module.NewStock"] = "Nueva existencia", ["Module.Reason"] = "Motivo",
                ["Module.Sales"] = "Ventas", ["Module.Purchases"] = "Compras", ["Module.Date"] = "Fecha", ["Module.Total"] = "Total", ["Module.Status"] = "Estado",
                ["Module.User"] = "Usuario", ["Module.Actions"] = "Acciones", ["Module.Details"] = "Detalles", ["Module.Amount"] = "Monto", ["Module.Balance"] = "Balance",
                ["Module.Payment"] = "Pago", ["Module.Payments"] = "Pagos", ["Module.Collections"] = "Cobros", ["Module.AccountsReceivable"] = "Cuentas por cobrar",
                ["Module.AccountsPayable"] = "Cuentas por pagar", ["Module.Finance"] = "Finanzas", ["Module.Reports"] = "Reportes", ["Module.Audit"] = "Auditoría",
                ["Module.Configuration"] = "Configuración", ["Module.Security"] = "Seguridad", ["Module.Users"] = "Usuarios", ["Module.Roles"] = "Roles", ["Module.Permissions"] = "Permisos",
                ["Module.Save"] = "Guardar", ["Module.Refresh"] = "Refrescar", ["Module.Search"] = "Buscar", ["Module.Clear"] = "Limpiar", ["Module.Delete"] = "Eliminar",
                ["Module.New"] = "Nuevo", ["Module.Cancel"] = "Cancelar", ["Module.Export"] = "Exportar", ["Module.Print"] = "Imprimir"
            },
            ["pt"] = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["App.Title"] = "SELNOLIA Enterprise", ["Common.Save"] = "Salvar", ["Common.SaveConfiguration"] = "Salvar configuração",
                ["Common.Refresh"] = "Atualizar", ["Common.Search"] = "Pesquisar", ["Common.Clean"] = "Limpar", ["Common.Accept"] = "Aceitar",
                ["Common.Cancel"] = "Cancelar", ["Common.Select"] = "Selecionar", ["Common.RequiredFields"] = "Campos obrigatórios",
                ["Common.OperationDone"] = "Operação realizada", ["Common.Error"] = "Erro",
                ["Main.ToggleSidebar"] = "Recolher ou expandir menu lateral", ["Main.ExpandSidebar"] = "Expandir menu lateral", ["Main.CollapseSidebar"] = "Recolher menu lateral",
                ["Main.User"] = "Usuário", ["Main.Logout"] = "Encerrar sessão", ["Main.MainMenu"] = "MENU PRINCIPAL", ["Main.Administration"] = "ADMINISTRAÇÃO",
                ["Main.Company"] = "EMPRESA", ["Main.Operations"] = "OPERAÇÕES", ["Main.Dashboard"] = "Painel", ["Main.Sales"] = "Vendas", ["Main.Quotes"] = "Orçamentos",
                ["Main.CounterPresale"] = "Pré-venda balcão", ["Main.Purchases"] = "Compras", ["Main.CashRegister"] = "Caixa", ["Main.Inventory"] = "Estoque", ["Main.Kardex"] = "Kardex",
                ["Main.InventoryAlerts"] = "Alertas de estoque", ["Main.Finance"] = "Finanças", ["Main.Products"] = "Produtos",
                ["Main.Customers"] = "Clientes", ["Main.Suppliers"] = "Fornecedores", ["Main.SecurityCenter"] = "Central de segurança", ["Main.CompanySettings"] = "Empresa", ["Main.Configuration"] = "Configuração",
                ["Main.Backups"] = "Backups", ["Main.Payroll"] = "Folha de pagamento", ["Main.FiscalCenter"] = "Central fiscal", ["Main.Reports"] = "Relatórios",
                ["Main.Audit"] = "Auditoria", ["Main.PrintA4"] = "Imprimir vista A4", ["Main.Exit"] = "Sair", ["Main.Status"] = "SQL Server: Conectado  |  Tema: RENTATRO Premium  |  Versão 1.0",
                ["Login.Title"] = "SELNOLIA Enterprise - Login", ["Login.Tagline"] = "ERP empresarial completo para negócios modernos", ["Login.Modules"] = "Estoque • Vendas • Caixa • RH • Folha • Relatórios",
                ["Login.SignIn"] = "Iniciar sessão", ["Login.Access"] = "Acesse o SELNOLIA Enterprise", ["Login.User"] = "Usuário", ["Login.Password"] = "Senha",
                ["Login.RememberUser"] = "Lembrar usuário", ["Login.ForgotUser"] = "Esqueceu seu usuário?", ["Login.ForgotPassword"] = "Esqueceu sua senha?", ["Login.SystemStatus"] = "Estado do sistema",
                ["Login.SqlConnected"] = "● SQL Server: Conectado", ["Login.LicenseActive"] = "● Licença: Ativa", ["Login.ServerPending"] = "Servidor: autenticação pendente", ["Login.ServerLicensePending"] = "Licença: validação pendente no servidor", ["Login.VerifyingServer"] = "Verificando servidor...", ["Login.Version"] = "● Versão: 1.0.0", ["Login.SeasonalTheme"] = "Tema sazonal", ["Login.SeasonActive"] = "{0} ativo", ["Login.SeasonOriginalActive"] = "Estilo original ativo", ["Login.SeasonOriginal"] = "Original", ["Login.SeasonSpring"] = "Primavera", ["Login.SeasonSummer"] = "Verão", ["Login.SeasonAutumn"] = "Outono", ["Login.SeasonWinter"] = "Inverno", ["Login.SeasonChristmas"] = "Natal", ["Login.RequiredMessage"] = "Informe usuário e senha.", ["Login.AccessDenied"] = "Acesso negado",
                ["Company.Title"] = "Configuração da empresa", ["Company.GeneralData"] = "Dados gerais", ["Company.Country"] = "País de operação", ["Company.CompanyName"] = "Nome da empresa",
                ["Company.Phone"] = "Telefone", ["Company.Email"] = "E-mail", ["Company.Currency"] = "Moeda", ["Company.DefaultTax"] = "{0} % padrão", ["Company.Address"] = "Endereço",
                ["Company.BillingPreferences"] = "Preferências de faturamento e impressão", ["Company.BillingHelp"] = "Esses dados são usados em recibos, faturas PDF, etiquetas e comprovantes impressos.",
                ["Company.ActiveCompany"] = "Empresa ativa", ["Company.Logo"] = "Logo da empresa", ["Company.LogoPlaceholder"] = "Logo", ["Company.LogoPath"] = "Caminho do logo",
                ["Company.LogoRecommendation"] = "Recomendação: use um logo PNG ou JPG horizontal, de preferência com fundo transparente. O logo será exibido em faturas PDF e documentos impressos quando estiver disponível.",
                ["Company.RequiredName"] = "Informe o nome da empresa.", ["Company.Saved"] = "As informações da empresa foram salvas corretamente.", ["Company.NotSaved"] = "Não foi possível salvar as informações da empresa.",
                ["Company.SaveError"] = "Não foi possível salvar as informações da empresa.", ["Company.SaveAction"] = "Verifique os dados informados e a conexão com o SQL Server.", ["Company.SelectLogoTitle"] = "Selecionar logo da empresa",
                ["Cash.Title"] = "Caixa rápida", ["Cash.Subtitle"] = "Vendas ágeis para o seu negócio", ["Cash.Cashier"] = "Operador", ["Cash.Register"] = "Caixa", ["Cash.Status"] = "Estado",
                ["Cash.Open"] = "Aberta", ["Cash.Closed"] = "Fechada", ["Cash.NotOpen"] = "Não aberta", ["Cash.Shift"] = "Turno", ["Cash.Current"] = "Atual", ["Cash.Date"] = "Data",
                ["Cash.Shortcuts"] = "F1 Cobrar  |  F2 Pesquisar  |  F4 Remover  |  F6 Fechar", ["Cash.ScanBarcode"] = "Escanear código de barras",
                ["Cash.SearchTooltip"] = "Escaneie o código de barras ou digite o código/nome e pressione Enter.", ["Cash.Quantity"] = "Quantidade", ["Cash.Price"] = "Preço",
                ["Cash.Discount"] = "Desconto", ["Cash.Customer"] = "Cliente", ["Cash.SaleType"] = "Tipo de venda", ["Cash.CashSale"] = "À vista", ["Cash.CreditSale"] = "Crédito",
                ["Cash.FiscalReceipt"] = "Documento fiscal", ["Cash.Initial"] = "Inicial", ["Cash.Counted"] = "Contado", ["Cash.CountedTooltip"] = "Dinheiro contado ao fechar o caixa. SELNOLIA comparará com o valor esperado.",
                ["Cash.OpenButton"] = "Abrir", ["Cash.CloseButton"] = "Fechar", ["Cash.History"] = "Histórico", ["Cash.PendingPresales"] = "Pré-vendas enviadas ao caixa",
                ["Cash.Load"] = "Carregar", ["Cash.Code"] = "Código", ["Cash.Product"] = "Produto", ["Cash.CurrentProduct"] = "Produto atual", ["Cash.NoImage"] = "Sem imagem",
                ["Cash.NoProductSelected"] = "Nenhum produto selecionado", ["Cash.ReadyToScan"] = "Caixa pronto para escanear.", ["Cash.SaleTotals"] = "Totais da venda",
                ["Cash.Subtotal"] = "SUBTOTAL", ["Cash.Total"] = "TOTAL", ["Cash.TotalToPay"] = "TOTAL A PAGAR", ["Cash.Payment"] = "Pagamento:", ["Cash.Received"] = "Recebido:",
                ["Cash.Change"] = "Troco", ["Cash.Charge"] = "Cobrar", ["Cash.Cancel"] = "Cancelar", ["Cash.Print"] = "Imprimir", ["Cash.ProductsCount"] = "{0} produtos",
                ["Cash.NoFiscalReceipt"] = "Sem documento fiscal", ["Cash.AvailableProduct"] = "Produto disponível para venda.", ["Cash.ProductOut"] = "Produto esgotado. Não é permitido vender sem estoque disponível.",
                ["Cash.LowStock"] = "Estoque baixo. Mínimo recomendado: {0}.",
                ["Dashboard.Title"] = "Inteligência de vendas", ["Dashboard.Subtitle"] = "SELNOLIA analisa o que mais vende, o que fica parado e o que convém comprar novamente.",
                ["Dashboard.Last30Days"] = "Últimos 30 dias", ["Dashboard.Update"] = "Atualizar", ["Dashboard.AIAssistant"] = "Assistente IA", ["Dashboard.GeneralReview"] = "Revisão geral",
                ["Dashboard.ManagementStatus"] = "Estado gerencial", ["Dashboard.TodaySales"] = "Vendas hoje", ["Dashboard.TodayProfit"] = "Lucro estimado hoje",
                ["Dashboard.CalculatedByCost"] = "calculado pelo custo", ["Dashboard.CurrentWeek"] = "Semana atual", ["Dashboard.MultiBranch"] = "Modo multifilial",
                ["Dashboard.MonthSales"] = "Vendas do mês", ["Dashboard.ProductsSold"] = "Produtos vendidos", ["Dashboard.AverageTicket"] = "Ticket médio",
                ["Dashboard.EstimatedMargin"] = "Margem estimada", ["Dashboard.TopProducts"] = "Produtos mais vendidos", ["Dashboard.QuantityIncome"] = "quantidade e receita",
                ["Dashboard.PurchaseRecommendation"] = "Recomendação de compra", ["Dashboard.Action"] = "Ação", ["Dashboard.SleepingProducts"] = "Produtos parados",
                ["Dashboard.SalesTrend30"] = "Tendência de vendas 30 dias", ["Dashboard.CategoryRotation"] = "Rotação por categoria", ["Dashboard.Units"] = "unidades",
                ["Dashboard.ExecutiveSummary"] = "Resumo executivo", ["Dashboard.AllBranches"] = "Todas as filiais", ["Dashboard.Transactions"] = "{0} transações",
                ["Dashboard.PreviousWeek"] = "semana anterior", ["Dashboard.PreviousMonth"] = "mês anterior",
                ["Module.ProductData"] = "Dados do produto", ["Module.ProductList"] = "Lista de produtos", ["Module.OptionsControl"] = "Opções e controle",
                ["Module.MainActions"] = "Ações principais", ["Module.InternalCode"] = "Código interno SELNOLIA", ["Module.Barcode"] = "Código de barras",
                ["Module.CommercialBarcode"] = "Código de barras comercial", ["Module.Name"] = "Nome", ["Module.Description"] = "Descrição", ["Module.Cost"] = "Custo",
                ["Module.SalePrice"] = "Preço de venda", ["Module.MinimumAlert"] = "Alerta mínimo", ["Module.Lots"] = "Lotes", ["Module.Expires"] = "Vence",
                ["Module.Active"] = "Ativo", ["Module.ManageLots"] = "Controla lotes", ["Module.ManageExpiration"] = "Controla validade", ["Module.Entry"] = "Entrada",
                ["Module.RegisterEntry"] = "Registrar entrada", ["Module.PrintLabel"] = "Imprimir etiqueta", ["Module.ProductImage"] = "Imagem do produto", ["Module.SelectImage"] = "Selecionar imagem",
                ["Module.RemoveImage"] = "Remover imagem", ["Module.Edit"] = "Editar", ["Module.CommercialSheet"] = "Ficha comercial", ["Module.GenerateCode"] = "Gerar código",
                ["Module.Enable"] = "Ativar", ["Module.Disable"] = "Desativar", ["Module.Customers"] = "Clientes", ["Module.CustomerData"] = "Dados do cliente",
                ["Module.CustomerList"] = "Lista de clientes", ["Module.PersonalId"] = "CPF", ["Module.Phone"] = "Telefone", ["Module.Email"] = "E-mail", ["Module.Address"] = "Endereço",
                ["Module.CreditLimit"] = "Limite de crédito", ["Module.CreditDays"] = "Dias de crédito", ["Module.SpecialPrices"] = "Preços especiais", ["Module.Suppliers"] = "Fornecedores",
                ["Module.Inventory"] = "Estoque", ["Module.Stock"] = "Estoque", ["Module.CurrentStock"] = "Estoque atual", ["Module.NewStock"] = "Novo estoque", ["Module.Reason"] = "Motivo",
                ["Module.Sales"] = "Vendas", ["Module.Purchases"] = "Compras", ["Module.Date"] = "Data", ["Module.Total"] = "Total", ["Module.Status"] = "Estado",
                ["Module.User"] = "Usuário", ["Module.Actions"] = "Ações", ["Module.Details"] = "Detalhes", ["Module.Amount"] = "Valor", ["Module.Balance"] = "Saldo",
                ["Module.Payment"] = "Pagamento", ["Module.Payments"] = "Pagamentos", ["Module.Collections"] = "Cobranças", ["Module.AccountsReceivable"] = "Contas a receber",
                ["Module.AccountsPayable"] = "Contas a pagar", ["Module.Finance"] = "Finanças", ["Module.Reports"] = "Relatórios", ["Module.Audit"] = "Auditoria",
                ["Module.Configuration"] = "Configuração", ["Module.Security"] = "Segurança", ["Module.Users"] = "Usuários", ["Module.Roles"] = "Funções", ["Module.Permissions"] = "Permissões",
                ["Module.Save"] = "Salvar", ["Module.Refresh"] = "Atualizar", ["Module.Search"] = "Pesquisar", ["Module.Clear"] = "Limpar", ["Module.Delete"] = "Excluir",
                ["Module.New"] = "Novo", ["Module.Cancel"] = "Cancelar", ["Module.Export"] = "Exportar", ["Module.Print"] = "Imprimir"
            },
            ["en"] = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["App.Title"] = "SELNOLIA Enterprise", ["Common.Save"] = "Save", ["Common.SaveConfiguration"] = "Save settings", ["Common.Refresh"] = "Refresh", ["Common.Search"] = "Search",
                ["Common.Clean"] = "Clear", ["Common.Accept"] = "Accept", ["Common.Cancel"] = "Cancel", ["Common.Select"] = "Select", ["Common.RequiredFields"] = "Required fields",
                ["Common.OperationDone"] = "Operation completed", ["Common.Error"] = "Error",
                ["Main.ToggleSidebar"] = "Collapse or expand sidebar", ["Main.ExpandSidebar"] = "Expand sidebar", ["Main.CollapseSidebar"] = "Collapse sidebar",
                ["Main.User"] = "User", ["Main.Logout"] = "Log out", ["Main.MainMenu"] = "MAIN MENU", ["Main.Administration"] = "ADMINISTRATION", ["Main.Company"] = "COMPANY", ["Main.Operations"] = "OPERATIONS",
                ["Main.Dashboard"] = "Dashboard", ["Main.Sales"] = "Sales", ["Main.Quotes"] = "Quotes", ["Main.CounterPresale"] = "Counter presale", ["Main.Purchases"] = "Purchases",
                ["Main.CashRegister"] = "Cash register", ["Main.Inventory"] = "Inventory", ["Main.Kardex"] = "Kardex", ["Main.InventoryAlerts"] = "Inventory alerts",
                ["Main.Finance"] = "Finance", ["Main.Products"] = "Products", ["Main.Customers"] = "Customers", ["Main.Suppliers"] = "Suppliers", ["Main.SecurityCenter"] = "Security center",
                ["Main.CompanySettings"] = "Company", ["Main.Configuration"] = "Settings", ["Main.Backups"] = "Backups", ["Main.Payroll"] = "Payroll",
                ["Main.FiscalCenter"] = "Fiscal center", ["Main.Reports"] = "Reports", ["Main.Audit"] = "Audit", ["Main.PrintA4"] = "Print A4 view", ["Main.Exit"] = "Exit",
                ["Main.Status"] = "SQL Server: Connected  |  Theme: RENTATRO Premium  |  Version 1.0",
                ["Login.Title"] = "SELNOLIA Enterprise - Login", ["Login.Tagline"] = "Complete business ERP for modern companies",
                ["Login.Modules"] = "Inventory • Sales • POS • HR • Payroll • Reports", ["Login.SignIn"] = "Sign in", ["Login.Access"] = "Access SELNOLIA Enterprise",
                ["Login.User"] = "User", ["Login.Password"] = "Password", ["Login.RememberUser"] = "Remember user", ["Login.ForgotUser"] = "Forgot your user?", ["Login.ForgotPassword"] = "Forgot your password?",
                ["Login.SystemStatus"] = "System status", ["Login.SqlConnected"] = "● SQL Server: Connected", ["Login.ServerPending"] = "Server: awaiting authentication", ["Login.ServerLicensePending"] = "License: awaiting server validation", ["Login.VerifyingServer"] = "Verifying server...", ["Login.LicenseActive"] = "● License: Active",
                ["Login.Version"] = "● Version: 1.0.0", ["Login.SeasonalTheme"] = "Seasonal theme", ["Login.SeasonActive"] = "{0} active", ["Login.SeasonOriginalActive"] = "Original style active",
                ["Login.SeasonOriginal"] = "Original", ["Login.SeasonSpring"] = "Spring", ["Login.SeasonSummer"] = "Summer", ["Login.SeasonAutumn"] = "Autumn", ["Login.SeasonWinter"] = "Winter", ["Login.SeasonChristmas"] = "Christmas", ["Login.IndependenceDO"] = "Dominican Independence - February 27", ["Login.LanguageSaveError"] = "Could not save the language. Check your Windows profile permissions and try again.", ["Company.SelectSupportedCountry"] = "Select a supported country before saving. The existing configuration has not been changed.", ["Login.IndependenceUS"] = "US Independence - July 4", ["Login.RequiredMessage"] = "Enter user and password.", ["Login.AccessDenied"] = "Access denied",
                ["Company.Title"] = "Company settings", ["Company.GeneralData"] = "General information", ["Company.Country"] = "Operating country", ["Company.CompanyName"] = "Company name", ["Company.Phone"] = "Phone", ["Company.Email"] = "Email",
                ["Company.Currency"] = "Currency", ["Company.DefaultTax"] = "Default {0} %", ["Company.Address"] = "Address", ["Company.BillingPreferences"] = "Billing and printing preferences",
                ["Company.BillingHelp"] = "This information is used on receipts, PDF invoices, labels and printed documents.", ["Company.ActiveCompany"] = "Active company", ["Company.Logo"] = "Company logo",
                ["Company.LogoPlaceholder"] = "Logo", ["Company.LogoPath"] = "Logo path",
                ["Company.LogoRecommendation"] = "Recommendation: use a horizontal PNG or JPG logo, preferably with a transparent background. The logo will appear on PDF invoices and printed documents when available.",
                ["Company.RequiredName"] = "Enter the company name.", ["Company.Saved"] = "Company information was saved correctly.", ["Company.NotSaved"] = "Company information could not be saved.",
                ["Company.SaveError"] = "Company information could not be saved.", ["Company.SaveAction"] = "Check the entered information and the SQL Server connection.", ["Company.SelectLogoTitle"] = "Select company logo",
                ["Cash.Title"] = "Quick POS", ["Cash.Subtitle"] = "Fast sales for your business", ["Cash.Cashier"] = "Cashier", ["Cash.Register"] = "Register", ["Cash.Status"] = "Status", ["Cash.Open"] = "Open",
                ["Cash.Closed"] = "Closed", ["Cash.NotOpen"] = "Not open", ["Cash.Shift"] = "Shift", ["Cash.Current"] = "Current", ["Cash.Date"] = "Date", ["Cash.Shortcuts"] = "F1 Charge  |  F2 Search  |  F4 Remove  |  F6 Close",
                ["Cash.ScanBarcode"] = "Scan barcode", ["Cash.SearchTooltip"] = "Scan the barcode or type the code/name and press Enter.", ["Cash.Quantity"] = "Quantity", ["Cash.Price"] = "Price", ["Cash.Discount"] = "Discount",
                ["Cash.Customer"] = "Customer", ["Cash.SaleType"] = "Sale type", ["Cash.CashSale"] = "Cash", ["Cash.CreditSale"] = "Credit", ["Cash.FiscalReceipt"] = "Fiscal receipt",
                ["Cash.Initial"] = "Initial", ["Cash.Counted"] = "Counted", ["Cash.CountedTooltip"] = "Cash counted when closing the register. SELNOLIA will compare it with the expected amount.",
                ["Cash.OpenButton"] = "Open", ["Cash.CloseButton"] = "Close", ["Cash.History"] = "History",
                ["Cash.PendingPresales"] = "Presales sent to register", ["Cash.Load"] = "Load", ["Cash.Code"] = "Code", ["Cash.Product"] = "Product", ["Cash.CurrentProduct"] = "Current product",
                ["Cash.NoImage"] = "No image", ["Cash.NoProductSelected"] = "No product selected", ["Cash.ReadyToScan"] = "Register ready to scan.", ["Cash.SaleTotals"] = "Sale totals",
                ["Cash.Subtotal"] = "SUBTOTAL", ["Cash.Total"] = "TOTAL", ["Cash.TotalToPay"] = "TOTAL TO PAY", ["Cash.Payment"] = "Payment:", ["Cash.Received"] = "Received:", ["Cash.Change"] = "Change",
                ["Cash.Charge"] = "Charge", ["Cash.Cancel"] = "Cancel", ["Cash.Print"] = "Print", ["Cash.ProductsCount"] = "{0} products", ["Cash.NoFiscalReceipt"] = "No fiscal receipt",
                ["Cash.AvailableProduct"] = "Product available for sale.", ["Cash.ProductOut"] = "Product out of stock. Selling without available inventory is not allowed.", ["Cash.LowStock"] = "Low stock. Recommended minimum: {0}.",
                ["Dashboard.Title"] = "Sales intelligence", ["Dashboard.Subtitle"] = "SELNOLIA analyzes what sells most, what stays still, and what should be purchased again.", ["Dashboard.Last30Days"] = "Last 30 days",
                ["Dashboard.Update"] = "Update", ["Dashboard.AIAssistant"] = "AI assistant", ["Dashboard.GeneralReview"] = "General review", ["Dashboard.ManagementStatus"] = "Management status",
                ["Dashboard.TodaySales"] = "Today's sales", ["Dashboard.TodayProfit"] = "Estimated profit today", ["Dashboard.CalculatedByCost"] = "calculated by cost", ["Dashboard.CurrentWeek"] = "Current week",
                ["Dashboard.MultiBranch"] = "Multi-branch mode", ["Dashboard.MonthSales"] = "Monthly sales", ["Dashboard.ProductsSold"] = "Products sold", ["Dashboard.AverageTicket"] = "Average ticket",
                ["Dashboard.EstimatedMargin"] = "Estimated margin", ["Dashboard.TopProducts"] = "Top-selling products", ["Dashboard.QuantityIncome"] = "quantity and income",
                ["Dashboard.PurchaseRecommendation"] = "Purchase recommendation", ["Dashboard.Action"] = "Action", ["Dashboard.SleepingProducts"] = "Dormant products",
                ["Dashboard.SalesTrend30"] = "30-day sales trend", ["Dashboard.CategoryRotation"] = "Rotation by category", ["Dashboard.Units"] = "units", ["Dashboard.ExecutiveSummary"] = "Executive summary",
                ["Dashboard.AllBranches"] = "All branches", ["Dashboard.Transactions"] = "{0} transactions", ["Dashboard.PreviousWeek"] = "previous week", ["Dashboard.PreviousMonth"] = "previous month",
                ["Module.ProductData"] = "Product data", ["Module.ProductList"] = "Product list", ["Module.OptionsControl"] = "Options and control", ["Module.MainActions"] = "Main actions", ["Module.InternalCode"] = "Internal SELNOLIA code",
                ["Module.Barcode"] = "Barcode", ["Module.CommercialBarcode"] = "Commercial barcode", ["Module.Name"] = "Name", ["Module.Description"] = "Description", ["Module.Cost"] = "Cost", ["Module.SalePrice"] = "Sale price",
                ["Module.MinimumAlert"] = "Minimum alert", ["Module.Lots"] = "Lots", ["Module.Expires"] = "Expires", ["Module.Active"] = "Active", ["Module.ManageLots"] = "Manages lots", ["Module.ManageExpiration"] = "Manages expiration",
                ["Module.Entry"] = "Entry", ["Module.RegisterEntry"] = "Register entry", ["Module.PrintLabel"] = "Print label", ["Module.ProductImage"] = "Product image", ["Module.SelectImage"] = "Select image",
                ["Module.RemoveImage"] = "Remove image", ["Module.Edit"] = "Edit", ["Module.CommercialSheet"] = "Commercial sheet", ["Module.GenerateCode"] = "Generate code", ["Module.Enable"] = "Enable", ["Module.Disable"] = "Disable",
                ["Module.Customers"] = "Customers", ["Module.CustomerData"] = "Customer data", ["Module.CustomerList"] = "Customer list", ["Module.PersonalId"] = "ID", ["Module.Phone"] = "Phone", ["Module.Email"] = "Email", ["Module.Address"] = "Address",
                ["Module.CreditLimit"] = "Credit limit", ["Module.CreditDays"] = "Credit days", ["Module.SpecialPrices"] = "Special prices", ["Module.Suppliers"] = "Suppliers", ["Module.Inventory"] = "Inventory", ["Module.Stock"] = "Stock",
                ["Module.CurrentStock"] = "Current stock", ["Module.NewStock"] = "New stock", ["Module.Reason"] = "Reason", ["Module.Sales"] = "Sales", ["Module.Purchases"] = "Purchases", ["Module.Date"] = "Date", ["Module.Total"] = "Total",
                ["Module.Status"] = "Status", ["Module.User"] = "User", ["Module.Actions"] = "Actions", ["Module.Details"] = "Details", ["Module.Amount"] = "Amount", ["Module.Balance"] = "Balance", ["Module.Payment"] = "Payment",
                ["Module.Payments"] = "Payments", ["Module.Collections"] = "Collections", ["Module.AccountsReceivable"] = "Accounts receivable", ["Module.AccountsPayable"] = "Accounts payable", ["Module.Finance"] = "Finance",
                ["Module.Reports"] = "Reports", ["Module.Audit"] = "Audit", ["Module.Configuration"] = "Settings", ["Module.Security"] = "Security", ["Module.Users"] = "Users", ["Module.Roles"] = "Roles", ["Module.Permissions"] = "Permissions",
                ["Module.Save"] = "Save", ["Module.Refresh"] = "Refresh", ["Module.Search"] = "Search", ["Module.Clear"] = "Clear", ["Module.Delete"] = "Delete", ["Module.New"] = "New", ["Module.Cancel"] = "Cancel", ["Module.Export"] = "Export", ["Module.Print"] = "Print"
            },
            ["fr"] = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["App.Title"] = "SELNOLIA Enterprise", ["Common.Save"] = "Enregistrer", ["Common.SaveConfiguration"] = "Enregistrer la configuration", ["Common.Refresh"] = "Actualiser", ["Common.Search"] = "Rechercher", ["Common.Clean"] = "Effacer", ["Common.Accept"] = "Accepter", ["Common.Cancel"] = "Annuler", ["Common.Select"] = "Sélectionner", ["Common.RequiredFields"] = "Champs obligatoires", ["Common.OperationDone"] = "Opération effectuée", ["Common.Error"] = "Erreur",
                ["Main.ToggleSidebar"] = "Réduire ou développer le menu latéral", ["Main.ExpandSidebar"] = "Développer le menu latéral", ["Main.CollapseSidebar"] = "Réduire le menu latéral", ["Main.User"] = "Utilisateur", ["Main.Logout"] = "Fermer la session",
                ["Main.MainMenu"] = "MENU PRINCIPAL", ["Main.Administration"] = "ADMINISTRATION", ["Main.Company"] = "ENTREPRISE", ["Main.Operations"] = "OPÉRATIONS", ["Main.Dashboard"] = "Tableau de bord", ["Main.Sales"] = "Ventes",
                ["Main.Quotes"] = "Devis", ["Main.CounterPresale"] = "Prévente comptoir", ["Main.Purchases"] = "Achats", ["Main.CashRegister"] = "Caisse", ["Main.Inventory"] = "Inventaire", ["Main.Kardex"] = "Kardex",
                ["Main.InventoryAlerts"] = "Alertes inventaire", ["Main.Finance"] = "Finances", ["Main.Products"] = "Produits", ["Main.Customers"] = "Clients", ["Main.Suppliers"] = "Fournisseurs",
                ["Main.SecurityCenter"] = "Centre de sécurité", ["Main.CompanySettings"] = "Entreprise", ["Main.Configuration"] = "Configuration", ["Main.Backups"] = "Sauvegardes", ["Main.Payroll"] = "Paie",
                ["Main.FiscalCenter"] = "Centre fiscal", ["Main.Reports"] = "Rapports", ["Main.Audit"] = "Audit", ["Main.PrintA4"] = "Imprimer vue A4", ["Main.Exit"] = "Quitter",
                ["Main.Status"] = "SQL Server : Connecté  |  Thème : RENTATRO Premium  |  Version 1.0", ["Login.Title"] = "SELNOLIA Enterprise - Connexion", ["Login.Tagline"] = "ERP complet pour les entreprises modernes",
                ["Login.Modules"] = "Inventaire • Ventes • Caisse • RH • Paie • Rapports", ["Login.SignIn"] = "Se connecter", ["Login.Access"] = "Accéder à SELNOLIA Enterprise", ["Login.User"] = "Utilisateur", ["Login.Password"] = "Mot de passe",
                ["Login.RememberUser"] = "Se souvenir de l'utilisateur", ["Login.ForgotUser"] = "Utilisateur oublié ?", ["Login.ForgotPassword"] = "Mot de passe oublié ?", ["Login.SystemStatus"] = "État du système",
                ["Login.SqlConnected"] = "● SQL Server : Connecté", ["Login.ServerPending"] = "Serveur : authentification en attente", ["Login.ServerLicensePending"] = "Licence : validation du serveur en attente", ["Login.VerifyingServer"] = "Vérification du serveur...", ["Login.LicenseActive"] = "● Licence : Active", ["Login.Version"] = "● Version : 1.0.0", ["Login.SeasonalTheme"] = "Thème saisonnier", ["Login.SeasonActive"] = "{0} actif", ["Login.SeasonOriginalActive"] = "Style original actif", ["Login.SeasonOriginal"] = "Original", ["Login.SeasonSpring"] = "Printemps", ["Login.SeasonSummer"] = "Été", ["Login.SeasonAutumn"] = "Automne", ["Login.SeasonWinter"] = "Hiver", ["Login.SeasonChristmas"] = "Noël", ["Login.RequiredMessage"] = "Veuillez saisir l'utilisateur et le mot de passe.", ["Login.AccessDenied"] = "Accès refusé",
                ["Company.Title"] = "Configuration de l'entreprise", ["Company.GeneralData"] = "Données générales", ["Company.Country"] = "Pays d'opération", ["Company.CompanyName"] = "Nom de l'entreprise",
                ["Company.Phone"] = "Téléphone", ["Company.Email"] = "E-mail", ["Company.Currency"] = "Devise", ["Company.DefaultTax"] = "{0} % par défaut", ["Company.Address"] = "Adresse",
                ["Company.BillingPreferences"] = "Préférences de facturation et d'impression", ["Company.BillingHelp"] = "Ces données sont utilisées sur les tickets, factures PDF, étiquettes et documents imprimés.",
                ["Company.ActiveCompany"] = "Entreprise active", ["Company.Logo"] = "Logo de l'entreprise", ["Company.LogoPlaceholder"] = "Logo", ["Company.LogoPath"] = "Chemin du logo",
                ["Company.LogoRecommendation"] = "Recommandation : utilisez un logo PNG ou JPG horizontal, de préférence avec un fond transparent. Le logo apparaîtra sur les factures PDF et les documents imprimés lorsqu'il sera disponible.",
                ["Company.RequiredName"] = "Veuillez saisir le nom de l'entreprise.", ["Company.Saved"] = "Les informations de l'entreprise ont été enregistrées correctement.", ["Company.NotSaved"] = "Impossible d'enregistrer les informations de l'entreprise.",
                ["Company.SaveError"] = "Impossible d'enregistrer les informations de l'entreprise.", ["Company.SaveAction"] = "Vérifiez les données saisies et la connexion à SQL Server.", ["Company.SelectLogoTitle"] = "Sélectionner le logo de l'entreprise",
                ["Cash.Title"] = "Caisse rapide", ["Cash.Subtitle"] = "Ventes rapides pour votre entreprise", ["Cash.Cashier"] = "Caissier", ["Cash.Register"] = "Caisse", ["Cash.Status"] = "État", ["Cash.Open"] = "Ouverte",
                ["Cash.Closed"] = "Fermée", ["Cash.NotOpen"] = "Non ouverte", ["Cash.Shift"] = "Tour", ["Cash.Current"] = "Actuel", ["Cash.Date"] = "Date", ["Cash.Shortcuts"] = "F1 Encaisser  |  F2 Rechercher  |  F4 Supprimer  |  F6 Fermer",
                ["Cash.ScanBarcode"] = "Scanner le code-barres", ["Cash.SearchTooltip"] = "Scannez le code-barres ou saisissez le code/nom et appuyez sur Entrée.", ["Cash.Quantity"] = "Quantité", ["Cash.Price"] = "Prix",
                ["Cash.Discount"] = "Remise", ["Cash.Customer"] = "Client", ["Cash.SaleType"] = "Type de vente", ["Cash.CashSale"] = "Comptant", ["Cash.CreditSale"] = "Crédit", ["Cash.FiscalReceipt"] = "Document fiscal",
                ["Cash.Initial"] = "Initial", ["Cash.Counted"] = "Compté", ["Cash.CountedTooltip"] = "Espèces comptées à la fermeture de caisse. SELNOLIA les comparera au montant attendu.", ["Cash.OpenButton"] = "Ouvrir", ["Cash.CloseButton"] = "Fermer",
                ["Cash.History"] = "Historique", ["Cash.PendingPresales"] = "Préventes envoyées à la caisse", ["Cash.Load"] = "Charger", ["Cash.Code"] = "Code", ["Cash.Product"] = "Produit", ["Cash.CurrentProduct"] = "Produit actuel",
                ["Cash.NoImage"] = "Sans image", ["Cash.NoProductSelected"] = "Aucun produit sélectionné", ["Cash.ReadyToScan"] = "Caisse prête à scanner.", ["Cash.SaleTotals"] = "Totaux de la vente",
                ["Cash.Subtotal"] = "SOUS-TOTAL", ["Cash.Total"] = "TOTAL", ["Cash.TotalToPay"] = "TOTAL À PAYER", ["Cash.Payment"] = "Paiement :", ["Cash.Received"] = "Reçu :", ["Cash.Change"] = "Monnaie",
                ["Cash.Charge"] = "Encaisser", ["Cash.Cancel"] = "Annuler", ["Cash.Print"] = "Imprimer", ["Cash.ProductsCount"] = "{0} produits", ["Cash.NoFiscalReceipt"] = "Sans document fiscal",
                ["Cash.AvailableProduct"] = "Produit disponible à la vente.", ["Cash.ProductOut"] = "Produit en rupture de stock. La vente sans stock disponible n'est pas autorisée.", ["Cash.LowStock"] = "Stock bas. Minimum recommandé : {0}.",
                ["Dashboard.Title"] = "Intelligence des ventes", ["Dashboard.Subtitle"] = "SELNOLIA analyse ce qui se vend le plus, ce qui reste immobile et ce qu'il convient d'acheter à nouveau.",
                ["Dashboard.Last30Days"] = "30 derniers jours", ["Dashboard.Update"] = "Actualiser", ["Dashboard.AIAssistant"] = "Assistant IA", ["Dashboard.GeneralReview"] = "Révision générale",
                ["Dashboard.ManagementStatus"] = "État de gestion", ["Dashboard.TodaySales"] = "Ventes du jour", ["Dashboard.TodayProfit"] = "Bénéfice estimé du jour",
                ["Dashboard.CalculatedByCost"] = "calculé par coût", ["Dashboard.CurrentWeek"] = "Semaine actuelle", ["Dashboard.MultiBranch"] = "Mode multi-succursales",
                ["Dashboard.MonthSales"] = "Ventes du mois", ["Dashboard.ProductsSold"] = "Produits vendus", ["Dashboard.AverageTicket"] = "Ticket moyen",
                ["Dashboard.EstimatedMargin"] = "Marge estimée", ["Dashboard.TopProducts"] = "Produits les plus vendus", ["Dashboard.QuantityIncome"] = "quantité et revenus",
                ["Dashboard.PurchaseRecommendation"] = "Recommandation d'achat", ["Dashboard.Action"] = "Action", ["Dashboard.SleepingProducts"] = "Produits dormants",
                ["Dashboard.SalesTrend30"] = "Tendance des ventes sur 30 jours", ["Dashboard.CategoryRotation"] = "Rotation par catégorie", ["Dashboard.Units"] = "unités",
                ["Dashboard.ExecutiveSummary"] = "Résumé exécutif", ["Dashboard.AllBranches"] = "Toutes les succursales", ["Dashboard.Transactions"] = "{0} transactions",
                ["Dashboard.PreviousWeek"] = "semaine précédente", ["Dashboard.PreviousMonth"] = "mois précédent",
                ["Module.ProductData"] = "Données du produit", ["Module.ProductList"] = "Liste des produits", ["Module.OptionsControl"] = "Options et contrôle",
                ["Module.MainActions"] = "Actions principales", ["Module.InternalCode"] = "Code interne SELNOLIA", ["Module.Barcode"] = "Code-barres",
                ["Module.CommercialBarcode"] = "Code-barres commercial", ["Module.Name"] = "Nom", ["Module.Description"] = "Description", ["Module.Cost"] = "Coût",
                ["Module.SalePrice"] = "Prix de vente", ["Module.MinimumAlert"] = "Alerte minimale", ["Module.Lots"] = "Lots", ["Module.Expires"] = "Expiration",
                ["Module.Active"] = "Actif", ["Module.ManageLots"] = "Gère les lots", ["Module.ManageExpiration"] = "Gère l'expiration", ["Module.Entry"] = "Entrée",
                ["Module.RegisterEntry"] = "Enregistrer l'entrée", ["Module.PrintLabel"] = "Imprimer l'étiquette", ["Module.ProductImage"] = "Image du produit", ["Module.SelectImage"] = "Sélectionner l'image",
                ["Module.RemoveImage"] = "Retirer l'image", ["Module.Edit"] = "Modifier", ["Module.CommercialSheet"] = "Fiche commerciale", ["Module.GenerateCode"] = "Générer le code",
                ["Module.Enable"] = "Activer", ["Module.Disable"] = "Désactiver", ["Module.Customers"] = "Clients", ["Module.CustomerData"] = "Données du client",
                ["Module.CustomerList"] = "Liste des clients", ["Module.PersonalId"] = "CIN", ["Module.Phone"] = "Téléphone", ["Module.Email"] = "E-mail", ["Module.Address"] = "Adresse",
                ["Module.CreditLimit"] = "Limite de crédit", ["Module.CreditDays"] = "Jours de crédit", ["Module.SpecialPrices"] = "Prix spéciaux", ["Module.Suppliers"] = "Fournisseurs",
                ["Module.Inventory"] = "Inventaire", ["Module.Stock"] = "Stock", ["Module.CurrentStock"] = "Stock actuel", ["Module.NewStock"] = "Nouveau stock", ["Module.Reason"] = "Motif",
                ["Module.Sales"] = "Ventes", ["Module.Purchases"] = "Achats", ["Module.Date"] = "Date", ["Module.Total"] = "Total", ["Module.Status"] = "État",
                ["Module.User"] = "Utilisateur", ["Module.Actions"] = "Actions", ["Module.Details"] = "Détails", ["Module.Amount"] = "Montant", ["Module.Balance"] = "Solde",
                ["Module.Payment"] = "Paiement", ["Module.Payments"] = "Paiements", ["Module.Collections"] = "Encaissements", ["Module.AccountsReceivable"] = "Comptes à recevoir",
                ["Module.AccountsPayable"] = "Comptes à payer", ["Module.Finance"] = "Finances", ["Module.Reports"] = "Rapports", ["Module.Audit"] = "Audit",
                ["Module.Configuration"] = "Configuration", ["Module.Security"] = "Sécurité", ["Module.Users"] = "Utilisateurs", ["Module.Roles"] = "Rôles", ["Module.Permissions"] = "Autorisations",
                ["Module.Save"] = "Enregistrer", ["Module.Refresh"] = "Actualiser", ["Module.Search"] = "Rechercher", ["Module.Clear"] = "Effacer", ["Module.Delete"] = "Supprimer",
                ["Module.New"] = "Nouveau", ["Module.Cancel"] = "Annuler", ["Module.Export"] = "Exporter", ["Module.Print"] = "Imprimer"
            }
        };

    /// <summary>
    /// A single preference store shared by all instances, rooted at a Preferences folder under the
    /// current user's local application data directory. SetInterfaceLanguage writes through it and
    /// CurrentLanguageCode reads from it, so a saved choice affects every instance that has no
    /// override.
    /// </summary>
    private static readonly InterfaceLanguagePreference LanguagePreference = new(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RENTATRO", "SELNOLIA Enterprise", "Preferences"));

    /// <summary>
    /// Queried each time CurrentLanguageCode falls back to the regional profile, and by
    /// ApplyCurrentCulture for the formatting culture.
    /// </summary>
    private readonly RegionalProfileService _regionalProfileService = new();
    /// <summary>
    /// When non-null, this wins over both the saved preference and the regional profile for this
    /// instance. The constructor has already checked it against
    /// InterfaceLanguagePreference.IsSupported.
    /// </summary>
    private readonly string? _languageOverride;

    /// <summary>
    /// With no override, the instance follows the saved preference and then the regional profile.
    /// </summary>
    public LocalizationService() : this(null) { }
    /// <summary>
    /// Passing null means "no override". A non-null code is rejected up front if it is not
    /// supported, so T and CultureInfo.GetCultureInfo never see it.
    /// </summary>
    public LocalizationService(string? languageOverride)
    {
        // The check runs before the assignment, so a rejected code never reaches the field and
        // construction fails with ArgumentException.
        if (languageOverride is not null && !InterfaceLanguagePreference.IsSupported(languageOverride))
            throw new ArgumentException("Unsupported interface language.", nameof(languageOverride));
        _languageOverride = languageOverride;
    }

    /// <summary>
    /// Persists the choice through the shared preference store; the new value takes effect wherever
    /// CurrentLanguageCode is read afterwards. Text already placed in controls is not changed until
    /// T or ApplyTo runs again, and the thread UI culture changes only on the next
    /// ApplyCurrentCulture call.
    /// </summary>
    public void SetInterfaceLanguage(string language) => LanguagePreference.Save(language);

    /// <summary>
    /// Recomputed on every read, with no caching. Example: with no override and no saved
    /// preference, a regional culture name "en-US" gives "en", and "pt-BR" gives "es", because
    /// NormalizeLanguage only recognises English. Portuguese or French can therefore only come from
    /// the override or the saved preference.
    /// </summary>
    public string CurrentLanguageCode => _languageOverride ?? LanguagePreference.SelectedLanguage ?? NormalizeLanguage(_regionalProfileService.ObtenerPerfilActual().CultureName);

    /// <summary>
    /// Sets formatting cultures from the regional profile and UI cultures from CurrentLanguageCode,
    /// then once per process gives WPF elements a default Language matching the regional culture.
    /// For example, regional "es-DO" with interface "en" formats dates and numbers the Dominican
    /// way while resources resolve in English.
    /// </summary>
    public void ApplyCurrentCulture()
    {
        // The regional culture governs formatting: CultureInfo.CurrentCulture, which Format uses,
        // and the framework Language set below.
        var regionalCulture = RegionalProfileService.TryGetCulture(_regionalProfileService.ObtenerPerfilActual().CultureName);
        // The process-wide default reaches threads created later, and threads whose culture was
        // never set explicitly.
        CultureInfo.DefaultThreadCurrentCulture = regionalCulture;
        // The language code ("es", "pt", "en" or "fr") becomes a neutral culture used only as the
        // UI culture.
        var languageCulture = CultureInfo.GetCultureInfo(CurrentLanguageCode);
        CultureInfo.DefaultThreadCurrentUICulture = languageCulture;
        // The calling thread is also set directly, so it picks up the change even if its culture
        // had already been assigned.
        Thread.CurrentThread.CurrentCulture = regionalCulture;
        Thread.CurrentThread.CurrentUICulture = languageCulture;

        // The lock and flag make the override run at most once. Later calls still refresh the
        // thread cultures above, but the framework default keeps the regional culture from the
        // first call.
        lock (FrameworkLanguageLock)
        {
            // Returning early prevents a second OverrideMetadata on FrameworkElement, which WPF
            // would reject with an exception.
            if (_frameworkLanguageMetadataApplied) return;
            // Apply culture formatting without overriding element-level Language assignments.
            FrameworkElement.LanguageProperty.OverrideMetadata(
                typeof(FrameworkElement),
                new FrameworkPropertyMetadata(XmlLanguage.GetLanguage(regionalCulture.IetfLanguageTag)));
            // Set only after OverrideMetadata returns. If the override throws, the flag stays
            // false and a later call tries again.
            _frameworkLanguageMetadataApplied = true;
        }
    }

    /// <summary>
    /// Resolves a key in four steps, using the first that succeeds: the operational catalog for the
    /// active language, the active language's table, the Spanish table, and finally the key itself.
    /// Example: in "pt", T("Login.IndependenceUS") misses the Portuguese table and returns the
    /// Spanish text, while T("Foo.Bar") returns "Foo.Bar" unchanged.
    /// </summary>
    public string T(string key)
    {
        // Read once, so all lookups in this call use the same code even if the preference changes
        // meanwhile.
        var culture = CurrentLanguageCode;
        // The operational catalog is checked first, so its entries take precedence over the tables
        // in this class for the same key and culture.
        if (OperationalUiTextCatalog.TryGet(key, culture, out var operational)) return operational;
        // The outer lookup can miss only for a code that has no table. The inner lookup misses for
        // keys absent from that language.
        if (Dictionaries.TryGetValue(culture, out var current) && current.TryGetValue(key, out var value)) return value;
        // Spanish acts as the fallback for every language, including when the active language is
        // Spanish and the key is simply unknown.
        if (Dictionaries["es"].TryGetValue(key, out var fallback)) return fallback;
        // Returning the key instead of throwing shows a missing translation as its raw dotted key.
        return key;
    }

    /// <summary>
    /// The template comes from T in the UI language, but the arguments are formatted with the
    /// current (regional) culture. Example: in "en", Format("Cash.LowStock", 5) gives "Low stock.
    /// Recommended minimum: 5." and decimal arguments use the regional separators. string.Format
    /// throws FormatException if the template references more arguments than are passed.
    /// </summary>
    public string Format(string key, params object[] args) =>
        string.Format(CultureInfo.CurrentCulture, T(key), args);

    /// <summary>
    /// Starts a fresh visited set for each call, so repeated calls on the same tree process every
    /// element again.
    /// </summary>
    public void ApplyTo(DependencyObject root) => ApplyTo(root, new HashSet<DependencyObject>());

    /// <summary>
    /// A depth-first walk that handles each dependency object at most once, even though the visual
    /// and logical enumerations below can report the same child twice. Recursion depth equals the
    /// depth of the tree.
    /// </summary>
    private void ApplyTo(DependencyObject root, HashSet<DependencyObject> visited)
    {
        // Visual and logical trees overlap; visit each dependency object once.
        if (!visited.Add(root)) return;

        // The element itself is translated before its children are visited.
        ApplyToElement(root);

        // DataGrid columns are handled in ApplyToElement; its generated content is not walked.
        if (root is DataGrid) return;

        // Children come from EnumerateChildren in visual-then-logical order. Objects already
        // visited are skipped at the top of the recursive call.
        foreach (var child in EnumerateChildren(root))
            ApplyTo(child, visited);
    }

    /// <summary>
    /// Tries UiText.Apply first; a true result skips all literal handling for the element.
    /// Otherwise, TextBlock text, ContentControl content, HeaderedContentControl headers and
    /// tooltips that currently hold strings are reverse-translated through TranslateLiteral.
    /// Properties with a data binding are left alone, because setting a local value would replace
    /// the binding.
    /// </summary>
    private void ApplyToElement(DependencyObject element)
    {
        // This early return also skips the DataGrid column pass below, so a grid that UiText
        // handles gets none of its column headers translated here.
        if (UiText.Apply(element, this)) return;
        // Only unbound Text is touched. A null Text comes back from TranslateLiteral as an empty
        // string.
        if (element is TextBlock textBlock && !BindingOperations.IsDataBound(textBlock, TextBlock.TextProperty))
            textBlock.Text = TranslateLiteral(textBlock.Text);
        // Only string content is translated, which covers buttons, labels and similar controls.
        // Content holding an element is skipped here and reached by the tree walk instead.
        if (element is ContentControl content && content.Content is string s && !BindingOperations.IsDataBound(content, ContentControl.ContentProperty))
            content.Content = TranslateLiteral(s);
        // HeaderedContentControl also derives from ContentControl, so controls such as GroupBox or
        // Expander get both their string content and their string header translated.
        if (element is HeaderedContentControl headered && headered.Header is string header && !BindingOperations.IsDataBound(headered, HeaderedContentControl.HeaderProperty))
            headered.Header = TranslateLiteral(header);
        // The tooltip is replaced whenever it holds a string, with no data-binding check, unlike
        // the properties above.
        if (element is FrameworkElement fe && fe.ToolTip is string tooltip)
            fe.ToolTip = TranslateLiteral(tooltip);
        // Grid columns are not in the visual or logical tree that the walk visits, so their
        // headers are translated here. ApplyTo then stops at the grid itself.
        if (element is DataGrid grid)
            foreach (var column in grid.Columns)
            {
                // As with elements, a column that UiText handles is skipped entirely.
                if (UiText.Apply(column, this)) continue;
                // Only string headers without a binding are translated. Headers made of elements
                // or templates are left as they are.
                if (column.Header is string headerText && !BindingOperations.IsDataBound(column, DataGridColumn.HeaderProperty))
                    column.Header = TranslateLiteral(headerText);
            }
    }

    /// <summary>
    /// Reverse lookup: finds the key whose Spanish value equals the trimmed text, ignoring case,
    /// and returns T for that key in the active language. Example: in "en", a button reading
    /// "Guardar" matches Common.Save or Module.Save; both give "Save". Text with no Spanish match,
    /// such as "Precio final", comes back unchanged.
    /// </summary>
    private string TranslateLiteral(string? value)
    {
        // When the active language is Spanish the literal is already correct, so the table scan is
        // skipped. Null or whitespace input returns as is, with null becoming an empty string.
        if (string.IsNullOrWhiteSpace(value) || CurrentLanguageCode.Equals("es", StringComparison.OrdinalIgnoreCase)) return value ?? "";
        // Trimming only affects matching. When a match is found the result is the translation, so
        // any surrounding whitespace in the original is dropped: "  Buscar  " becomes "Search".
        var normalized = value.Trim();
        // A linear scan over all Spanish entries for each literal. When several keys share one
        // Spanish text, such as "Contado" under Cash.CashSale and Cash.Counted, the first matching
        // pair in the dictionary's enumeration decides which translation is used. If nothing
        // matches, FirstOrDefault returns a default pair with a null Key.
        var key = Dictionaries["es"].FirstOrDefault(x => x.Value.Equals(normalized, StringComparison.OrdinalIgnoreCase)).Key;
        // A null Key from a failed match makes IsNullOrWhiteSpace true, so the original untrimmed
        // text is returned.
        return string.IsNullOrWhiteSpace(key) ? value : T(key);
    }

    /// <summary>
    /// Yields visual children first, then logical children that are dependency objects. An object
    /// can appear in both lists; the visited set in ApplyTo removes the duplicates.
    /// </summary>
    private static IEnumerable<DependencyObject> EnumerateChildren(DependencyObject root)
    {
        // Stays zero when the object has no visual children or is not a visual at all, so the loop
        // below does nothing.
        int visualChildren = 0;
        // VisualTreeHelper throws InvalidOperationException for objects that are not Visual or
        // Visual3D. Catching it lets such objects, for example content elements, still be walked
        // through the logical tree. Before templates are applied the visual count is zero and only
        // logical children are found.
        try { visualChildren = VisualTreeHelper.GetChildrenCount(root); }
        catch (InvalidOperationException) { }
        // Each index is fetched on its own, so a failure for one child does not stop the others
        // from being returned.
        for (int i = 0; i < visualChildren; i++)
        {
            // Starts null so that a failed GetChild leaves nothing to yield.
            DependencyObject? child = null;
            // Same guard as for the count: an exception here is swallowed and that index is
            // skipped.
            try { child = VisualTreeHelper.GetChild(root, i); }
            catch (InvalidOperationException) { }
            // A null child, whether from the catch or returned directly, is never passed on to the
            // recursive walk.
            if (child != null) yield return child;
        }

        // Logical children can include plain objects such as strings from Content, so only
        // dependency objects are yielded.
        foreach (var child in LogicalTreeHelper.GetChildren(root))
            if (child is DependencyObject dependency) yield return dependency;
    }

    /// <summary>
    /// Reduces a regional culture name to an interface language code. Only "en" and names starting
    /// with "en-" map to English; everything else, including null, blank, "pt-BR", "fr-FR" or
    /// "english", maps to "es".
    /// </summary>
    private static string NormalizeLanguage(string? cultureName)
    {
        // A missing or blank culture name defaults to Spanish before any string work, so Trim is
        // never called on null.
        if (string.IsNullOrWhiteSpace(cultureName)) return "es";
        // Lower-casing and trimming make " EN-us " compare as "en-us".
        var value = cultureName.Trim().ToLowerInvariant();
        // The hyphen check stops names that merely start with the letters "en", such as "english",
        // from counting as English.
        if (value == "en" || value.StartsWith("en-", StringComparison.Ordinal)) return "en";
        // Spanish is the catch-all, matching the Spanish fallback used by T.
        return "es";
    }
}
