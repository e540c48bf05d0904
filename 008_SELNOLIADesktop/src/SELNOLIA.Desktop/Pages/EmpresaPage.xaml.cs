/*
 * Loads the main company record into a form, lets the user pick an operating country whose
 * regional profile sets the currency, tax-id label and default tax rate, and saves the form back
 * through the company service. The constructor applies localized text, fills the country list,
 * then loads the company. While a load is running, the _cargandoEmpresa flag stops country changes
 * from resetting the tax field. Choosing a logo copies the image into a shared application-data
 * folder and previews it. Selecting the second policy tab loads its editor for the current company
 * id.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using SELNOLIA.Desktop.Models;
using SELNOLIA.Desktop.Services;
using SELNOLIA.Desktop.Views;

namespace SELNOLIA.Desktop.Pages;

public partial class EmpresaPage : Page
{
    private readonly CompanyService _companyService = new();
    private readonly RegionalProfileService _regionalProfileService = new();
    private readonly LocalizationService _localizationService = new();
    /// <summary>
    /// True while CargarEmpresa fills the controls, so that setting CmbPais programmatically does
    /// not make CmbPais_SelectionChanged overwrite the stored tax rate with the profile default.
    /// </summary>
    private bool _cargandoEmpresa;
    /// <summary>
    /// Stays zero until a company is loaded. It is sent as EmpresaId on save and passed to
    /// PolicyEditor.Load.
    /// </summary>
    private int _empresaId;

    private void PolicyTab_Selected(object sender, RoutedEventArgs e)
    {
        // SelectionChanged burbujea desde controles internos.
        // Solo reaccionamos cuando es la selección de este TabControl la que cambia.
        if (!ReferenceEquals(e.Source, sender)) return;
        if (sender is not TabControl tabControl) return;

        // The fade runs only when system client-area animations are enabled. It takes the
        // template's content host from 0.8 to full opacity over 160 ms, and if the template has no
        // part with that name, nothing animates.
        if (SystemParameters.ClientAreaAnimation)
        {
            var host = tabControl.Template.FindName("PART_SelectedContentHost", tabControl) as FrameworkElement;
            host?.BeginAnimation(OpacityProperty, new DoubleAnimation(0.8, 1, TimeSpan.FromMilliseconds(160)));
        }

        // Index 1 is the policy tab. The editor reloads each time that tab is selected, so it uses
        // the current _empresaId, which is reloaded after every save.
        if (PolicyEditor is not null && tabControl.SelectedIndex == 1)
            PolicyEditor.Load(_empresaId);
    }
    public EmpresaPage()
    {
        // The order matters: CargarPaises must fill ItemsSource before CargarEmpresa sets
        // SelectedValue and reads the selected profile.
        InitializeComponent();
        AplicarIdioma();
        CargarPaises();
        CargarEmpresa();
    }

    private void AplicarIdioma()
    {
        TxtTituloEmpresa.Text = _localizationService.T("Company.Title");
        TxtDatosGenerales.Text = _localizationService.T("Company.GeneralData");
        TxtPaisOperacion.Text = _localizationService.T("Company.Country");
        TxtNombreEmpresaLabel.Text = _localizationService.T("Company.CompanyName");
        TxtTelefonoLabel.Text = _localizationService.T("Company.Phone");
        TxtCorreoLabel.Text = _localizationService.T("Company.Email");
        TxtMonedaLabel.Text = _localizationService.T("Company.Currency");
        TxtDireccionLabel.Text = _localizationService.T("Company.Address");
        TxtPreferenciasFacturacion.Text = _localizationService.T("Company.BillingPreferences");
        TxtPreferenciasFacturacionAyuda.Text = _localizationService.T("Company.BillingHelp");
        ChkActiva.Content = _localizationService.T("Company.ActiveCompany");
        BtnGuardarConfiguracion.Content = _localizationService.T("Common.SaveConfiguration");
        BtnRefrescar.Content = _localizationService.T("Common.Refresh");
        TxtLogoEmpresa.Text = _localizationService.T("Company.Logo");
        TxtLogoPlaceholder.Text = _localizationService.T("Company.LogoPlaceholder");
        TxtRutaLogo.Text = _localizationService.T("Company.LogoPath");
        BtnSeleccionarLogo.Content = _localizationService.T("Common.Select");
        TxtLogoRecomendacion.Text = _localizationService.T("Company.LogoRecommendation");
    }

    private void CargarPaises()
    {
        CmbPais.ItemsSource = _regionalProfileService.ObtenerPerfiles();
        // Preselects "DO" so that a profile is selected even before any company is stored.
        CmbPais.SelectedValue = "DO";
    }

    private void CargarEmpresa()
    {
        _cargandoEmpresa = true;
        var empresa = _companyService.ObtenerEmpresaPrincipal();
        if (empresa is null)
        {
            // With no stored company, only the profile-derived labels, currency and default tax
            // are filled. The other text fields keep whatever they held.
            AplicarPerfil(_regionalProfileService.ObtenerPorCodigo("DO"), actualizarImpuesto: true);
            _cargandoEmpresa = false;
            return;
        }

        _empresaId = empresa.EmpresaId;
        // A blank stored country falls back to "DO".
        CmbPais.SelectedValue = string.IsNullOrWhiteSpace(empresa.PaisCodigo) ? "DO" : empresa.PaisCodigo;
        TxtNombre.Text = empresa.Nombre;
        TxtRNC.Text = empresa.RNC;
        TxtTelefono.Text = empresa.Telefono;
        TxtCorreo.Text = empresa.Correo;
        TxtDireccion.Text = empresa.Direccion;
        TxtLogo.Text = empresa.LogoPath;
        TxtMoneda.Text = empresa.Moneda;
        // "N2" uses the current culture, for example 18 becomes "18.00" or "18,00". LeerDecimal
        // tries the current culture first, so this text reads back as the same value.
        TxtImpuesto.Text = empresa.ImpuestoPorDefecto.ToString("N2");
        MostrarLogo(empresa.LogoPath);
        ChkActiva.IsChecked = empresa.Activa;
        // Passing false keeps the stored tax rate but updates the labels and overwrites the
        // TxtMoneda text set above with the profile's code and symbol.
        AplicarPerfil(ObtenerPerfilSeleccionado(), actualizarImpuesto: false);
        _cargandoEmpresa = false;
    }

    private void BtnGuardar_Click(object sender, RoutedEventArgs e)
    {
        // The save runs inside SafeActionService.Ejecutar with a category, a localized error
        // message, an action name and the owner window.
        SafeActionService.Ejecutar(GuardarEmpresa, "Empresa", _localizationService.T("Company.SaveError"), _localizationService.T("Company.SaveAction"), Window.GetWindow(this));
    }

    private void GuardarEmpresa()
    {
        // Nothing is saved unless a name is entered and the selected country is a
        // RegionalProfileModel. Otherwise a warning is shown and the method returns.
        if (string.IsNullOrWhiteSpace(TxtNombre.Text))
        {
            SelnoliaMessageBox.Show(_localizationService.T("Common.RequiredFields"), _localizationService.T("Company.RequiredName"), SelnoliaMessageType.Warning, Window.GetWindow(this));
            return;
        }

        if (CmbPais.SelectedItem is not RegionalProfileModel)
        {
            SelnoliaMessageBox.Show(_localizationService.T("Common.RequiredFields"), _localizationService.T("Company.SelectSupportedCountry"), SelnoliaMessageType.Warning, Window.GetWindow(this));
            return;
        }

        // Tax text that does not parse falls back to 18.
        var impuestoDefecto = LeerDecimal(TxtImpuesto.Text, 18m);
        var perfil = ObtenerPerfilSeleccionado();
        // Currency, country, tax name and culture come from the selected profile rather than from
        // the TxtMoneda text. Only the tax rate comes from user input.
        var empresa = new CompanyModel
        {
            EmpresaId = _empresaId,
            Nombre = TxtNombre.Text.Trim(),
            RNC = TxtRNC.Text.Trim(),
            Telefono = TxtTelefono.Text.Trim(),
            Correo = TxtCorreo.Text.Trim(),
            Direccion = TxtDireccion.Text.Trim(),
            LogoPath = TxtLogo.Text.Trim(),
            Moneda = perfil.CurrencyCode,
            PaisCodigo = perfil.CountryCode,
            PaisNombre = perfil.CountryName,
            SimboloMoneda = perfil.CurrencySymbol,
            NombreImpuesto = perfil.TaxName,
            NombreIdentificacionFiscal = perfil.BusinessTaxIdName,
            Cultura = perfil.CultureName,
            ImpuestoPorDefecto = impuestoDefecto,
            Activa = ChkActiva.IsChecked == true
        };

        var guardado = _companyService.GuardarEmpresa(empresa);
        SelnoliaMessageBox.Show(guardado ? _localizationService.T("Common.OperationDone") : _localizationService.T("Common.Error"), guardado ? _localizationService.T("Company.Saved") : _localizationService.T("Company.NotSaved"), guardado ? SelnoliaMessageType.Success : SelnoliaMessageType.Error, Window.GetWindow(this));
        // The form reloads after both success and failure, so it always shows what the service
        // returns and any unsaved edits are discarded.
        CargarEmpresa();
    }

    private void BtnRefrescar_Click(object sender, RoutedEventArgs e)
    {
        CargarEmpresa();
    }

    private void CmbPais_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_cargandoEmpresa) return;
        // A country change made by the user resets the tax field to that country's default rate.
        AplicarPerfil(ObtenerPerfilSeleccionado(), actualizarImpuesto: true);
    }

    private void BtnSeleccionarLogo_Click(object sender, RoutedEventArgs e)
    {
        var dialogo = new Microsoft.Win32.OpenFileDialog
        {
            Filter = "Imagen (*.png;*.jpg;*.jpeg)|*.png;*.jpg;*.jpeg",
            Title = _localizationService.T("Company.SelectLogoTitle")
        };
        if (dialogo.ShowDialog() != true) return;

        // The folder is CommonApplicationData\SELNOLIA\Company. CreateDirectory does nothing if
        // the folder already exists.
        var carpeta = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SELNOLIA", "Company");
        Directory.CreateDirectory(carpeta);
        var extension = Path.GetExtension(dialogo.FileName);
        // The file name is fixed, so "Logo.PNG" becomes "logo.png" and replaces any earlier logo
        // with the same extension. A logo saved under a different extension stays in the folder.
        var destino = Path.Combine(carpeta, "logo" + extension.ToLowerInvariant());
        File.Copy(dialogo.FileName, destino, true);
        // The new path is only written to the form here. It is persisted on the next save.
        TxtLogo.Text = destino;
        MostrarLogo(destino);
    }

    private SELNOLIA.Desktop.Models.RegionalProfileModel ObtenerPerfilSeleccionado()
    {
        // The method prefers the bound item and otherwise looks the profile up by the selected
        // value's text, passing null if nothing is selected.
        return CmbPais.SelectedItem as RegionalProfileModel
            ?? _regionalProfileService.ObtenerPorCodigo(CmbPais.SelectedValue?.ToString());
    }

    private void AplicarPerfil(RegionalProfileModel perfil, bool actualizarImpuesto)
    {
        TxtMoneda.Text = perfil.CurrencyCode + " - " + perfil.CurrencySymbol;
        LblRNC.Text = perfil.BusinessTaxIdName;
        LblImpuesto.Text = _localizationService.Format("Company.DefaultTax", perfil.TaxName);
        if (actualizarImpuesto)
            TxtImpuesto.Text = perfil.DefaultTaxPercent.ToString("N2", System.Globalization.CultureInfo.CurrentCulture);
    }

    private static decimal LeerDecimal(string texto, decimal valorDefecto)
    {
        // The current culture is tried first so that the "N2" text written by this page reads back
        // correctly. The invariant culture is tried second, and the default is used when neither
        // parses.
        if (decimal.TryParse(texto, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.CurrentCulture, out var valor))
            return valor;

        if (decimal.TryParse(texto, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out valor))
            return valor;

        return valorDefecto;
    }

    private void MostrarLogo(string path)
    {
        // The preview resets to the placeholder first, so an empty or missing path clears any
        // previous image.
        ImgLogo.Source = null;
        TxtLogoPlaceholder.Visibility = Visibility.Visible;
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return;

        var imagen = new System.Windows.Media.Imaging.BitmapImage();
        imagen.BeginInit();
        // OnLoad reads the whole image during EndInit, so the file is not held open and a later
        // logo selection can overwrite it.
        imagen.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
        imagen.UriSource = new Uri(path, UriKind.Absolute);
        imagen.EndInit();
        ImgLogo.Source = imagen;
        TxtLogoPlaceholder.Visibility = Visibility.Collapsed;
    }
}
