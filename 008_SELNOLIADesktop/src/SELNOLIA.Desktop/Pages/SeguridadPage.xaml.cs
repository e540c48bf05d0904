/*
 * Combines five security pages into one screen by creating each page and moving its root content
 * into a host on this page.
 */
using System.Windows;
using System.Windows.Controls;

namespace SELNOLIA.Desktop.Pages
{
    public partial class SeguridadPage : Page
    {
        public SeguridadPage()
        {
            InitializeComponent();

            // Each page's constructor still runs, so pages such as RolPermisosPage and RolesPage
            // load their data here.
            ContentUsuarios.Content = TakeContent(new UsuariosPage());
            ContentRoles.Content = TakeContent(new RolesPage());
            ContentPermisos.Content = TakeContent(new PermisosPage());
            ContentRolPermisos.Content = TakeContent(new RolPermisosPage());
            ContentUsuarioRoles.Content = TakeContent(new UsuarioRolesPage());
        }

        /// <summary>
        /// Detaches the page's content so it can be placed under a new parent, because a WPF
        /// element can have only one logical parent. Returns null when the content is not a
        /// UIElement.
        /// </summary>
        private static UIElement? TakeContent(Page page)
        {
            var content = page.Content as UIElement;
            page.Content = null;
            return content;
        }
    }
}
