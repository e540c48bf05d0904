/*
 * Edits a company's return policy. Refresh copies the stored policy into the form and rule list
 * and fills the target picker. Rules change only in memory until Save sends the whole form as a
 * new policy. Every action goes through Run, which turns expected exceptions into warning dialogs.
 */
using System.Collections.ObjectModel;
using Microsoft.Data.SqlClient;
using System.Windows;
using System.Windows.Controls;
using SELNOLIA.Desktop.Models;
using SELNOLIA.Desktop.Services;
using SELNOLIA.Desktop.Views;
namespace SELNOLIA.Desktop.Controls;
public partial class ReturnPolicyEditor:UserControl{private int _company;private CompanyReturnPolicy?_policy;private readonly string _connectionString;private readonly ObservableCollection<ReturnRule>_rules=new();
/// <summary>
/// With a null connection string, LoadTargets falls back to the one configured in DatabaseService.
/// </summary>
public ReturnPolicyEditor():this(null){}
public ReturnPolicyEditor(string?connectionString){_connectionString=connectionString;InitializeComponent();Rules.ItemsSource=_rules;}
public void Load(int company){_company=company;Run(Refresh);}
/// <summary>
/// A company id of zero or less throws before any query. Without a stored policy the form shows
/// defaults: returns and partial returns off, authorization on, 15 days and "Sin configurar".
/// </summary>
private void Refresh(){if(_company<=0)throw new InvalidOperationException("Guarde primero los datos de la empresa.");_policy=new CompanyReturnPolicyService(_connectionString).GetCurrent(_company);Accept.IsChecked=_policy?.AcceptReturns??false;Partial.IsChecked=_policy?.AllowPartial??false;Authorization.IsChecked=_policy?.RequireAuthorization??true;Days.Text=(_policy?.Days??15).ToString();Receipt.Text=_policy?.ReceiptText??"";Version.Text=_policy is null?"Sin configurar":$"Version {_policy.Version}";_rules.Clear();foreach(var rule in _policy?.Rules??[])_rules.Add(rule);LoadTargets();}
/// <summary>
/// Scope index 1 lists active products and any other index lists all categories; the Target null
/// check skips the query while the picker does not exist yet.
/// </summary>
private void LoadTargets(){if(Target is null||_company<=0)return;bool product=Scope.SelectedIndex==1;using var c=new SqlConnection(_connectionString??DatabaseService.ObtenerConnectionStringConfigurado());c.Open();using var cmd=new SqlCommand(product?"SELECT ProductoId,Nombre FROM Productos WHERE Activo=1 ORDER BY Nombre":"SELECT CategoriaId,Nombre FROM Categorias ORDER BY Nombre",c);var rows=new List<TargetOption>();using var dr=cmd.ExecuteReader();while(dr.Read())rows.Add(new(dr.GetInt32(0),dr.GetString(1)));Target.ItemsSource=rows;}
/// <summary>
/// IsLoaded keeps selection changes raised while the XAML is still loading from querying the
/// database.
/// </summary>
private void Scope_Changed(object sender,SelectionChangedEventArgs e){if(IsLoaded)Run(LoadTargets);}
/// <summary>
/// Only one rule per scope and target is allowed: adding category 7 twice fails until the first
/// rule is removed.
/// </summary>
private void Add_Click(object sender,RoutedEventArgs e)=>Run(()=>{var target=Target.SelectedItem as TargetOption??throw new ArgumentException("Seleccione una categoria o producto.");int days=ReadDays(RuleDays.Text);string scope=Scope.SelectedIndex==1?"Producto":"Categoria";if(_rules.Any(x=>x.Scope==scope&&x.TargetId==target.Id))throw new ArgumentException("Quite la regla anterior para reemplazarla.");_rules.Add(new ReturnRule{Scope=scope,TargetId=target.Id,Name=target.Name,Accept=RuleAccept.IsChecked==true,Days=days,Conditions=Conditions.Text.Trim()});Conditions.Clear();});
private void Remove_Click(object sender,RoutedEventArgs e){if(Rules.SelectedItem is ReturnRule rule)_rules.Remove(rule);}private void Refresh_Click(object sender,RoutedEventArgs e)=>Run(Refresh);
/// <summary>
/// Sends the loaded version, or 0 when none was loaded, and keeps the returned policy as the
/// current one.
/// </summary>
private void Save_Click(object sender,RoutedEventArgs e)=>Run(()=>{_policy=new CompanyReturnPolicyService(_connectionString).Save(new CompanyReturnPolicy{CompanyId=_company,Version=_policy?.Version??0,AcceptReturns=Accept.IsChecked==true,Days=ReadDays(Days.Text),AllowPartial=Partial.IsChecked==true,RequireAuthorization=Authorization.IsChecked==true,ReceiptText=Receipt.Text,Rules=_rules.ToList()});Version.Text=$"Version {_policy.Version}";SelnoliaMessageBox.Show("Politica guardada","La nueva version se aplicara a las siguientes ventas; las anteriores conservan sus condiciones.",SelnoliaMessageType.Success,Window.GetWindow(this));});
/// <summary>
/// "30" gives 30, while "abc", "-1" and "3651" throw, since only whole numbers from 0 to 3650 pass.
/// </summary>
private static int ReadDays(string? text){if(!int.TryParse(text,out int days)||days<0||days>3650)throw new ArgumentException("El plazo debe ser un entero entre 0 y 3650 dias.");return days;}
/// <summary>
/// Argument, state and access errors show their own message as a warning; any other exception is
/// wrapped and handed to SafeActionService with generic text.
/// </summary>
private void Run(Action action){try{action();}catch(ArgumentException ex){SelnoliaMessageBox.Show("Politica de devolucion",ex.Message,SelnoliaMessageType.Warning,Window.GetWindow(this));}catch(InvalidOperationException ex){SelnoliaMessageBox.Show("Politica de devolucion",ex.Message,SelnoliaMessageType.Warning,Window.GetWindow(this));}catch(UnauthorizedAccessException ex){SelnoliaMessageBox.Show("Politica de devolucion",ex.Message,SelnoliaMessageType.Warning,Window.GetWindow(this));}catch(Exception ex){SafeActionService.Ejecutar(()=>throw new InvalidOperationException("Fallo al cargar o guardar politica de devolucion.",ex),"Empresa","No fue posible completar la operacion.","Revise la conexion y las migraciones.",Window.GetWindow(this));}}
/// <summary>
/// ToString returns Name so the picker shows the target's name.
/// </summary>
private sealed record TargetOption(int Id,string Name){public override string ToString()=>Name;}
}
