/*
 * Hosts a NetworkManagerPanel inside a page and connects it to host callbacks for authorization,
 * confirmation, SQL connections and, on server installations, local administration. Every callback
 * rechecks HasAccess, which turns disposal or any exception from the canAdminister delegate into
 * false, so the panel loses access as soon as either happens. Binding runs on the panel's Loaded
 * event and again in ResumeWorkspace. Dispose detaches that handler and disposes the panel, after
 * which every check fails.
 */
using System;
using System.Data.Common;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using SELNOLIA.Desktop.Services;
using SELNOLIA.Desktop.Views;
using Selnolia.NetworkManager.Wpf;

namespace SELNOLIA.Desktop.Pages
{
    internal sealed class NetworkManagerPage : Page, IDisposable
    {
        /// <summary>
        /// Called on every access check instead of being cached, so changes in rights take effect
        /// right away.
        /// </summary>
        private readonly Func<bool> canAdminister;
        private readonly Func<DbConnection> createConnection;
        private readonly NetworkManagerPanel panel = new();
        private bool disposed;

        internal NetworkManagerPage(Func<bool> canAdminister, Func<DbConnection> createConnection)
        {
            this.canAdminister = canAdminister ?? throw new ArgumentNullException(nameof(canAdminister));
            this.createConnection = createConnection ?? throw new ArgumentNullException(nameof(createConnection));
            Title = "SELNOLIA Network Manager";
            Content = panel;
            panel.Loaded += OnLoaded;
        }

        /// <summary>
        /// Returns false after disposal or when the delegate throws, so no callback can proceed in
        /// either case.
        /// </summary>
        private bool HasAccess()
        {
            if (disposed)
            {
                return false;
            }

            try
            {
                return canAdminister();
            }
            catch
            {
                return false;
            }
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            if (disposed)
            {
                return;
            }

            // Passes the method itself, not a result, so the panel gets a fresh answer each time
            // it asks.
            panel.BindHostAuthorization(HasAccess);
            panel.BindHostConfirmation(message =>
            {
                if (!HasAccess())
                {
                    return false;
                }

                var dialog = new SelnoliaConfirmBox(
                    "SELNOLIA Network Manager",
                    message,
                    SelnoliaMessageType.Warning,
                    "Sí",
                    "No",
                    isDangerousConfirmation: true);

                var owner = Window.GetWindow(this);
                if (owner is not null)
                {
                    dialog.Owner = owner;
                }

                dialog.ShowDialog();
                // Access is checked again after the modal dialog closes, because it may have
                // changed while the dialog was open; both conditions must hold.
                return HasAccess() && dialog.Confirmado;
            });

            // The connection factory is bound only if access holds at load time; ResumeWorkspace
            // runs this again.
            if (HasAccess())
            {
                panel.BindHostSqlConnection(createConnection);
            }

            if (InstallationModeService.ReadInstalled() == InstallationMode.Server)
            {
                // Relaunches this executable elevated ("runas" needs UseShellExecute), passing a
                // configure flag and the current user's SID string, and waits for it to exit.
                panel.BindHostServerConfiguration(async () =>
                {
                    if (!HasAccess())
                    {
                        throw new UnauthorizedAccessException();
                    }

                    var processStart = new ProcessStartInfo(
                        Path.Combine(AppContext.BaseDirectory, "SELNOLIA.Desktop.exe"))
                    {
                        UseShellExecute = true,
                        Verb = "runas"
                    };
                    processStart.ArgumentList.Add("--configure-network-server");
                    processStart.ArgumentList.Add(WindowsIdentity.GetCurrent().User!.Value);
                    // Process.Start may return null; that is turned into an exception for the
                    // panel to handle.
                    using var process = Process.Start(processStart)
                        ?? throw new InvalidOperationException();
                    await process.WaitForExitAsync();
                    // A nonzero exit code or lost access skips reloading the local configuration.
                    if (process.ExitCode != 0 || !HasAccess())
                    {
                        return;
                    }

                    LoadLocalAdministration();
                });
                if (HasAccess())
                {
                    LoadLocalAdministration();
                }
            }
        }

        private void LoadLocalAdministration()
        {
            // Read, decryption, JSON and invalid-operation failures are swallowed, leaving the
            // panel without local administration.
            try
            {
                var local = LocalNetworkManagerConfiguration.ReadLocalAdministration();
                if (local is not null && HasAccess())
                {
                    panel.UseLocalAdministration(
                        local.ServerId,
                        local.Origin,
                        local.ApiKey,
                        () =>
                        {
                            if (!HasAccess())
                            {
                                return null;
                            }

                            var current = LocalNetworkManagerConfiguration.ReadLocalAdministration();
                            // The key provider rereads the configuration and returns its key only
                            // if ServerId and Origin still match the values captured when it was
                            // bound; after the configuration changes to another server it returns
                            // null.
                            return current?.ServerId == local.ServerId &&
                                   current.Origin == local.Origin
                                ? current.ApiKey
                                : null;
                        });
                }

                if (local is not null && HasAccess())
                {
                    // The connection is queued at Loaded priority and not awaited; an
                    // InvalidOperationException from connecting is ignored.
                    _ = Dispatcher.InvokeAsync(async () =>
                    {
                        if (!HasAccess())
                        {
                            return;
                        }

                        try
                        {
                            await panel.ConnectLocalAdministrationAsync();
                        }
                        catch (InvalidOperationException)
                        {
                        }
                    }, System.Windows.Threading.DispatcherPriority.Loaded);
                }
            }
            catch (Exception exception) when (
                exception is IOException ||
                exception is UnauthorizedAccessException ||
                exception is CryptographicException ||
                exception is JsonException ||
                exception is InvalidOperationException)
            {
            }
        }

        internal void RefreshHostAuthorization()
        {
            if (!disposed)
            {
                panel.NotifyHostAuthorizationChanged();
            }
        }

        /// <summary>
        /// Does not check disposed; it only forwards to the panel.
        /// </summary>
        internal void SuspendWorkspace()
        {
            panel.SuspendHostWorkspace();
        }

        internal void ResumeWorkspace()
        {
            // Reruns the Loaded binding so callbacks and the connection are set again before the
            // panel resumes.
            OnLoaded(panel, new RoutedEventArgs());
            panel.ResumeHostWorkspace();
        }

        public void Dispose()
        {
            if (disposed)
            {
                return;
            }

            // The flag is set before DisposePanel, so any callback reached during disposal already
            // sees no access; repeated calls return early.
            disposed = true;
            panel.Loaded -= OnLoaded;
            panel.DisposePanel();
        }
    }
}
