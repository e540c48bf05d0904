using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Microsoft.SqlServer.TransactSql.ScriptDom;
using Xunit;

namespace Selnolia.Tests.Schema;

/// <summary>The desktop's base schema script (embedded resource SELNOLIA.Schema.sql) read as T-SQL, next to the
/// SQL of DatabaseInitializerService and DatabaseMigrationService that runs after it on a new database.</summary>
public class SchemaScriptTests
{
    static readonly string Src = Path.GetFullPath(Path.Combine(Here(), "..", "..", "008_SELNOLIADesktop", "src"));
    static readonly string ScriptPath = Path.Combine(Src, "APP_ESCRITORIO", "SELNOLIA.Desktop", "Services", "SELNOLIA.Schema.sql");
    static readonly string[] Initializer = ["DatabaseInitializerService.cs"];
    static readonly string[] Migrations = ["DatabaseMigrationService.cs", "ReturnWorkflowSchema.cs", "QuarantineSchema.cs", "SupportRecoverySchema.cs", "ExpiredInventoryManagementService.cs"];

    static string Here([CallerFilePath] string path = "") => Path.GetDirectoryName(path)!;
    static string Source(string file) => File.ReadAllText(Directory.GetFiles(Src, file, SearchOption.AllDirectories).Single());
    static TSqlFragment Parse(string sql, out IList<ParseError> errors) => new TSql170Parser(true).Parse(new StringReader(sql), out errors);

    /// <summary>Columns of the script's tables: name -> true when an INSERT must give it (NOT NULL, no default, no identity).</summary>
    static Dictionary<string, Dictionary<string, bool>> ScriptTables()
    {
        var tables = new Dictionary<string, Dictionary<string, bool>>(StringComparer.OrdinalIgnoreCase);
        foreach (var create in Statements<CreateTableStatement>(Parse(File.ReadAllText(ScriptPath), out _)))
            tables[create.SchemaObjectName.BaseIdentifier.Value] = create.Definition.ColumnDefinitions.ToDictionary(
                c => c.ColumnIdentifier.Value,
                c => c.IdentityOptions is null && c.DefaultConstraint is null
                     && c.Constraints.OfType<NullableConstraintDefinition>().Any(n => !n.Nullable),
                StringComparer.OrdinalIgnoreCase);
        return tables;
    }

    /// <summary>"Table.Column" created or added by the given C# files (CREATE TABLE, ALTER TABLE ... ADD, AgregarColumnaSiNoExiste).</summary>
    static HashSet<string> CreatedBy(IEnumerable<string> files)
    {
        var created = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var text in files.Select(Source).Select(s => s.Replace("\\n", "\n")))
        {
            foreach (Match m in Regex.Matches(text, @"CREATE TABLE dbo\.(\w+)\s*\("))
            {
                created.Add(m.Groups[1].Value);
                int depth = 1, start = m.Index + m.Length;
                for (int i = start; depth > 0; i++)
                {
                    if (text[i] == '(') depth++;
                    else if ((text[i] == ',' && depth == 1) || (text[i] == ')' && --depth == 0))
                    {
                        var first = Regex.Match(text[start..i], @"\w+").Value;
                        if (first is not ("CONSTRAINT" or "PRIMARY" or "FOREIGN" or "CHECK" or "UNIQUE")) created.Add(m.Groups[1].Value + "." + first);
                        start = i + 1;
                    }
                }
            }
            foreach (Match m in Regex.Matches(text, @"ALTER TABLE dbo\.(\w+)\s+ADD\s+(\w+)|AgregarColumnaSiNoExiste\([^""]*""(\w+)"",\s*""(\w+)"""))
                created.Add(m.Groups[1].Success ? m.Groups[1].Value + "." + m.Groups[2].Value : m.Groups[3].Value + "." + m.Groups[4].Value);
        }
        return created;
    }

    static IEnumerable<T> Statements<T>(TSqlFragment fragment) where T : TSqlFragment
    {
        var visitor = new Collector<T>();
        fragment.Accept(visitor);
        return visitor.Found;
    }

    sealed class Collector<T> : TSqlFragmentVisitor where T : TSqlFragment
    {
        public readonly List<T> Found = [];
        public override void Visit(TSqlFragment node) { if (node is T t) Found.Add(t); }
    }

    [Fact]
    public void Script_parses_as_TSql_with_one_guarded_table_per_batch()
    {
        var script = (TSqlScript)Parse(File.ReadAllText(ScriptPath), out var errors);

        Assert.Empty(errors);
        Assert.All(script.Batches, b => Assert.IsType<IfStatement>(Assert.Single(b.Statements)));
        Assert.Equal("Usuarios", Statements<CreateTableStatement>(script.Batches[^2]).Single().SchemaObjectName.BaseIdentifier.Value);
    }

    [Fact]
    public void Initializer_finds_the_script_by_its_name_in_the_desktop_assembly()
    {
        var assembly = typeof(SELNOLIA.Desktop.Services.DatabaseInitializerService).Assembly;
        string resource = assembly.GetManifestResourceNames().Single(x => x.EndsWith("SELNOLIA.Schema.sql", StringComparison.Ordinal));

        using var reader = new StreamReader(assembly.GetManifestResourceStream(resource)!);
        Assert.Equal(File.ReadAllText(ScriptPath), reader.ReadToEnd());
    }

    [Fact]
    public void Every_table_and_column_the_startup_checks_require_is_created()
    {
        string startup = Source("StartupValidationService.cs"), published = Source("DatabaseMigrationService.cs");
        var required = Regex.Matches(Regex.Match(startup, @"TablasRequeridas =\s*\[(.*?)\];", RegexOptions.Singleline).Value, @"""(\w+)""")
            .Select(m => m.Groups[1].Value)
            .Concat(Regex.Matches(Regex.Match(startup, @"ColumnasRequeridas =\s*\[(.*?)\];", RegexOptions.Singleline).Value, @"\(""(\w+)"", ""(\w+)""\)").Select(m => m.Groups[1].Value + "." + m.Groups[2].Value))
            .Concat(Regex.Matches(Regex.Match(published, @"INSERT INTO @Tablas.*?;", RegexOptions.Singleline).Value, @"\('(\w+)'\)").Select(m => m.Groups[1].Value))
            .Concat(Regex.Matches(Regex.Match(published, @"INSERT INTO @Columnas.*?;", RegexOptions.Singleline).Value, @"\('(\w+)',\s*'(\w+)'\)").Select(m => m.Groups[1].Value + "." + m.Groups[2].Value))
            .ToList();
        var created = CreatedBy(Initializer.Concat(Migrations));
        foreach (var (table, columns) in ScriptTables())
            created.UnionWith(columns.Keys.Select(c => table + "." + c).Append(table));

        Assert.True(required.Count > 100);
        Assert.Empty(required.Except(created, StringComparer.OrdinalIgnoreCase));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void Seed_and_migration_inserts_into_script_tables_fit_their_columns(bool migrations)
    {
        var files = migrations ? Initializer.Concat(Migrations).ToArray() : Initializer;
        var available = CreatedBy(files);
        foreach (var text in (migrations ? Migrations : Initializer).Select(Source))
            foreach (Match m in Regex.Matches(text, @"ColumnaExiste\([^""]*""(\w+)"", ""(\w+)""\)"))
                available.Add(m.Groups[1].Value + "." + m.Groups[2].Value);
        var tables = ScriptTables();
        var inserts = (migrations ? Migrations : Initializer).Select(Source)
            .SelectMany(text => Regex.Matches(text, @"@""((?:[^""]|"""")*)""").Select(m => m.Groups[1].Value.Replace("\"\"", "\"")))
            .SelectMany(sql => Statements<InsertSpecification>(Parse(sql, out _)))
            .Where(i => i.Target is NamedTableReference t && tables.ContainsKey(t.SchemaObject.BaseIdentifier.Value))
            .ToList();

        Assert.NotEmpty(inserts);
        foreach (var insert in inserts)
        {
            string table = ((NamedTableReference)insert.Target).SchemaObject.BaseIdentifier.Value;
            var given = insert.Columns.Select(c => c.MultiPartIdentifier.Identifiers[^1].Value).ToList();
            Assert.All(given, c => Assert.True(tables[table].ContainsKey(c) || available.Contains(table + "." + c), $"{table}.{c}"));
            Assert.All(tables[table].Where(c => c.Value).Select(c => c.Key), c => Assert.Contains(c, given, StringComparer.OrdinalIgnoreCase));
        }
    }

    [Fact]
    public void New_database_gives_the_master_administrator_the_global_permission()
    {
        var seed = Regex.Match(Source("DatabaseInitializerService.cs"), @"INSERT INTO @PermisosBase.*?;", RegexOptions.Singleline).Value;
        var rows = Statements<RowValue>(Parse(seed, out var errors)).Select(r => string.Join("|", r.ColumnValues.OfType<StringLiteral>().Select(v => v.Value)));

        Assert.Empty(errors);
        Assert.Contains(rows, r => r.StartsWith("*|*|", StringComparison.Ordinal));
    }

    [Fact]
    public void Released_migrations_add_the_purchase_line_that_supplier_returns_read()
    {
        var list = typeof(SELNOLIA.Desktop.Services.DatabaseMigrationService).GetMethod("ObtenerMigraciones", BindingFlags.NonPublic | BindingFlags.Static)!;
        var steps = ((System.Collections.IEnumerable)list.Invoke(null, null)!).Cast<object>()
            .Select(m => ((Delegate)m.GetType().GetProperty("Accion")!.GetValue(m)!).Method.Name);

        Assert.Contains("AplicarDevolucionesCompraProveedor", steps);
    }
}
