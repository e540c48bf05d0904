/*
 * A WPF page that shows a summary report per module for a date range, exports it to Excel or PDF,
 * and prints it as an A4 sheet or an 88 mm ticket. GenerarReporte reads the two date pickers,
 * validates them and sets DgReportes.ItemsSource, and the grid's ItemsSource is the state the page
 * shares. The export and print handlers read that ItemsSource back instead of querying again, so
 * they output whatever the last successful generation produced. The preset buttons set both
 * pickers and then regenerate. Two other buttons open modal windows owned by the host window.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Controls;
using Microsoft.Win32;
using SELNOLIA.Desktop.Models;
using SELNOLIA.Desktop.Services;
using SELNOLIA.Desktop.Views;

namespace SELNOLIA.Desktop.Pages
{
    public partial class ReportesPage : Page
    {
        /// <summary>
        /// The services are created per page instance as field initializers, so they exist before
        /// the constructor calls GenerarReporte.
        /// </summary>
        private readonly ReporteService _reporteService = new ReporteService();
        private readonly ExcelExportService _excelExportService = new ExcelExportService();
        private readonly PdfExportService _pdfExportService = new PdfExportService();
        private readonly CompanyService _companyService = new CompanyService();
        private readonly RegionalProfileService _regionalProfileService = new RegionalProfileService();

        public ReportesPage()
        {
            InitializeComponent();

            // Both pickers are set before the first GenerarReporte call, so its HasValue guard
            // passes and the page opens with today's summary.
            DpDesde.SelectedDate = DateTime.Today;
            DpHasta.SelectedDate = DateTime.Today;

            GenerarReporte();
        }

        private void GenerarReporte()
        {
            // If either picker is empty, the method returns without a message and the grid keeps
            // its previous data.
            if (!DpDesde.SelectedDate.HasValue || !DpHasta.SelectedDate.HasValue)
            {
                return;
            }

            // .Date strips any time part, so the comparison and the query both work on whole days.
            DateTime desde = DpDesde.SelectedDate.Value.Date;
            DateTime hasta = DpHasta.SelectedDate.Value.Date;

            // Equal dates pass this check, so a single-day range such as today..today is valid.
            if (desde > hasta)
            {
                SelnoliaMessageBox.Show(
                    "Rango de fechas inválido",
                    "La fecha Desde no puede ser mayor que la fecha Hasta.",
                    SelnoliaMessageType.Warning,
                    Window.GetWindow(this));
                return;
            }

            // This assignment is the only place the grid gets data, and the export and print
            // handlers depend on it holding a sequence of ReporteResumenModel.
            DgReportes.ItemsSource = _reporteService.ObtenerResumenGeneral(desde, hasta);
        }

        private void BtnGenerar_Click(object sender, RoutedEventArgs e)
        {
            // The generation runs through SafeActionService.Ejecutar with a module title, failure
            // message, hint and owner window, unlike the preset buttons below, which call
            // GenerarReporte directly.
            SafeActionService.Ejecutar(
                () => GenerarReporte(),
                "Reportes",
                "No fue posible generar el reporte.",
                "Verifique el rango de fechas.",
                Window.GetWindow(this));
        }

        private void BtnRefrescar_Click(object sender, RoutedEventArgs e)
        {
            // This does the same work as BtnHoy_Click but runs inside SafeActionService.Ejecutar.
            SafeActionService.Ejecutar(() =>
            {
                DpDesde.SelectedDate = DateTime.Today;
                DpHasta.SelectedDate = DateTime.Today;
                GenerarReporte();
            }, "Reportes", "No fue posible refrescar el reporte.", "Intente nuevamente.", Window.GetWindow(this));
        }

        private void BtnHoy_Click(object sender, RoutedEventArgs e)
        {
            DpDesde.SelectedDate = DateTime.Today;
            DpHasta.SelectedDate = DateTime.Today;
            GenerarReporte();
        }

        private void BtnSemana_Click(object sender, RoutedEventArgs e)
        {
            DateTime today = DateTime.Today;
            // Counts the days back to Monday, with Monday as the week start. For Sunday (0):
            // (0-1+7)%7 = 6, so the range starts six days earlier. For Wednesday (3): 2. For
            // Monday: 0.
            int diff = ((int)today.DayOfWeek - (int)DayOfWeek.Monday + 7) % 7;

            DpDesde.SelectedDate = today.AddDays(-diff);
            DpHasta.SelectedDate = today;
            GenerarReporte();
        }

        private void BtnMes_Click(object sender, RoutedEventArgs e)
        {
            DateTime today = DateTime.Today;

            // The range runs from the first day of the current month through today.
            DpDesde.SelectedDate = new DateTime(today.Year, today.Month, 1);
            DpHasta.SelectedDate = today;
            GenerarReporte();
        }

        private void BtnExportarExcel_Click(object sender, RoutedEventArgs e)
        {
            SafeActionService.Ejecutar(() =>
            {
                // The pattern fails when ItemsSource is null or of another type. An empty sequence
                // passes and is exported as an empty report.
                if (DgReportes.ItemsSource is not IEnumerable<ReporteResumenModel> datos)
                {
                    SelnoliaMessageBox.Show("Sin datos", "No hay datos para exportar.", SelnoliaMessageType.Warning, Window.GetWindow(this));
                    return;
                }

                // The suggested file name carries a timestamp to the minute, so two exports in the
                // same minute suggest the same name.
                var dialog = new SaveFileDialog
                {
                    Filter = "Excel (*.xlsx)|*.xlsx",
                    FileName = $"Reporte_SELNOLIA_{DateTime.Now:yyyyMMdd_HHmm}.xlsx"
                };

                // ShowDialog returns bool?, and comparing with != true treats both false and null
                // as a cancel.
                if (dialog.ShowDialog() != true)
                {
                    return;
                }

                // ToList takes a snapshot of the grid's sequence before handing it to the
                // exporter.
                _excelExportService.ExportarResumenReportes(datos.ToList(), dialog.FileName);

                // The success message is shown only after ExportarResumenReportes returns.
                // Anything it throws goes to SafeActionService.Ejecutar together with the
                // write-permission hint.
                SelnoliaMessageBox.Show("Operación realizada", "El reporte fue exportado correctamente.", SelnoliaMessageType.Success, Window.GetWindow(this));
            }, "Reportes", "No fue posible exportar el reporte.", "Verifique permisos de escritura o cierre el archivo si está abierto.", Window.GetWindow(this));
        }

        private void BtnExportarPdf_Click(object sender, RoutedEventArgs e)
        {
            SafeActionService.Ejecutar(() =>
            {
                // Same guard, dialog and snapshot flow as the Excel export, but with a PDF filter
                // and exporter.
                if (DgReportes.ItemsSource is not IEnumerable<ReporteResumenModel> datos)
                {
                    SelnoliaMessageBox.Show("Sin datos", "No hay datos para exportar.", SelnoliaMessageType.Warning, Window.GetWindow(this));
                    return;
                }

                var dialog = new SaveFileDialog
                {
                    Filter = "PDF (*.pdf)|*.pdf",
                    FileName = $"Reporte_SELNOLIA_{DateTime.Now:yyyyMMdd_HHmm}.pdf"
                };

                if (dialog.ShowDialog() != true)
                {
                    return;
                }

                _pdfExportService.ExportarResumenReportes(datos.ToList(), dialog.FileName);

                SelnoliaMessageBox.Show("Operación realizada", "El reporte PDF fue generado correctamente.", SelnoliaMessageType.Success, Window.GetWindow(this));
            }, "Reportes", "No fue posible exportar el PDF.", "Verifique permisos de escritura o cierre el archivo si está abierto.", Window.GetWindow(this));
        }

        private void BtnFlujoOperativo_Click(object sender, RoutedEventArgs e)
        {
            // Owner is set before ShowDialog, so the window opens modal over the host window.
            var window = new OperationalFlowDiagnosticWindow
            {
                Owner = Window.GetWindow(this)
            };

            window.ShowDialog();
        }


        private void BtnReporteVencidos_Click(object sender, RoutedEventArgs e)
        {
            var window = new ExpiredInventoryReportWindow
            {
                Owner = Window.GetWindow(this)
            };

            window.ShowDialog();
        }


        private void BtnImprimirA4_Click(object sender, RoutedEventArgs e)
        {
            // Unlike the exports, printing returns with no message when there is no data, and it
            // does not run inside SafeActionService.Ejecutar.
            if (DgReportes.ItemsSource is not IEnumerable<ReporteResumenModel> items)
            {
                return;
            }

            var datos = items.ToList();
            CompanyModel empresa = _companyService.ObtenerEmpresaPrincipal();
            RegionalProfileModel perfil = _regionalProfileService.ObtenerPerfilActual();

            // 793.7 x 1122.5 device-independent units is A4 at 96 units per inch: 210/25.4*96 ≈
            // 793.7 and 297/25.4*96 ≈ 1122.5. An infinite ColumnWidth keeps FlowDocument from
            // splitting the page into several columns.
            var document = new FlowDocument
            {
                PageWidth = 793.7,
                PageHeight = 1122.5,
                PagePadding = new Thickness(45),
                ColumnWidth = double.PositiveInfinity,
                FontFamily = new FontFamily("Segoe UI"),
                FontSize = 11
            };

            // The company header goes in first, so it sits above the title and the table.
            AddCompanyHeaderA4(document, empresa, perfil);

            document.Blocks.Add(new Paragraph(new Run("Reporte General"))
            {
                FontSize = 20,
                FontWeight = FontWeights.Bold,
                TextAlignment = TextAlignment.Center,
                Margin = new Thickness(0, 12, 0, 16)
            });

            var table = new Table
            {
                CellSpacing = 0
            };

            // The five widths add up to 690, which fits the 703.7 left after 45 units of padding
            // on each side.
            table.Columns.Add(new TableColumn { Width = new GridLength(210) });
            table.Columns.Add(new TableColumn { Width = new GridLength(95) });
            table.Columns.Add(new TableColumn { Width = new GridLength(135) });
            table.Columns.Add(new TableColumn { Width = new GridLength(125) });
            table.Columns.Add(new TableColumn { Width = new GridLength(125) });

            var group = new TableRowGroup();
            table.RowGroups.Add(group);

            // The header row comes first, and each call's value order must match the five columns
            // defined above.
            AddReportRow(group, true, "Módulo", "Cantidad", "Total", "Desde", "Hasta");

            foreach (var item in datos)
            {
                // Totals use the regional currency format, but dates always use the fixed
                // dd/MM/yyyy pattern whatever the profile says.
                AddReportRow(group, false,
                    item.Modulo,
                    item.Cantidad.ToString(),
                    RegionalProfileService.FormatearMoneda(item.Total, perfil),
                    item.FechaDesde.ToString("dd/MM/yyyy"),
                    item.FechaHasta.ToString("dd/MM/yyyy"));
            }

            document.Blocks.Add(table);

            var printDialog = new PrintDialog();
            // Here the document is built before the dialog opens, so it is built even when the
            // user cancels. The ticket handler asks first.
            if (printDialog.ShowDialog() == true)
            {
                // FlowDocument exposes its paginator only through the IDocumentPaginatorSource
                // interface, so the cast is needed for PrintDocument.
                printDialog.PrintDocument(((IDocumentPaginatorSource)document).DocumentPaginator, "Reporte A4 SELNOLIA Enterprise");
            }
        }

        private void BtnImprimirTicket88_Click(object sender, RoutedEventArgs e)
        {
            if (DgReportes.ItemsSource is not IEnumerable<ReporteResumenModel> items)
            {
                return;
            }

            var datos = items.ToList();
            CompanyModel empresa = _companyService.ObtenerEmpresaPrincipal();
            RegionalProfileModel perfil = _regionalProfileService.ObtenerPerfilActual();

            var printDialog = new PrintDialog();
            // The dialog is shown before the document is built, so a cancel returns without doing
            // any layout work.
            if (printDialog.ShowDialog() != true)
            {
                return;
            }

            // 88 mm converts to 88*96/25.4 ≈ 332.6 units. ColumnWidth is set to the same value to
            // keep a single column. No PageHeight is set.
            var document = new FlowDocument
            {
                PageWidth = 88 * 96 / 25.4,
                ColumnWidth = 88 * 96 / 25.4,
                PagePadding = new Thickness(9),
                FontFamily = new FontFamily("Consolas"),
                FontSize = 9
            };

            // If there is no company, or its name is null, the default brand name is printed
            // instead.
            AddTicketCentered(document, empresa?.Nombre ?? "SELNOLIA Enterprise", 13, FontWeights.Bold);

            // The null-conditional check also ensures that empresa is non-null before empresa.RNC
            // is read on the next line.
            if (!string.IsNullOrWhiteSpace(empresa?.RNC))
            {
                AddTicketCentered(document, perfil.BusinessTaxIdName + ": " + empresa.RNC, 8, FontWeights.Normal);
            }

            if (!string.IsNullOrWhiteSpace(empresa?.Telefono))
            {
                AddTicketCentered(document, empresa.Telefono, 8, FontWeights.Normal);
            }

            // A line of 42 dashes is the separator used throughout the ticket.
            AddTicketCentered(document, new string('-', 42), 8, FontWeights.Normal);
            AddTicketCentered(document, "REPORTE GENERAL", 10, FontWeights.Bold);

            AddTicketLine(document, $"Fecha: {DateTime.Now:dd/MM/yyyy hh:mm tt}");
            // These read the pickers as they are now, not the range used for the grid's last
            // generation. A null SelectedDate interpolates as an empty string.
            AddTicketLine(document, $"Desde: {DpDesde.SelectedDate:dd/MM/yyyy}");
            AddTicketLine(document, $"Hasta: {DpHasta.SelectedDate:dd/MM/yyyy}");
            AddTicketLine(document, new string('-', 42));

            foreach (var item in datos)
            {
                // Each module takes two lines: its upper-cased name, then its quantity and
                // formatted total.
                AddTicketLine(document, item.Modulo.ToUpperInvariant());
                AddTicketLine(document, $"Cant: {item.Cantidad}  Total: {RegionalProfileService.FormatearMoneda(item.Total, perfil)}");
            }

            AddTicketLine(document, new string('-', 42));
            AddTicketRight(document, "SELNOLIA Enterprise", FontWeights.Normal, 8);

            printDialog.PrintDocument(((IDocumentPaginatorSource)document).DocumentPaginator, "Reporte 88mm SELNOLIA Enterprise");
        }

        /// <summary>
        /// Builds a two-column Grid, with a 90-unit logo column and a star-sized text column, and
        /// wraps it in a BlockUIContainer so UI elements can sit inside the FlowDocument.
        /// </summary>
        private static void AddCompanyHeaderA4(FlowDocument document, CompanyModel empresa, RegionalProfileModel perfil)
        {
            var grid = new Grid
            {
                Margin = new Thickness(0, 0, 0, 10)
            };

            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(90) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // The logo is added only when the path is non-blank and the file exists. The empty
            // catch lets the header render without a logo if creating the image throws.
            if (!string.IsNullOrWhiteSpace(empresa?.LogoPath) && System.IO.File.Exists(empresa.LogoPath))
            {
                try
                {
                    var image = new System.Windows.Controls.Image
                    {
                        Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(empresa.LogoPath, UriKind.Absolute)),
                        Width = 72,
                        Height = 72,
                        Stretch = Stretch.Uniform
                    };

                    // No column is set on the image, so it takes the default column 0, the fixed
                    // 90-unit logo column.
                    grid.Children.Add(image);
                }
                catch
                {
                }
            }

            var panel = new StackPanel
            {
                Margin = new Thickness(8, 0, 0, 0)
            };

            // The panel goes in column 1, so the text sits beside the logo column even when no
            // logo is added.
            Grid.SetColumn(panel, 1);

            panel.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = empresa?.Nombre ?? "SELNOLIA Enterprise",
                FontSize = 18,
                FontWeight = FontWeights.Bold,
                Foreground = Brushes.Black
            });

            // The tax-ID label comes from the regional profile. When there is no company, the
            // label prints with an empty value.
            panel.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = perfil.BusinessTaxIdName + ": " + (empresa?.RNC ?? string.Empty),
                FontSize = 10
            });

            panel.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = empresa?.Direccion ?? string.Empty,
                FontSize = 10,
                TextWrapping = TextWrapping.Wrap
            });

            panel.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = "Tel: " + (empresa?.Telefono ?? string.Empty) + "  Correo: " + (empresa?.Correo ?? string.Empty),
                FontSize = 10
            });

            panel.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = $"Generado: {DateTime.Now:dd/MM/yyyy hh:mm tt}",
                FontSize = 10
            });

            grid.Children.Add(panel);

            document.Blocks.Add(new BlockUIContainer(grid));
        }

        /// <summary>
        /// Adds one row with a cell for each value. The header flag picks a fixed dark RGB
        /// background with bold white text, otherwise white with black text. Null values become
        /// empty cells.
        /// </summary>
        private static void AddReportRow(TableRowGroup group, bool header, params string[] values)
        {
            var row = new TableRow
            {
                Background = header ? new SolidColorBrush(System.Windows.Media.Color.FromRgb(15, 23, 42)) : Brushes.White
            };

            foreach (var value in values)
            {
                var cell = new TableCell(new Paragraph(new Run(value ?? string.Empty)))
                {
                    Padding = new Thickness(6),
                    BorderBrush = Brushes.Gray,
                    BorderThickness = new Thickness(0.5),
                    FontWeight = header ? FontWeights.Bold : FontWeights.Normal,
                    Foreground = header ? Brushes.White : Brushes.Black
                };

                row.Cells.Add(cell);
            }

            group.Rows.Add(row);
        }

        /// <summary>
        /// Each ticket helper adds a one-paragraph block with 1-unit top and bottom margins, which
        /// keeps the ticket lines tightly spaced.
        /// </summary>
        private static void AddTicketLine(FlowDocument document, string text)
        {
            document.Blocks.Add(new Paragraph(new Run(text ?? string.Empty))
            {
                Margin = new Thickness(0, 1, 0, 1)
            });
        }

        /// <summary>
        /// The parameter order here is size then weight.
        /// </summary>
        private static void AddTicketCentered(FlowDocument document, string text, double size, FontWeight weight)
        {
            document.Blocks.Add(new Paragraph(new Run(text ?? string.Empty))
            {
                TextAlignment = TextAlignment.Center,
                FontSize = size,
                FontWeight = weight,
                Margin = new Thickness(0, 1, 0, 1)
            });
        }

        /// <summary>
        /// The parameter order here is weight then size, the reverse of AddTicketCentered, so
        /// callers must watch the argument order.
        /// </summary>
        private static void AddTicketRight(FlowDocument document, string text, FontWeight weight, double size)
        {
            document.Blocks.Add(new Paragraph(new Run(text ?? string.Empty))
            {
                TextAlignment = TextAlignment.Right,
                FontWeight = weight,
                FontSize = size,
                Margin = new Thickness(0, 1, 0, 1)
            });
        }
    }
}
