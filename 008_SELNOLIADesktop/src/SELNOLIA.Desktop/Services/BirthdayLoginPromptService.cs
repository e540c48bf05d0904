/*
 * Shows today's birthday notices in a modal window after login, but only while the same session
 * and login are still current. Lookup and display are injected; the parameterless constructor uses
 * BirthdayNotificationService, a BirthdayWindow owned by the given window, and a five-second
 * limit.
 */
using System.Diagnostics;
using System.Windows;
using SELNOLIA.Desktop.Views;

namespace SELNOLIA.Desktop.Services
{
    public sealed class BirthdayLoginPromptService
    {
        private readonly Func<CancellationToken, Task<List<BirthdayNotice>>> _find;
        private readonly Action<Window, IReadOnlyList<BirthdayNotice>> _show;
        private readonly TimeSpan _timeout;
        public BirthdayLoginPromptService()
            : this(token => new BirthdayNotificationService().GetTodayAsync(token),
                (owner, notices) =>
                {
                    new BirthdayWindow(notices) { Owner = owner, ShowActivated = true }.ShowDialog();
                },
                TimeSpan.FromSeconds(5))
        {
        }

        public BirthdayLoginPromptService(
            Func<CancellationToken, Task<List<BirthdayNotice>>> find,
            Action<Window, IReadOnlyList<BirthdayNotice>> show,
            TimeSpan timeout)
        {
            _find = find;
            _show = show;
            _timeout = timeout;
        }

        public async Task ShowBeforeOperationsAsync(Window owner,
            Func<bool> loginCurrent, CancellationToken cancellationToken = default)
        {
            // The session generation and user are captured first, so the state after the await can
            // be compared against them.
            var generation = SessionService.Generation;
            var viewer = SessionService.UsuarioId;
            if (!SessionService.IsCurrent(generation) || !loginCurrent.Invoke()
                || cancellationToken.IsCancellationRequested)
            {
                return;
            }

            // The linked source cancels on the caller's token or after the timeout; WaitAsync
            // stops waiting even if the lookup ignores the token.
            using var timeout = CancellationTokenSource
                .CreateLinkedTokenSource(cancellationToken);
            timeout.CancelAfter(_timeout);
            try
            {
                var notices = await _find(timeout.Token).WaitAsync(timeout.Token);
                // Shows nothing if time ran out, the session was replaced, the user changed, the
                // login is no longer current or the list is empty.
                if (timeout.IsCancellationRequested || !SessionService.IsCurrent(generation)
                    || SessionService.UsuarioId != viewer || !loginCurrent.Invoke() || notices.Count == 0)
                {
                    return;
                }
                _show(owner, notices);
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (Exception error)
            {
                Trace.TraceWarning("SELNOLIA birthday login notice unavailable: {0}",
                    error.GetType().Name);
            }
        }
    }
}
