/*
 * Shows the management assistant's answers for an optional branch. On load it asks "HOY", and
 * buttons whose Tag is a string ask their own question. Every request goes through ResponderAsync,
 * which awaits the injected responder. The public constructor's responder runs
 * AsistenteGerencialService on a thread-pool thread. Two flags, _busy and _closed, shared with the
 * Closed handler, drop overlapping requests and discard results that arrive after the window has
 * closed.
 */
using System;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using SELNOLIA.Desktop.Controls;
using SELNOLIA.Desktop.Models;
using SELNOLIA.Desktop.Services;

namespace SELNOLIA.Desktop.Views
{
    public partial class AsistenteGerencialWindow : Window
    {
        private readonly int? _sucursalId;
        /// <summary>
        /// Receives the question and the branch id (null when none was given) and produces the
        /// answer asynchronously.
        /// </summary>
        private readonly Func<string, int?, Task<AsistenteGerencialResponseModel>> _responder;
        /// <summary>
        /// _busy makes a second request return at once instead of queueing it. _closed is set by
        /// the Closed handler.
        /// </summary>
        private bool _busy, _closed;

        public AsistenteGerencialWindow(int? sucursalId = null)
            : this(sucursalId, (question, branch) => Task.Run(() => new AsistenteGerencialService().Responder(question, branch)))
        {
        }

        internal AsistenteGerencialWindow(int? sucursalId, Func<string, int?, Task<AsistenteGerencialResponseModel>> responder)
        {
            InitializeComponent();
            DialogViewportService.FitToWorkArea(this);
            _sucursalId = sucursalId;
            _responder = responder;
            Loaded += async (_, _) => await ResponderAsync("HOY");
            Closed += (_, _) => _closed = true;
        }

        private async void Pregunta_Click(object sender, RoutedEventArgs e)
        {
            // The pattern match ignores any sender that is not a Button whose Tag is a string.
            if (sender is Button { Tag: string question }) await ResponderAsync(question);
        }

        private async Task ResponderAsync(string pregunta)
        {
            if (_busy || _closed) return;
            _busy = true;
            PromptList.IsEnabled = false;
            AiMascot.Mood = MiniSelnoliaMood.AiThinking;
            TxtAiState.Text = "Analizando los datos...";
            try
            {
                var response = await _responder(pregunta, _sucursalId);
                // The window may have closed during the await, so its controls are left untouched.
                if (_closed) return;
                MostrarRespuesta(response);
                // A null or whitespace summary is shown as the assistant needing more information,
                // not as an answer.
                AiMascot.Mood = string.IsNullOrWhiteSpace(response.Resumen)
                    ? MiniSelnoliaMood.AiNeedsInfo : MiniSelnoliaMood.AiAnswered;
                TxtAiState.Text = string.IsNullOrWhiteSpace(response.Resumen)
                    ? "Necesito más información" : "Análisis preparado";
            }
            catch (Exception ex)
            {
                if (_closed) return;
                AiMascot.Mood = MiniSelnoliaMood.AiNeedsInfo;
                TxtAiState.Text = "No pude completar el análisis";
                // The original exception, with its stack trace kept, is rethrown inside
                // SafeActionService.Ejecutar so that it is reported with this title, message and
                // hint, owned by this window.
                SafeActionService.Ejecutar(() =>
                {
                    ExceptionDispatchInfo.Capture(ex).Throw();
                }, "Asistente Gerencial", "No fue posible generar la respuesta del asistente.",
                "Verifique que el dashboard y la base de datos estén disponibles.", this);
            }
            finally
            {
                _busy = false;
                // The prompt list is re-enabled on every path, unless the window has closed.
                if (!_closed) PromptList.IsEnabled = true;
            }
        }

        private void MostrarRespuesta(AsistenteGerencialResponseModel response)
        {
            TxtTitulo.Text = response.Titulo;
            TxtNivel.Text = response.Nivel;
            TxtResumen.Text = response.Resumen;
            TxtAccion.Text = response.AccionRecomendada;
            ItemsPuntos.ItemsSource = response.Puntos;
            try
            {
                // NivelColor goes through BrushConverter, so it accepts values such as "#RRGGBB"
                // or a color name. Any value the converter rejects falls back to a fixed RGB(56,
                // 189, 248) brush.
                BadgeNivel.Background = (Brush)new BrushConverter().ConvertFromString(response.NivelColor);
            }
            catch
            {
                BadgeNivel.Background = new SolidColorBrush(Color.FromRgb(56, 189, 248));
            }
        }

        private void BtnCerrar_Click(object sender, RoutedEventArgs e) => Close();
    }
}
