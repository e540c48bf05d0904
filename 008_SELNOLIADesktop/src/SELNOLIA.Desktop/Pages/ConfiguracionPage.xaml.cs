/*
 * Drives a settings page that edits and tests the SQL Server connection, the sales/checkout
 * workflow options, the SMTP recovery mail settings and license activation, and also opens a set
 * of modal setup and diagnostic windows. The constructor fills each section from its service, then
 * starts a one-second timer that shows a clock projected from a time snapshot refreshed about once
 * a minute. Save buttons read the controls into a model or a connection string and store it
 * through a service. After most saves the section is reloaded, so the screen shows what was
 * actually stored. Most actions run inside SafeActionService.Ejecutar, which receives a label, an
 * error message, a hint and the owner window. The timer is stopped when the page unloads.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Data.SqlClient;
using SELNOLIA.Desktop.Models;
using SELNOLIA.Desktop.Services;
using SELNOLIA.Desktop.Views;

namespace SELNOLIA.Desktop.Pages
{
    public partial class ConfiguracionPage : Page
    {
        private readonly LicenciaService _licenciaService = new LicenciaService();
        private readonly SystemConfigurationService _systemConfigurationService = new SystemConfigurationService();
        private readonly SalesWorkflowConfigurationService _salesWorkflowConfigurationService = new SalesWorkflowConfigurationService();
        private readonly SystemClockService _systemClockService = new SystemClockService();
        /// <summary>
        /// Ticks on the UI dispatcher, so the tick handler can update text blocks directly without
        /// marshalling.
        /// </summary>
        private readonly System.Windows.Threading.DispatcherTimer _clockTimer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(1)
        };
        /// <summary>
        /// Placeholder snapshot that uses local time until the constructor's first sync replaces
        /// it.
        /// </summary>
        private SystemClockSnapshot _clockSnapshot = new SystemClockSnapshot(DateTime.Now, "Equipo local");
        /// <summary>
        /// Local time at which _clockSnapshot was taken. The displayed time is the snapshot plus
        /// the local time elapsed since this moment.
        /// </summary>
        private DateTime _clockLocalBase = DateTime.Now;
        /// <summary>
        /// Starts at MinValue, so the 60-second check in ActualizarRelojSistema forces a resync if
        /// it runs before any explicit sync.
        /// </summary>
        private DateTime _lastClockSync = DateTime.MinValue;

        /// <summary>
        /// Wires the tick handler before loading, fills every section, and syncs the clock before
        /// starting the timer, so the first visible value is already synchronized.
        /// </summary>
        public ConfiguracionPage()
        {
            InitializeComponent();
            // Discards sender and args. Each tick only redraws the clock and, when due, resyncs
            // it.
            _clockTimer.Tick += (_, _) => ActualizarRelojSistema();
            CargarConexionActual();
            CargarSmtp();
            CargarConfiguracionVentasCaja();
            VerificarLicencia();
            SincronizarRelojSistema();
            _clockTimer.Start();
            // Stops ticking once the page leaves the visual tree, so the timer no longer calls
            // into controls that are gone.
            Unloaded += (_, _) => _clockTimer.Stop();
        }

        /// <summary>
        /// Parses the stored connection string back into form fields. Integrated security selects
        /// combo index 0 and blanks the user and password, and SQL authentication selects index 1.
        /// If parsing fails, the error is logged, the status turns orange and the fields keep their
        /// XAML defaults.
        /// </summary>
        private void CargarConexionActual()
        {
            try
            {
                var actual = new SqlConnectionStringBuilder(DatabaseService.ObtenerConnectionStringConfigurado());
                TxtServidor.Text = actual.DataSource;
                TxtBaseDatos.Text = actual.InitialCatalog;
                CmbAutenticacion.SelectedIndex = actual.IntegratedSecurity ? 0 : 1;
                TxtUsuarioSql.Text = actual.IntegratedSecurity ? string.Empty : actual.UserID;
                TxtPasswordSql.Password = actual.IntegratedSecurity ? string.Empty : actual.Password;
                TxtEstadoConexion.Text = "Estado: conexión actual cargada";
                TxtEstadoConexion.Foreground = System.Windows.Media.Brushes.LightSkyBlue;
            }
            catch (Exception ex)
            {
                new SystemLogService().Error("Configuración", "No fue posible cargar la conexión SQL actual.", ex);
                TxtEstadoConexion.Text = "Estado: no fue posible leer la conexión guardada";
                TxtEstadoConexion.Foreground = System.Windows.Media.Brushes.Orange;
            }
        }

        /// <summary>
        /// Builds the connection string from the form. Both the test and the save paths use this
        /// same string, so what is tested is exactly what gets stored.
        /// </summary>
        private string ConstruirConnectionString()
        {
            // The 8-second connect timeout keeps a wrong server name from blocking the UI thread
            // for long, because Open runs synchronously in the click handlers.
            var builder = new SqlConnectionStringBuilder
            {
                DataSource = TxtServidor.Text.Trim(),
                InitialCatalog = TxtBaseDatos.Text.Trim(),
                ConnectTimeout = 8
            };

            // Index 0 means Windows authentication, which matches how CargarConexionActual maps
            // IntegratedSecurity. Any other index sends the typed user and password.
            if (CmbAutenticacion.SelectedIndex == 0)
            {
                builder.IntegratedSecurity = true;
            }
            else
            {
                builder.UserID = TxtUsuarioSql.Text.Trim();
                builder.Password = TxtPasswordSql.Password;
            }

            // The built string is passed through SqlTransportPolicy.Normalize before it is
            // returned. The same normalized text is both opened and saved.
            return SqlTransportPolicy.Normalize(builder.ConnectionString);
        }

        /// <summary>
        /// Only opens and disposes a connection. Nothing is saved, and any failure is left to
        /// SafeActionService.Ejecutar to report.
        /// </summary>
        private void BtnProbarConexion_Click(object sender, RoutedEventArgs e)
        {
            SafeActionService.Ejecutar(() =>
            {
                using var conexion = new SqlConnection(ConstruirConnectionString());
                conexion.Open();
                TxtEstadoConexion.Text = "Estado: conexión correcta";
                TxtEstadoConexion.Foreground = System.Windows.Media.Brushes.LimeGreen;
            }, "Configuración", "No fue posible conectar con SQL Server.",
                "Revise servidor, base de datos y autenticación.", Window.GetWindow(this));
        }

        /// <summary>
        /// Opens the connection before calling GuardarConnectionString, so a string that cannot
        /// connect throws out of the delegate and is never saved.
        /// </summary>
        private void BtnAplicarConexion_Click(object sender, RoutedEventArgs e)
        {
            SafeActionService.Ejecutar(() =>
            {
                var connectionString = ConstruirConnectionString();
                using var conexion = new SqlConnection(connectionString);
                conexion.Open();
                DatabaseService.GuardarConnectionString(connectionString);
                TxtEstadoConexion.Text = "Estado: conexión guardada correctamente";
                TxtEstadoConexion.Foreground = System.Windows.Media.Brushes.LimeGreen;
                SelnoliaMessageBox.Show("Conexión guardada", "La conexión quedó protegida y será usada automáticamente al reiniciar SELNOLIA Enterprise.",
                    SelnoliaMessageType.Success, Window.GetWindow(this));
            }, "Configuración", "No fue posible guardar la conexión SQL Server.",
                "Revise servidor, base de datos, autenticación y permisos de escritura en ProgramData.", Window.GetWindow(this));
        }
        /// <summary>
        /// NavigationService is null when the page is not hosted in a navigation container. The
        /// null-conditional call then does nothing.
        /// </summary>
        private void BtnAbrirRespaldos_Click(object sender, RoutedEventArgs e) => NavigationService?.Navigate(new BackupRestorePage());

        /// <summary>
        /// Reloads the connection fields only when the setup dialog returns true. A cancelled or
        /// closed dialog leaves the current form untouched.
        /// </summary>
        private void BtnAsistenteBaseDatos_Click(object sender, RoutedEventArgs e)
        {
            SafeActionService.Ejecutar(() =>
            {
                var window = new DatabaseSetupWindow { Owner = Window.GetWindow(this) };
                if (window.ShowDialog() == true) CargarConexionActual();
            }, "Base de datos", "No fue posible abrir el asistente de base de datos.",
                "Revise archivos de instalación y permisos locales.", Window.GetWindow(this));
        }

        /// <summary>
        /// Runs the startup checks outside SafeActionService, so an exception from Verificaciones
        /// is not wrapped here.
        /// </summary>
        private void BtnVerificarSistema_Click(object sender, RoutedEventArgs e)
        {
            var checks = new StartupValidationService().Verificaciones();
            // Each check becomes one line, for example "ERROR - Database: cannot connect".
            var mensaje = string.Join(Environment.NewLine, checks.Select(x => $"{(x.Correcto ? "OK" : "ERROR")} - {x.Nombre}: {x.Detalle}"));
            // All returns true for an empty list, so zero checks still produce the success style.
            SelnoliaMessageBox.Show("Estado del sistema", mensaje, checks.All(x => x.Correcto) ? SelnoliaMessageType.Success : SelnoliaMessageType.Warning, Window.GetWindow(this));
        }

        /// <summary>
        /// Like the handlers that follow, opens a modal window owned by the host window. ShowDialog
        /// blocks this handler until the window closes, and a failure to construct the window is
        /// reported through SafeActionService.Ejecutar with this handler's texts.
        /// </summary>
        private void BtnDiagnosticoInstalacion_Click(object sender, RoutedEventArgs e)
        {
            SafeActionService.Ejecutar(() =>
            {
                var window = new InstallationDiagnosticWindow
                {
                    Owner = Window.GetWindow(this)
                };
                window.ShowDialog();
            },
            "Configuración",
            "No fue posible abrir el diagnóstico comercial de instalación.",
            "Revise que los archivos del sistema estén completos y que ProgramData tenga permisos de escritura.",
            Window.GetWindow(this));
        }

        private void BtnPruebasFinales_Click(object sender, RoutedEventArgs e)
        {
            SafeActionService.Ejecutar(() =>
            {
                var window = new FinalSystemTestWindow
                {
                    Owner = Window.GetWindow(this)
                };
                window.ShowDialog();
            },
            "Pruebas finales",
            "No fue posible abrir el centro de pruebas finales reales.",
            "Revise que los archivos del sistema estén completos y que la conexión SQL Server esté configurada.",
            Window.GetWindow(this));
        }

        private void BtnCierreOperativo_Click(object sender, RoutedEventArgs e)
        {
            SafeActionService.Ejecutar(() =>
            {
                var window = new OperationalFlowDiagnosticWindow
                {
                    Owner = Window.GetWindow(this)
                };
                window.ShowDialog();
            },
            "Cierre operativo 100%",
            "No fue posible abrir el centro de cierre operativo.",
            "Revise conexión SQL Server, estructura de módulos y permisos de ProgramData.",
            Window.GetWindow(this));
        }

        private void BtnCierreModulos_Click(object sender, RoutedEventArgs e)
        {
            SafeActionService.Ejecutar(() =>
            {
                var window = new ModuleClosureWindow
                {
                    Owner = Window.GetWindow(this)
                };
                window.ShowDialog();
            },
            "Cierre funcional por módulos",
            "No fue posible abrir el cierre funcional por módulos.",
            "Revise conexión SQL Server, estructura de módulos y permisos locales.",
            Window.GetWindow(this));
        }

        private void BtnValidacionFormularios_Click(object sender, RoutedEventArgs e)
        {
            SafeActionService.Ejecutar(() =>
            {
                var window = new FormValidationAuditWindow
                {
                    Owner = Window.GetWindow(this)
                };
                window.ShowDialog();
            },
            "Validación anti-guardado vacío",
            "No fue posible abrir la auditoría de formularios.",
            "Revise conexión SQL Server, estructura de módulos y permisos locales.",
            Window.GetWindow(this));
        }

        private void BtnPcLimpiaInstalador_Click(object sender, RoutedEventArgs e)
        {
            SafeActionService.Ejecutar(() =>
            {
                var window = new CleanPcInstallReadinessWindow
                {
                    Owner = Window.GetWindow(this)
                };
                window.ShowDialog();
            },
            "PC limpia e instalador final",
            "No fue posible abrir la evaluación de PC limpia e instalador.",
            "Revise conexión SQL Server, rutas ProgramData y archivos Deployment.",
            Window.GetWindow(this));
        }

        private void BtnReleaseCandidateFinal_Click(object sender, RoutedEventArgs e)
        {
            SafeActionService.Ejecutar(() =>
            {
                var window = new ReleaseCandidateFinalWindow
                {
                    Owner = Window.GetWindow(this)
                };
                window.ShowDialog();
            },
            "Release Candidate final",
            "No fue posible abrir la evaluación del Release Candidate final.",
            "Revise conexión SQL Server, rutas ProgramData, archivos Deployment y permisos locales.",
            Window.GetWindow(this));
        }

        private void BtnCoberturaReportesA4_Click(object sender, RoutedEventArgs e)
        {
            SafeActionService.Ejecutar(() =>
            {
                var window = new A4ReportCoverageWindow
                {
                    Owner = Window.GetWindow(this)
                };
                window.ShowDialog();
            },
            "Cobertura reportes A4",
            "No fue posible abrir la cobertura de reportes A4.",
            "Revise que los archivos del sistema estén completos.",
            Window.GetWindow(this));
        }

        private void BtnPreparacionComercial_Click(object sender, RoutedEventArgs e)
        {
            SafeActionService.Ejecutar(() =>
            {
                var window = new CommercialReadinessWindow
                {
                    Owner = Window.GetWindow(this)
                };
                window.ShowDialog();
            },
            "Preparación comercial",
            "No fue posible abrir el centro de preparación comercial.",
            "Revise la conexión SQL Server, permisos de ProgramData y archivos de distribución.",
            Window.GetWindow(this));
        }

        private void BtnVersionCandidata_Click(object sender, RoutedEventArgs e)
        {
            SafeActionService.Ejecutar(() =>
            {
                var window = new ReleaseCandidateWindow
                {
                    Owner = Window.GetWindow(this)
                };
                window.ShowDialog();
            },
            "Versión Candidata RC1",
            "No fue posible abrir el centro de versión candidata RC1.",
            "Revise conexión SQL Server, permisos de ProgramData y archivos de distribución.",
            Window.GetWindow(this));
        }

        private void BtnDgiiFinal_Click(object sender, RoutedEventArgs e)
        {
            SafeActionService.Ejecutar(() =>
            {
                var window = new DgiiFinalizationWindow
                {
                    Owner = Window.GetWindow(this)
                };
                window.ShowDialog();
            },
            "Evaluación fiscal documental",
            "No fue posible abrir la evaluación fiscal documental.",
            "Revise conexión SQL Server, datos fiscales documentales y archivos del sistema.",
            Window.GetWindow(this));
        }

        private void BtnDatosFiscalesDocumentales_Click(object sender, RoutedEventArgs e)
        {
            SafeActionService.Ejecutar(() =>
            {
                var window = new DgiiConfigurationWindow
                {
                    Owner = Window.GetWindow(this)
                };
                window.ShowDialog();
            },
            "Datos fiscales documentales",
            "No fue posible abrir los datos fiscales documentales.",
            "Revise conexión SQL Server y archivos del sistema.",
            Window.GetWindow(this));
        }

        private void BtnDgiiGuiada_Click(object sender, RoutedEventArgs e)
        {
            SafeActionService.Ejecutar(() =>
            {
                var window = new DgiiGuidedTestWindow
                {
                    Owner = Window.GetWindow(this)
                };
                window.ShowDialog();
            },
            "Guía fiscal documental",
            "No fue posible abrir la guía fiscal documental.",
            "Revise conexión SQL Server, datos fiscales documentales y archivos del sistema.",
            Window.GetWindow(this));
        }

        private void BtnPrimerArranque_Click(object sender, RoutedEventArgs e)
        {
            SafeActionService.Ejecutar(() =>
            {
                var window = new InitialSetupWizardWindow
                {
                    Owner = Window.GetWindow(this)
                };
                window.ShowDialog();
            },
            "Primer arranque",
            "No fue posible abrir el asistente de primer arranque.",
            "Revise conexión SQL Server, permisos de ProgramData y archivos de distribución.",
            Window.GetWindow(this));
        }

        private void BtnActualizacionSegura_Click(object sender, RoutedEventArgs e)
        {
            SafeActionService.Ejecutar(() =>
            {
                var window = new UpdateSafetyCenterWindow
                {
                    Owner = Window.GetWindow(this)
                };
                window.ShowDialog();
            },
            "Actualización segura",
            "No fue posible abrir el centro de actualización segura.",
            "Revise conexión SQL Server, respaldos y permisos de ProgramData.",
            Window.GetWindow(this));
        }

        private void BtnSoporteTecnico_Click(object sender, RoutedEventArgs e)
        {
            SafeActionService.Ejecutar(() =>
            {
                var window = new TechnicalSupportPackageWindow
                {
                    Owner = Window.GetWindow(this)
                };
                window.ShowDialog();
            },
            "Soporte técnico",
            "No fue posible abrir el centro de soporte técnico.",
            "Revise permisos de ProgramData y archivos de distribución.",
            Window.GetWindow(this));
        }

        private void BtnCentroAyuda_Click(object sender, RoutedEventArgs e)
        {
            SafeActionService.Ejecutar(() =>
            {
                var window = new HelpCenterWindow
                {
                    Owner = Window.GetWindow(this)
                };
                window.ShowDialog();
            },
            "Centro de ayuda",
            "No fue posible abrir el centro de ayuda de SELNOLIA.",
            "Revise que los archivos del sistema estén completos.",
            Window.GetWindow(this));
        }

        /// <summary>
        /// Expression-bodied handler. The whole diagnostic runs inside SafeActionService.Ejecutar.
        /// </summary>
        private void BtnDiagnosticoSeguridad_Click(object sender, RoutedEventArgs e) => SafeActionService.Ejecutar(() =>
        {
            var hallazgos = new SecurityDiagnosticService().EjecutarDiagnostico();
            // Each finding takes two lines, status with area and detail, then its recommendation,
            // so the message grows with the number of findings.
            var mensaje = string.Join(Environment.NewLine, hallazgos.Select(x => $"{x.Estado} - {x.Area}: {x.Detalle}\nRecomendación: {x.Recomendacion}"));
            var critico = hallazgos.Any(x => x.Critico);
            // Writes the audit entry before the message box, so the run is recorded with its
            // finding count even if the user dismisses the dialog.
            new AuditoriaService().Registrar("Seguridad", "Diagnóstico", $"Diagnóstico ejecutado. Hallazgos: {hallazgos.Count}. Críticos: {(critico ? "Sí" : "No")}.");
            SelnoliaMessageBox.Show("Diagnóstico de seguridad", mensaje, critico ? SelnoliaMessageType.Warning : SelnoliaMessageType.Success, Window.GetWindow(this));
        }, "Seguridad", "No fue posible ejecutar el diagnóstico de seguridad.",
            "Revise conexión SQL, permisos y tablas de seguridad.", Window.GetWindow(this));

        /// <summary>
        /// Applies pending schema updates and shows the returned log lines as the dialog body.
        /// </summary>
        private void BtnAplicarActualizacionesSql_Click(object sender, RoutedEventArgs e) => SafeActionService.Ejecutar(() =>
        {
            var logs = new DatabaseMigrationService().AplicarActualizacionesPendientes();
            var mensaje = string.Join(Environment.NewLine, logs);
            // A log line counts as an error when it starts with "ERROR" in any case, so "error:
            // ..." also switches the title and the style to warning.
            var errores = logs.Any(x => x.StartsWith("ERROR", StringComparison.OrdinalIgnoreCase));
            SelnoliaMessageBox.Show(errores ? "Actualizaciones SQL con observaciones" : "Actualizaciones SQL", mensaje,
                errores ? SelnoliaMessageType.Warning : SelnoliaMessageType.Success, Window.GetWindow(this));
        }, "Mantenimiento", "No fue posible aplicar las actualizaciones SQL.",
            "Primero cree un respaldo y confirme que la conexión SQL tenga permisos para alterar tablas e índices.", Window.GetWindow(this));

        /// <summary>
        /// Loads the sales/checkout settings into the controls. A SqlException is treated as a
        /// schema that is not ready yet, and the page falls back to direct sale with preventa off.
        /// </summary>
        private void CargarConfiguracionVentasCaja()
        {
            try
            {
                var configuracion = _salesWorkflowConfigurationService.Obtener();
                SeleccionarModalidadVenta(configuracion.ModalidadVenta);
                ChkPreventaActiva.IsChecked = configuracion.PreventaActiva;
                ChkMostrarVendedorFactura.IsChecked = configuracion.MostrarVendedorEnFactura;
                ChkReservarInventarioPreventa.IsChecked = configuracion.ReservarInventarioPreventa;
                TxtMinutosVencimientoPreventa.Text = configuracion.MinutosVencimientoPreventa.ToString();
                // Runs after the checkboxes are set, so in direct mode it overrides stored
                // preventa flags that are true with unchecked and disabled boxes.
                AplicarEstadoControlesVentasCaja(configuracion.ModalidadVenta);
                TxtEstadoVentasCaja.Text = configuracion.PermitePreventaMostrador
                    ? "Ventas/Caja: preventa de mostrador disponible según configuración."
                    : "Ventas/Caja: venta directa protegida. Preventa apagada.";
                TxtEstadoVentasCaja.Foreground = configuracion.PermitePreventaMostrador
                    ? System.Windows.Media.Brushes.LightSkyBlue
                    : System.Windows.Media.Brushes.LimeGreen;
            }
            catch (SqlException)
            {
                // Fallback values: direct sale, every flag off and a 120-minute expiry. The orange
                // hint tells the user to apply the SQL updates first.
                SeleccionarModalidadVenta("Directa");
                ChkPreventaActiva.IsChecked = false;
                ChkMostrarVendedorFactura.IsChecked = false;
                ChkReservarInventarioPreventa.IsChecked = false;
                TxtMinutosVencimientoPreventa.Text = "120";
                AplicarEstadoControlesVentasCaja("Directa");
                TxtEstadoVentasCaja.Text = "Ventas/Caja: aplique primero las actualizaciones SQL para habilitar esta configuración.";
                TxtEstadoVentasCaja.Foreground = System.Windows.Media.Brushes.Orange;
            }
            catch (Exception ex)
            {
                // Errors that are not SQL errors are only logged and reported in the status text.
                // The controls keep whatever was set before the exception.
                new SystemLogService().Error("Configuración", "No fue posible cargar la configuración de ventas/caja.", ex);
                TxtEstadoVentasCaja.Text = "Ventas/Caja: no fue posible cargar la configuración.";
                TxtEstadoVentasCaja.Foreground = System.Windows.Media.Brushes.Orange;
            }
        }

        /// <summary>
        /// Reads the form into a model. A non-integer expiry such as "2h" throws ArgumentException,
        /// which the save handler shows as a warning. Any integer is accepted here, including zero
        /// or a negative number.
        /// </summary>
        private Models.SalesWorkflowConfigurationModel LeerConfiguracionVentasCaja()
        {
            var modalidad = ObtenerModalidadVentaSeleccionada();
            if (!int.TryParse(TxtMinutosVencimientoPreventa.Text.Trim(), out var minutos))
                throw new ArgumentException("El vencimiento de preventa debe ser un número de minutos.");

            return new Models.SalesWorkflowConfigurationModel
            {
                ModalidadVenta = modalidad,
                PreventaActiva = ChkPreventaActiva.IsChecked == true,
                MostrarVendedorEnFactura = ChkMostrarVendedorFactura.IsChecked == true,
                ReservarInventarioPreventa = ChkReservarInventarioPreventa.IsChecked == true,
                MinutosVencimientoPreventa = minutos
            };
        }

        /// <summary>
        /// Returns "Directa" when nothing is selected or the selected item has no Tag, so callers
        /// always get a usable mode.
        /// </summary>
        private string ObtenerModalidadVentaSeleccionada()
            => (CmbModalidadVenta.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "Directa";

        /// <summary>
        /// Selects the item whose Tag matches the given mode, ignoring case. An unknown mode falls
        /// back to the first item.
        /// </summary>
        private void SeleccionarModalidadVenta(string modalidad)
        {
            // The foreach casts every item to ComboBoxItem, so the combo's items are expected to
            // be ComboBoxItem instances.
            foreach (ComboBoxItem item in CmbModalidadVenta.Items)
            {
                if (string.Equals(item.Tag?.ToString(), modalidad, StringComparison.OrdinalIgnoreCase))
                {
                    CmbModalidadVenta.SelectedItem = item;
                    return;
                }
            }
            CmbModalidadVenta.SelectedIndex = 0;
        }

        /// <summary>
        /// Direct mode disables both preventa checkboxes and clears them. The
        /// salesperson-on-invoice checkbox stays editable in every mode.
        /// </summary>
        private void AplicarEstadoControlesVentasCaja(string modalidad)
        {
            var esDirecta = modalidad.Equals("Directa", StringComparison.OrdinalIgnoreCase);
            ChkPreventaActiva.IsEnabled = !esDirecta;
            ChkReservarInventarioPreventa.IsEnabled = !esDirecta;
            // Clearing only in direct mode keeps the user's choices when switching between other
            // modes.
            if (esDirecta)
            {
                ChkPreventaActiva.IsChecked = false;
                ChkReservarInventarioPreventa.IsChecked = false;
            }
        }

        /// <summary>
        /// Updates the enabled state as soon as the mode changes, before anything is saved.
        /// </summary>
        private void CmbModalidadVenta_SelectionChanged(object sender, SelectionChangedEventArgs e)
            => AplicarEstadoControlesVentasCaja(ObtenerModalidadVentaSeleccionada());

        private void BtnRecargarVentasCaja_Click(object sender, RoutedEventArgs e)
            => CargarConfiguracionVentasCaja();

        /// <summary>
        /// Validates the input first, outside SafeActionService, so a bad expiry value shows a
        /// warning without touching the database.
        /// </summary>
        private void BtnGuardarVentasCaja_Click(object sender, RoutedEventArgs e)
        {
            Models.SalesWorkflowConfigurationModel configuracion;
            try { configuracion = LeerConfiguracionVentasCaja(); }
            catch (ArgumentException ex)
            {
                SelnoliaMessageBox.Show("Configuración incompleta", ex.Message, SelnoliaMessageType.Warning, Window.GetWindow(this));
                return;
            }

            SafeActionService.Ejecutar(() =>
            {
                // Saves, then reloads from storage, so the status text and checkboxes reflect the
                // stored values rather than the form input.
                _salesWorkflowConfigurationService.Guardar(configuracion);
                CargarConfiguracionVentasCaja();
                new AuditoriaService().Registrar("Configuración", "Actualizar modalidad venta",
                    $"Modalidad: {configuracion.ModalidadVenta}. Preventa activa: {configuracion.PreventaActiva}.");
                SelnoliaMessageBox.Show("Ventas/Caja actualizado", "La modalidad de facturación fue guardada correctamente.",
                    SelnoliaMessageType.Success, Window.GetWindow(this));
            }, "Configuración", "No fue posible guardar la modalidad de ventas/caja.",
                "Aplique las actualizaciones SQL y verifique que exista una empresa activa.", Window.GetWindow(this));
        }
        /// <summary>
        /// Fills the SMTP fields. Blank values are replaced by suggested defaults and a port of
        /// zero or less shows 587. The status is based on the stored model's EstaConfigurado, not
        /// on the defaults shown.
        /// </summary>
        private void CargarSmtp()
        {
            var smtp = _systemConfigurationService.ObtenerConfiguracionSmtp();
            var listo = smtp.EstaConfigurado;
            TxtSmtpServidor.Text = string.IsNullOrWhiteSpace(smtp.Servidor) ? "smtp.hostinger.com" : smtp.Servidor;
            TxtSmtpPuerto.Text = smtp.Puerto > 0 ? smtp.Puerto.ToString() : "587";
            TxtSmtpUsuario.Text = string.IsNullOrWhiteSpace(smtp.Usuario) ? "soporte@empresa.example" : smtp.Usuario;
            TxtSmtpPassword.Password = smtp.Password;
            // Orange means the stored settings are not complete yet, even when the fields show
            // suggested values.
            TxtEstadoSmtp.Text = listo
                ? "SMTP: configurado para recuperación de acceso"
                : "SMTP: recomendado cargado. Falta guardar la contraseña del correo.";
            TxtEstadoSmtp.Foreground = listo ? System.Windows.Media.Brushes.LimeGreen : System.Windows.Media.Brushes.Orange;
        }
        /// <summary>
        /// Converts the form into a model. Only the port is parsed, and a non-numeric port throws
        /// ArgumentException.
        /// </summary>
        private SmtpConfigurationModel LeerSmtp()
        {
            if (!int.TryParse(TxtSmtpPuerto.Text, out var puerto)) throw new ArgumentException("El puerto SMTP no es válido.");
            return new SmtpConfigurationModel { Servidor = TxtSmtpServidor.Text.Trim(), Puerto = puerto, Usuario = TxtSmtpUsuario.Text.Trim(), Password = TxtSmtpPassword.Password };
        }
        private void BtnGuardarSmtp_Click(object sender, RoutedEventArgs e)
        {
            SmtpConfigurationModel config;
            try { config = LeerSmtp(); }
            catch (ArgumentException ex) { SelnoliaMessageBox.Show("Configuración SMTP incompleta", ex.Message, SelnoliaMessageType.Warning, Window.GetWindow(this)); return; }
            // Second check after parsing: the model must report itself configured before anything
            // is saved.
            if (!config.EstaConfigurado) { SelnoliaMessageBox.Show("Configuración SMTP incompleta", "Complete servidor, puerto, correo y contraseña de aplicación.", SelnoliaMessageType.Warning, Window.GetWindow(this)); return; }
            SafeActionService.Ejecutar(() => { _systemConfigurationService.GuardarConfiguracionSmtp(config); CargarSmtp(); SelnoliaMessageBox.Show("SMTP guardado", "El correo de recuperación fue configurado correctamente.", SelnoliaMessageType.Success, Window.GetWindow(this)); },
                "Configuración", "No fue posible guardar SMTP.", "Revise servidor, puerto, correo y contraseña de aplicación.", Window.GetWindow(this));
        }
        /// <summary>
        /// Stores the current form values first, then sends a test mail to the address in the user
        /// field. A parse error from LeerSmtp is raised inside the delegate, so it is reported
        /// through SafeActionService.
        /// </summary>
        private void BtnProbarSmtp_Click(object sender, RoutedEventArgs e)
        {
            SafeActionService.Ejecutar(() =>
            {
                _systemConfigurationService.GuardarConfiguracionSmtp(LeerSmtp());
                new RecoveryEmailService().Enviar(TxtSmtpUsuario.Text.Trim(), "SELNOLIA Enterprise - Prueba SMTP", "La configuración SMTP funciona correctamente.");
                SelnoliaMessageBox.Show("Correo enviado", "La prueba SMTP fue enviada correctamente.", SelnoliaMessageType.Success, Window.GetWindow(this));
            }, "Configuración", "No fue posible enviar el correo de prueba.", "Verifique conectividad y use una contraseña de aplicación.", Window.GetWindow(this));
        }

        private void VerificarLicencia()
        {
            var licencia = _licenciaService.ObtenerEstadoActual();
            var tiempo = _systemClockService.ObtenerHora();
            // Client installations show only the machine name and disable the serial box, because
            // activation is handled by the server.
            var esCliente = InstallationModeService.ReadInstalled() == InstallationMode.Client;
            TxtEquipo.Text = esCliente
                ? $"Equipo Cliente: {Environment.MachineName}\nLicencia administrada en el Servidor"
                : $"Equipo: {Environment.MachineName}\nID: {_licenciaService.ObtenerEquipoId()}";
            TxtSerial.IsEnabled = !esCliente;
            TxtEstadoLicencia.Text = licencia.EsValida ? $"Estado: {licencia.Tipo} activa" : "Estado: Licencia vencida o inválida";
            TxtEstadoLicencia.Foreground = licencia.EsValida ? System.Windows.Media.Brushes.LimeGreen : System.Windows.Media.Brushes.OrangeRed;
            TxtDiasRestantes.Text = $"Días restantes: {licencia.DiasRestantes}";
            // Dates use a 12-hour format with AM/PM. The time line shows the clock service's time
            // and where it came from.
            TxtDetalleLicencia.Text = $"Tipo: {licencia.Tipo}\n" +
                                      $"Inicio: {licencia.FechaInicio:dd/MM/yyyy hh:mm tt}\n" +
                                      $"Expira: {licencia.FechaExpiracion:dd/MM/yyyy hh:mm tt}\n" +
                                      $"Hora SELNOLIA: {tiempo.FechaHora:dd/MM/yyyy hh:mm:ss tt} ({tiempo.Origen})\n" +
                                      $"Protección: DPAPI del equipo + firma ECDSA P-256\n" +
                                      $"Detalle: {licencia.Mensaje}";
        }

        /// <summary>
        /// Called on every tick and after every sync. Example: snapshot 10:00:00 taken at local
        /// 09:58:30; at local 09:58:45 the clock shows 10:00:15.
        /// </summary>
        private void ActualizarRelojSistema()
        {
            // Resyncs once 60 seconds have passed. The sync calls back into this method, but
            // _lastClockSync has just been reset, so the nested call does not resync again.
            if ((DateTime.Now - _lastClockSync).TotalSeconds >= 60) SincronizarRelojSistema();
            var ahora = _clockSnapshot.FechaHora.Add(DateTime.Now - _clockLocalBase);
            TxtRelojSistema.Text = ahora.ToString("dd/MM/yyyy hh:mm:ss tt");
            // Exact text comparison with "SQL Server". Any other origin is shown in orange as
            // local time.
            TxtOrigenHora.Text = _clockSnapshot.Origen == "SQL Server"
                ? "Origen: SQL Server, usado como reloj de referencia de SELNOLIA"
                : "Origen: equipo local, SQL Server no respondió";
            TxtOrigenHora.Foreground = _clockSnapshot.Origen == "SQL Server"
                ? System.Windows.Media.Brushes.LightSkyBlue
                : System.Windows.Media.Brushes.Orange;
        }

        /// <summary>
        /// Takes a new time snapshot and records the local moment it was taken. Both fields must be
        /// set together, or the projected time would drift.
        /// </summary>
        private void SincronizarRelojSistema()
        {
            _clockSnapshot = _systemClockService.ObtenerHora();
            _clockLocalBase = DateTime.Now;
            _lastClockSync = DateTime.Now;
            ActualizarRelojSistema();
        }

        /// <summary>
        /// On a client installation, shows an informational message and returns before any
        /// activation attempt.
        /// </summary>
        private void BtnActivarLicencia_Click(object sender, RoutedEventArgs e)
        {
            if (InstallationModeService.ReadInstalled() == InstallationMode.Client)
            {
                SelnoliaMessageBox.Show("Licencia del Servidor", "La activacion y ampliacion de cupos se realizan en el Servidor.", SelnoliaMessageType.Info, Window.GetWindow(this));
                return;
            }
            SafeActionService.Ejecutar(() =>
            {
                var serial = TxtSerial.Text.Trim();
                // An empty serial throws inside the delegate, so it is reported with this
                // handler's license texts.
                if (string.IsNullOrWhiteSpace(serial)) throw new ArgumentException("Debe ingresar un serial de licencia.");
                _licenciaService.ActivarLicencia(serial);
                // Refreshes the license panel so the new type, expiry and remaining days appear at
                // once.
                VerificarLicencia();
                SelnoliaMessageBox.Show("Licencia activada", "La licencia fue activada correctamente para este equipo.", SelnoliaMessageType.Success, Window.GetWindow(this));
            }, "Licencia", "No fue posible activar la licencia.", "Verifique que el serial esté disponible, vigente y sin uso previo.", Window.GetWindow(this));
        }

        private void BtnVerificarLicencia_Click(object sender, RoutedEventArgs e)
        {
            VerificarLicencia();
        }

        /// <summary>
        /// Clipboard access can throw when another process holds the clipboard, so the call runs
        /// inside SafeActionService.
        /// </summary>
        private void BtnCopiarEquipoId_Click(object sender, RoutedEventArgs e)
        {
            SafeActionService.Ejecutar(() =>
            {
                System.Windows.Clipboard.SetText(_licenciaService.ObtenerEquipoId());
                SelnoliaMessageBox.Show("ID copiado", "El ID del equipo fue copiado al portapapeles.", SelnoliaMessageType.Success, Window.GetWindow(this));
            }, "Licencia", "No fue posible copiar el ID del equipo.", "Verifique que Windows permita usar el portapapeles.", Window.GetWindow(this));
        }

        /// <summary>
        /// Clears the serial box and returns focus to it for new input. Nothing stored is touched.
        /// </summary>
        private void BtnLimpiarLicencia_Click(object sender, RoutedEventArgs e)
        {
            TxtSerial.Clear();
            TxtSerial.Focus();
        }
    }
}
