/*
 * Covers startup pieces: the installation-mode file, login input checks, the licence state when no
 * signed grant exists, and saving and loading a direct SQL Server profile. Each test instance gets
 * its own temporary directory, created when the instance is built and deleted recursively in
 * Dispose. Because xUnit builds a new instance per test, file-based tests never see each other's
 * files.
 */
using System.Text;
using Microsoft.Data.SqlClient;
using SELNOLIA.Desktop.Services;
using SELNOLIA.Security.Authentication;
using Xunit;

namespace Selnolia.Tests.Desktop;

public sealed class StartTests : IDisposable
{
    private readonly string _directory = Directory.CreateTempSubdirectory("selnolia-start-").FullName;

    public void Dispose() => Directory.Delete(_directory, true);

    [Fact]
    public void InstallationMode_AbsentFileIsStandard_FileNamesTheMode()
    {
        // A missing installation-mode.json reads as Standard; once written with schema 1 and mode
        // Server, it reads as Server.
        Assert.Equal(InstallationMode.Standard, InstallationModeService.ReadFromDirectory(_directory));
        File.WriteAllText(Path.Combine(_directory, "installation-mode.json"), """{"schema":1,"mode":"Server"}""");
        Assert.Equal(InstallationMode.Server, InstallationModeService.ReadFromDirectory(_directory));
    }

    [Theory]
    [InlineData("""{"schema":2,"mode":"Client"}""")]
    [InlineData("""{"schema":1,"mode":"Estandar"}""")]
    [InlineData("""{"schema":1,"mode":"Client","extra":1}""")]
    [InlineData("""{"schema":1,"Schema":1}""")]
    public void InstallationMode_RefusesUnknownSchemaModeOrFields(string profile)
    {
        // Parse must throw InvalidDataException for an unknown schema, an unknown mode name, an
        // extra field, or two keys that differ only in case, as with schema and Schema.
        Assert.Throws<InvalidDataException>(() => InstallationModeService.Parse(Encoding.UTF8.GetBytes(profile)));
    }

    [Theory]
    [InlineData("", "clave")]
    [InlineData("admin", "   ")]
    public void Login_RefusesEmptyUserOrPassword(string usuario, string password)
    {
        // An empty user and a whitespace-only password both fail; the final assert shows that a
        // plain non-empty pair passes.
        Assert.False(SqlAuthenticationCore.ValidInput(usuario, password));
        Assert.True(SqlAuthenticationCore.ValidInput("admin", "clave"));
    }

    [Fact]
    public void License_WithoutSignedGrant_IsNotValidAndAsksForActivation()
    {
        // Without a signed grant the state is invalid, no automatic trial is granted, and Tipo
        // reports the pending text.
        var estado = new LicenciaService().ObtenerEstadoActual();
        Assert.False(estado.EsValida);
        Assert.False(estado.EsTrialAutomatico);
        Assert.Equal("Pendiente de concesion firmada", estado.Tipo);
    }

    [Fact]
    public void DirectSqlServerProfile_RoundTripsWindowsAuthenticatedServer()
    {
        var path = Path.Combine(_directory, "direct-sql-server.json");
        // Load returns null while the file does not exist; after Save, the loaded string parses
        // back to the same server, the same database and Windows authentication.
        Assert.Null(DirectSqlServerProfile.Load(path));
        DirectSqlServerProfile.Save(@"Server=CAJA01\SQLEXPRESS;Database=Negocio;Integrated Security=true", path);
        var loaded = new SqlConnectionStringBuilder(DirectSqlServerProfile.Load(path));
        Assert.Equal((@"CAJA01\SQLEXPRESS", "Negocio", true), (loaded.DataSource, loaded.InitialCatalog, loaded.IntegratedSecurity));
    }

    [Theory]
    [InlineData("Server=CAJA01;Database=Negocio;User ID=sa;Password=clave", typeof(ArgumentException))]
    [InlineData(@"Server=(localdb)\MSSQLLocalDB;Database=Negocio;Integrated Security=true", typeof(InvalidDataException))]
    public void DirectSqlServerProfile_KeepsNoSqlAccountsAndNoLocalDb(string connection, Type refused)
    {
        var path = Path.Combine(_directory, "direct-sql-server.json");
        // A SQL login with User ID and Password gives ArgumentException, a LocalDB server gives
        // InvalidDataException, and in both cases no file is left behind.
        Assert.Throws(refused, () => DirectSqlServerProfile.Save(connection, path));
        Assert.False(File.Exists(path));
    }
}
