/*
 * Lets an administrator pick a user, see that user's roles in a grid and save the edited list
 * through UserRoleService. Changing the selection, Cargar and Refrescar all reload the grid from
 * the service, while Guardar sends the grid's current rows back.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using SELNOLIA.Desktop.Views;
using SELNOLIA.Desktop.Models;
using SELNOLIA.Desktop.Services;

namespace SELNOLIA.Desktop.Pages;

public partial class UsuarioRolesPage : Page
{
    private readonly UserRoleService _service = new();

    public UsuarioRolesPage()
    {
        InitializeComponent();
        CargarUsuarios();
    }

    private void CargarUsuarios()
    {
        CmbUsuarios.ItemsSource = _service.ObtenerUsuarios();
    }

    /// <summary>
    /// Returns 0 when nothing is selected; callers treat any value of 0 or below as no user.
    /// </summary>
    private int ObtenerUsuarioSeleccionado()
    {
        if (CmbUsuarios.SelectedValue == null)
        {
            return 0;
        }

        return Convert.ToInt32(CmbUsuarios.SelectedValue);
    }

    private void CargarRoles()
    {
        var usuarioId = ObtenerUsuarioSeleccionado();

        // With no user selected the grid keeps whatever roles it showed before.
        if (usuarioId <= 0)
        {
            return;
        }

        DgRolesUsuario.ItemsSource = _service.ObtenerRolesPorUsuario(usuarioId);
    }

    private void CmbUsuarios_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        CargarRoles();
    }

    private void BtnCargar_Click(object sender, RoutedEventArgs e)
    {
        CargarRoles();
    }

    private void BtnGuardar_Click(object sender, RoutedEventArgs e)
    {
        var usuarioId = ObtenerUsuarioSeleccionado();

        if (usuarioId <= 0)
        {
            SelnoliaMessageBox.Show("Seleccione usuario", "Debe seleccionar un usuario antes de guardar roles.", Window.GetWindow(this));
            return;
        }

        // Saves the rows the grid currently holds, including edits made in place since the last
        // load.
        var roles = DgRolesUsuario.ItemsSource
            .Cast<UserRoleModel>()
            .ToList();

        // The boolean result chooses the title, the message text and the message type together.
        var ok = _service.GuardarRolesUsuario(usuarioId, roles);

        SelnoliaMessageBox.Show(
            ok ? "Roles guardados" : "Error",
            ok
                ? "Los roles del usuario fueron actualizados correctamente."
                : "No se pudieron guardar los roles del usuario.",
            ok ? SelnoliaMessageType.Success : SelnoliaMessageType.Error,
            owner: Window.GetWindow(this));
    }

    private void BtnRefrescar_Click(object sender, RoutedEventArgs e)
    {
        CargarRoles();
    }
}
