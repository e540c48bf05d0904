/*
 * Reads and writes product rows in SQL Server along with their per-branch Inventario rows, and
 * maps query results into ProductModel by column position. Lookups come in three forms: a LIKE
 * search over code, barcode, name and a derived TRI-PROD label; an exact code-or-barcode match;
 * and a fetch by id. BuscarParaVenta chains the exact match with decoding of the TRI-PROD label.
 * Create and update each run in one transaction that normalizes codes, generates a missing
 * internal code from a sequence, and runs duplicate checks that lock the rows they read before
 * writing. Create, update and state changes write an audit entry only after their change succeeds.
 */
using Microsoft.Data.SqlClient;
using SELNOLIA.Desktop.Models;

namespace SELNOLIA.Desktop.Services
{
    public class ProductService
    {
        /// <summary>
        /// Each service instance is created along with this one; connection strings come from
        /// _databaseService on every call, so each public method opens and disposes its own
        /// connection.
        /// </summary>
        private readonly DatabaseService _databaseService = new();
        private readonly ConfiguracionInicialService _configuracionService = new();
        private readonly BarcodeService _barcodeService = new();

        /// <summary>
        /// Column list shared by the product queries below; its order must match the ordinals read
        /// in MapearProducto, where Precio is read at position 6. Minimo is the smallest minimum
        /// across all inventory rows of the product, and Existencia is the stock summed over every
        /// branch; both become 0 when the product has no inventory rows.
        /// </summary>
        private const string ProductoSelect = @"
            SELECT
                p.ProductoId,
                p.Codigo,
                ISNULL(p.CodigoBarra, '') AS CodigoBarra,
                p.Nombre,
                p.Descripcion,
                ISNULL(p.ImagenRuta, '') AS ImagenRuta,
                p.Precio,
                p.Costo,
                p.ManejaLote,
                p.ManejaVencimiento,
                ISNULL((
                    SELECT MIN(i.Minimo)
                    FROM Inventario i
                    WHERE i.ProductoId = p.ProductoId
                ), 0) AS Minimo,
                ISNULL((
                    SELECT SUM(i.Existencia)
                    FROM Inventario i
                    WHERE i.ProductoId = p.ProductoId
                ), 0) AS Existencia,
                p.ITBIS,
                p.Activo,
                p.FechaCreacion
            FROM Productos p";

        /// <summary>
        /// Returns the products whose code, barcode, name or TRI-PROD label contains the filter,
        /// ordered by name.
        /// </summary>
        public List<ProductModel> ObtenerProductos(string filtro = "")
        {
            var lista = new List<ProductModel>();

            using var connection = new SqlConnection(_databaseService.ObtenerConnectionString());
            connection.Open();

            // The last OR rebuilds the label from the id. For ProductoId 42, CONCAT gives
            // "0000000042", RIGHT(…, 8) keeps "00000042", and the label is "TRI-PROD-00000042".
            string sql = @"
            SELECT
                p.ProductoId,
                p.Codigo,
                ISNULL(p.CodigoBarra, '') AS CodigoBarra,
                p.Nombre,
                p.Descripcion,
                ISNULL(p.ImagenRuta, '') AS ImagenRuta,
                p.Precio,
                p.Costo,
                p.ManejaLote,
                p.ManejaVencimiento,
                ISNULL((
                    SELECT MIN(i.Minimo)
                    FROM Inventario i
                    WHERE i.ProductoId = p.ProductoId
                ), 0) AS Minimo,
                ISNULL((
                    SELECT SUM(i.Existencia)
                    FROM Inventario i
                    WHERE i.ProductoId = p.ProductoId
                ), 0) AS Existencia,
                p.ITBIS,
                p.Activo,
                p.FechaCreacion
            FROM Productos p
            WHERE p.Codigo LIKE @Filtro
               OR ISNULL(p.CodigoBarra, '') LIKE @Filtro
               OR p.Nombre LIKE @Filtro
               OR CONCAT('TRI-PROD-', RIGHT(CONCAT('00000000', p.ProductoId), 8)) LIKE @Filtro
            ORDER BY p.Nombre;";

            using var command = new SqlCommand(sql, connection);
            // The filter is wrapped in % on both sides, so an empty filter becomes "%%". Every row
            // matches that, because the ISNULL on CodigoBarra always yields a non-null string.
            command.Parameters.AddWithValue("@Filtro", $"%{filtro}%");

            using var reader = command.ExecuteReader();

            while (reader.Read())
            {
                lista.Add(MapearProducto(reader));
            }

            return lista;
        }

        /// <summary>
        /// Resolves scanned or typed input to an active product for a sale. It returns null for
        /// blank input, for no match, or when the match is inactive.
        /// </summary>
        public ProductModel? BuscarParaVenta(string codigoONombre)
        {
            var codigo = codigoONombre.Trim();

            if (string.IsNullOrWhiteSpace(codigo))
            {
                return null;
            }

            // An exact match on the code or barcode takes priority. This call throws if the text
            // matches more than one product.
            var productoPorCodigo = BuscarPorCodigoExacto(codigo);

            // An inactive exact match is not returned; control falls through to the TRI-PROD
            // decoding.
            if (productoPorCodigo is not null && productoPorCodigo.Activo)
            {
                return productoPorCodigo;
            }

            // For input like "TRI-PROD-00000042", this extracts 42 and loads that product by id.
            var productoIdSelnolia = ExtraerProductoIdDesdeCodigoSelnolia(codigo);

            if (productoIdSelnolia.HasValue)
            {
                var productoPorId = ObtenerProductoPorId(productoIdSelnolia.Value);

                if (productoPorId is not null && productoPorId.Activo)
                {
                    return productoPorId;
                }
            }

            return null;
        }

        /// <summary>
        /// Matches the trimmed text case-insensitively against both Codigo and CodigoBarra,
        /// trimming the stored values as well.
        /// </summary>
        public ProductModel? BuscarPorCodigoExacto(string codigo)
        {
            var codigoLimpio = codigo.Trim();

            if (string.IsNullOrWhiteSpace(codigoLimpio))
            {
                return null;
            }

            using var connection = new SqlConnection(_databaseService.ObtenerConnectionString());
            connection.Open();

            string sql = @"
            SELECT
                p.ProductoId,
                p.Codigo,
                ISNULL(p.CodigoBarra, '') AS CodigoBarra,
                p.Nombre,
                p.Descripcion,
                ISNULL(p.ImagenRuta, '') AS ImagenRuta,
                p.Precio,
                p.Costo,
                p.ManejaLote,
                p.ManejaVencimiento,
                ISNULL((
                    SELECT MIN(i.Minimo)
                    FROM Inventario i
                    WHERE i.ProductoId = p.ProductoId
                ), 0) AS Minimo,
                ISNULL((
                    SELECT SUM(i.Existencia)
                    FROM Inventario i
                    WHERE i.ProductoId = p.ProductoId
                ), 0) AS Existencia,
                p.ITBIS,
                p.Activo,
                p.FechaCreacion
            FROM Productos p
            WHERE UPPER(LTRIM(RTRIM(p.Codigo))) = UPPER(LTRIM(RTRIM(@Codigo)))
               OR UPPER(LTRIM(RTRIM(ISNULL(p.CodigoBarra, '')))) = UPPER(LTRIM(RTRIM(@Codigo)));";

            using var command = new SqlCommand(sql, connection);
            command.Parameters.AddWithValue("@Codigo", codigoLimpio);

            using var reader = command.ExecuteReader();

            // No row means no product has this code.
            if (!reader.Read())
            {
                return null;
            }

            var producto = MapearProducto(reader);

            // A second row means the text matches two products, for example one product's code and
            // another's barcode. This is treated as an error rather than silently picking the
            // first row.
            if (reader.Read())
            {
                throw new InvalidOperationException(
                    "El codigo identifica mas de un producto. Corrija los codigos duplicados antes de continuar.");
            }

            return producto;
        }

        /// <summary>
        /// Returns null when no product has this id; inactive products are returned as well.
        /// </summary>
        public ProductModel? ObtenerProductoPorId(int productoId)
        {
            using var connection = new SqlConnection(_databaseService.ObtenerConnectionString());
            connection.Open();

            string sql = @"
            SELECT
                p.ProductoId,
                p.Codigo,
                ISNULL(p.CodigoBarra, '') AS CodigoBarra,
                p.Nombre,
                p.Descripcion,
                ISNULL(p.ImagenRuta, '') AS ImagenRuta,
                p.Precio,
                p.Costo,
                p.ManejaLote,
                p.ManejaVencimiento,
                ISNULL((
                    SELECT MIN(i.Minimo)
                    FROM Inventario i
                    WHERE i.ProductoId = p.ProductoId
                ), 0) AS Minimo,
                ISNULL((
                    SELECT SUM(i.Existencia)
                    FROM Inventario i
                    WHERE i.ProductoId = p.ProductoId
                ), 0) AS Existencia,
                p.ITBIS,
                p.Activo,
                p.FechaCreacion
            FROM Productos p
            WHERE p.ProductoId = @ProductoId;";

            using var command = new SqlCommand(sql, connection);
            command.Parameters.AddWithValue("@ProductoId", productoId);

            using var reader = command.ExecuteReader();

            return reader.Read() ? MapearProducto(reader) : null;
        }

        /// <summary>
        /// Inserts the product and its first inventory row in the principal branch as one unit,
        /// then returns the new ProductoId.
        /// </summary>
        public int CrearProducto(ProductModel producto)
        {
            // Company and branch validation happens before any connection or transaction is
            // opened, so a failure here writes nothing.
            _configuracionService.ValidarEmpresaYSucursal();
            var sucursalPrincipalId = _configuracionService.ObtenerSucursalPrincipalId();

            using var connection = new SqlConnection(_databaseService.ObtenerConnectionString());
            connection.Open();
            using var transaction = connection.BeginTransaction();

            try
            {
                // Normalization and the duplicate checks run inside the transaction, so the locks
                // taken by their UPDLOCK, HOLDLOCK reads last until commit or rollback.
                producto.Codigo = NormalizarCodigoInterno(producto.Codigo, connection, transaction);
                producto.CodigoBarra = NormalizarCodigoBarra(producto.CodigoBarra);
                ValidarDuplicados(producto, connection, transaction);

                string sqlProducto = @"
                INSERT INTO Productos
                (
                    Codigo,
                    CodigoBarra,
                    Nombre,
                    Descripcion,
                    ImagenRuta,
                    Costo,
                    Precio,
                    ITBIS,
                    ManejaLote,
                    ManejaVencimiento,
                    Activo,
                    FechaCreacion
                )
                OUTPUT INSERTED.ProductoId
                VALUES
                (
                    @Codigo,
                    @CodigoBarra,
                    @Nombre,
                    @Descripcion,
                    @ImagenRuta,
                    @Costo,
                    @Precio,
                    @ITBIS,
                    @ManejaLote,
                    @ManejaVencimiento,
                    1,
                    SYSDATETIME()
                );";

                using var commandProducto = new SqlCommand(sqlProducto, connection, transaction);
                commandProducto.Parameters.AddWithValue("@Codigo", producto.Codigo);
                // A blank barcode is stored as NULL. Reads turn it back into "" through ISNULL,
                // and the duplicate checks compare NULL as "".
                commandProducto.Parameters.AddWithValue(
                    "@CodigoBarra",
                    string.IsNullOrWhiteSpace(producto.CodigoBarra)
                        ? DBNull.Value
                        : producto.CodigoBarra);
                commandProducto.Parameters.AddWithValue("@Nombre", producto.Nombre);
                commandProducto.Parameters.AddWithValue("@Descripcion", producto.Descripcion);
                commandProducto.Parameters.AddWithValue(
                    "@ImagenRuta",
                    string.IsNullOrWhiteSpace(producto.ImagenRuta)
                        ? DBNull.Value
                        : producto.ImagenRuta);
                commandProducto.Parameters.AddWithValue("@Costo", producto.Costo);
                commandProducto.Parameters.AddWithValue("@Precio", producto.PrecioVenta);
                commandProducto.Parameters.AddWithValue("@ITBIS", producto.ITBIS);
                commandProducto.Parameters.AddWithValue("@ManejaLote", producto.ManejaLote);
                commandProducto.Parameters.AddWithValue("@ManejaVencimiento", producto.ManejaVencimiento);

                // OUTPUT INSERTED.ProductoId returns the identity assigned by the insert. The new
                // product is always created active, with SYSDATETIME as its creation date.
                int productoId = Convert.ToInt32(commandProducto.ExecuteScalar());

                // The new inventory row starts with zero stock and zero maximum. Only the minimum
                // comes from the model.
                string sqlInventario = @"
                INSERT INTO Inventario
                (
                    ProductoId,
                    SucursalId,
                    Existencia,
                    Minimo,
                    Maximo
                )
                VALUES
                (
                    @ProductoId,
                    @SucursalId,
                    0,
                    @Minimo,
                    0
                );";

                using var commandInventario = new SqlCommand(sqlInventario, connection, transaction);
                commandInventario.Parameters.AddWithValue("@ProductoId", productoId);
                commandInventario.Parameters.AddWithValue("@SucursalId", sucursalPrincipalId);
                commandInventario.Parameters.AddWithValue("@Minimo", producto.ExistenciaMinima);
                commandInventario.ExecuteNonQuery();

                // The audit entry is written after the commit, so it is recorded only for a
                // product that was actually stored.
                transaction.Commit();

                new AuditoriaService().Registrar(
                    "Productos",
                    "Crear",
                    $"Producto creado: {producto.Nombre} ({producto.Codigo})",
                    productoId.ToString());

                return productoId;
            }
            catch
            {
                // Any failure in normalization, validation or either insert undoes both inserts
                // before the exception is rethrown.
                transaction.Rollback();
                throw;
            }
        }

        /// <summary>
        /// Updates the product fields and the inventory minimum under a serializable transaction.
        /// It returns false when no product has the given id.
        /// </summary>
        public bool ActualizarProducto(ProductModel producto)
        {
            using var connection = new SqlConnection(_databaseService.ObtenerConnectionString());
            connection.Open();
            using var transaction = connection.BeginTransaction(System.Data.IsolationLevel.Serializable);
            // If normalization or validation throws here, nothing is committed; disposing the
            // transaction at the end of the using scope rolls it back.
            producto.Codigo = NormalizarCodigoInterno(producto.Codigo, connection, transaction);
            producto.CodigoBarra = NormalizarCodigoBarra(producto.CodigoBarra);
            ValidarDuplicados(producto, connection, transaction);

            string sqlProducto = @"
            UPDATE Productos
            SET
                Codigo = @Codigo,
                CodigoBarra = @CodigoBarra,
                Nombre = @Nombre,
                Descripcion = @Descripcion,
                ImagenRuta = @ImagenRuta,
                Costo = @Costo,
                Precio = @Precio,
                ITBIS = @ITBIS,
                ManejaLote = @ManejaLote,
                ManejaVencimiento = @ManejaVencimiento
            WHERE ProductoId = @ProductoId;";

            using var commandProducto = new SqlCommand(sqlProducto, connection, transaction);
            commandProducto.Parameters.AddWithValue("@ProductoId", producto.ProductoId);
            commandProducto.Parameters.AddWithValue("@Codigo", producto.Codigo);
            commandProducto.Parameters.AddWithValue(
                "@CodigoBarra",
                string.IsNullOrWhiteSpace(producto.CodigoBarra)
                    ? DBNull.Value
                    : producto.CodigoBarra);
            commandProducto.Parameters.AddWithValue("@Nombre", producto.Nombre);
            commandProducto.Parameters.AddWithValue("@Descripcion", producto.Descripcion);
            commandProducto.Parameters.AddWithValue(
                "@ImagenRuta",
                string.IsNullOrWhiteSpace(producto.ImagenRuta)
                    ? DBNull.Value
                    : producto.ImagenRuta);
            commandProducto.Parameters.AddWithValue("@Costo", producto.Costo);
            commandProducto.Parameters.AddWithValue("@Precio", producto.PrecioVenta);
            commandProducto.Parameters.AddWithValue("@ITBIS", producto.ITBIS);
            commandProducto.Parameters.AddWithValue("@ManejaLote", producto.ManejaLote);
            commandProducto.Parameters.AddWithValue("@ManejaVencimiento", producto.ManejaVencimiento);

            bool resultado = commandProducto.ExecuteNonQuery() > 0;

            if (resultado)
            {
                // This sets the same minimum on every inventory row of the product, in all
                // branches.
                string sqlInventario = @"UPDATE Inventario SET Minimo = @Minimo WHERE ProductoId = @ProductoId;";
                using var commandInventario = new SqlCommand(sqlInventario, connection, transaction);
                commandInventario.Parameters.AddWithValue("@Minimo", producto.ExistenciaMinima);
                commandInventario.Parameters.AddWithValue("@ProductoId", producto.ProductoId);
                commandInventario.ExecuteNonQuery();

                // The commit and the audit entry happen only when the product row was found and
                // updated.
                transaction.Commit();

                new AuditoriaService().Registrar(
                    "Productos",
                    "Modificar",
                    $"Producto modificado: {producto.Nombre} ({producto.Codigo})",
                    producto.ProductoId.ToString());
            }
            // If no row matched the id, the transaction is rolled back explicitly before returning
            // false.
            if (!resultado) transaction.Rollback();

            return resultado;
        }

        /// <summary>
        /// A trimmed, non-empty code is kept as given. A blank code is replaced with a newly
        /// generated one that is not yet used as any product's code or barcode.
        /// </summary>
        private string NormalizarCodigoInterno(
            string? codigo,
            SqlConnection connection,
            SqlTransaction transaction)
        {
            codigo = codigo!.Trim();
            if (!string.IsNullOrWhiteSpace(codigo))
            {
                return codigo;
            }

            return GenerarCodigoInternoUnico(connection, transaction);
        }

        /// <summary>
        /// Trims the barcode and rejects values longer than 80 characters or containing control
        /// characters. An empty result passes through and is later stored as NULL.
        /// </summary>
        private static string? NormalizarCodigoBarra(string? codigoBarra)
        {
            var normalizado = codigoBarra!.Trim();
            if (normalizado.Length > 80 || normalizado.Any(char.IsControl))
            {
                throw new InvalidOperationException(
                    "El codigo comercial debe tener hasta 80 caracteres y no incluir caracteres de control.");
            }

            return normalizado;
        }

        /// <summary>
        /// Throws InvalidOperationException on the first rule the product breaks, checking the TRI-
        /// prefix, then the internal code, then the barcode. The checks exclude the product's own
        /// id, so an update can keep its current codes.
        /// </summary>
        private void ValidarDuplicados(
            ProductModel producto,
            SqlConnection connection,
            SqlTransaction transaction)
        {
            // A barcode starting with "TRI-" is accepted only when it decodes as TRI-PROD-<n> with
            // n equal to this product's own id. For example, "TRI-PROD-00000042" is allowed only
            // on product 42, and "TRI-X" is rejected because it yields null.
            var productoSelnolia = ExtraerProductoIdDesdeCodigoSelnolia(producto.CodigoBarra);
            if (producto.CodigoBarra.StartsWith("TRI-", StringComparison.OrdinalIgnoreCase) &&
                productoSelnolia != producto.ProductoId)
            {
                throw new InvalidOperationException(
                    "El prefijo TRI- esta reservado para etiquetas SELNOLIA. Use el codigo comercial original del fabricante.");
            }

            if (ExisteCodigoInterno(producto.Codigo, producto.ProductoId, connection, transaction))
            {
                throw new InvalidOperationException(
                    $"Ya existe un producto con el código interno {producto.Codigo}.");
            }

            // A blank barcode skips the barcode check, so any number of products can have no
            // barcode.
            if (!string.IsNullOrWhiteSpace(producto.CodigoBarra) &&
                ExisteCodigoBarra(producto.CodigoBarra, producto.ProductoId, connection, transaction))
            {
                throw new InvalidOperationException(
                    $"Ya existe un producto con el código de barra {producto.CodigoBarra}.");
            }
        }

        /// <summary>
        /// Starts from the next sequence number and asks BarcodeService for a code, incrementing
        /// until the code is free in both the Codigo and CodigoBarra columns. Passing 0 as the
        /// excluded id means no product is skipped.
        /// </summary>
        private string GenerarCodigoInternoUnico(SqlConnection connection, SqlTransaction? transaction)
        {
            var secuencia = ObtenerSiguienteSecuenciaCodigo(connection, transaction);
            string codigo;
            do
            {
                codigo = _barcodeService.GenerarCodigoInternoProducto(secuencia);
                secuencia++;
            }
            while (ExisteCodigoInterno(codigo, 0, connection, transaction));

            return codigo;
        }

        /// <summary>
        /// Takes the numeric tail of codes shaped "TRP-" plus six digits. With TRP-000041 and
        /// TRP-000007 present, the result is 41 + 1 = 42. With none present, MAX is NULL, ISNULL
        /// gives 0, and the result is 1.
        /// </summary>
        private static int ObtenerSiguienteSecuenciaCodigo(
            SqlConnection connection,
            SqlTransaction? transaction)
        {
            // UPDLOCK, HOLDLOCK keep the range read here locked for the rest of the transaction,
            // so a concurrent creator waits instead of reading the same maximum.
            string sql = @"
            SELECT ISNULL(MAX(TRY_CONVERT(INT, RIGHT(Codigo, 6))), 0) + 1
            FROM Productos WITH (UPDLOCK, HOLDLOCK)
            WHERE Codigo LIKE 'TRP-[0-9][0-9][0-9][0-9][0-9][0-9]';";

            using var command = new SqlCommand(sql, connection, transaction);
            var resultado = command.ExecuteScalar();

            // The fallback and Math.Max keep the sequence at 1 or above.
            return resultado is null or DBNull ? 1 : Math.Max(1, Convert.ToInt32(resultado));
        }

        /// <summary>
        /// A code counts as taken when it equals, after trimming and ignoring case, either the code
        /// or the barcode of a product other than excluirProductoId. As a result, an internal code
        /// can never repeat another product's barcode.
        /// </summary>
        private static bool ExisteCodigoInterno(
            string codigo,
            int excluirProductoId,
            SqlConnection connection,
            SqlTransaction? transaction)
        {
            string sql = @"SELECT COUNT(*)
FROM Productos WITH (UPDLOCK, HOLDLOCK)
WHERE (UPPER(LTRIM(RTRIM(Codigo))) = UPPER(LTRIM(RTRIM(@Codigo)))
   OR UPPER(LTRIM(RTRIM(ISNULL(CodigoBarra, '')))) = UPPER(LTRIM(RTRIM(@Codigo))))
  AND ProductoId <> @ExcluirProductoId;";

            using var command = new SqlCommand(sql, connection, transaction);
            command.Parameters.AddWithValue("@Codigo", codigo);
            command.Parameters.AddWithValue("@ExcluirProductoId", excluirProductoId);
            return Convert.ToInt32(command.ExecuteScalar()) > 0;
        }

        /// <summary>
        /// This mirrors ExisteCodigoInterno: the barcode is compared against both columns of every
        /// other product, so a barcode can never repeat another product's internal code.
        /// </summary>
        private static bool ExisteCodigoBarra(
            string codigoBarra,
            int excluirProductoId,
            SqlConnection connection,
            SqlTransaction? transaction)
        {
            string sql = @"SELECT COUNT(*)
FROM Productos WITH (UPDLOCK, HOLDLOCK)
WHERE (UPPER(LTRIM(RTRIM(ISNULL(CodigoBarra, '')))) = UPPER(LTRIM(RTRIM(@CodigoBarra)))
   OR UPPER(LTRIM(RTRIM(Codigo))) = UPPER(LTRIM(RTRIM(@CodigoBarra))))
  AND ProductoId <> @ExcluirProductoId;";

            using var command = new SqlCommand(sql, connection, transaction);
            command.Parameters.AddWithValue("@CodigoBarra", codigoBarra);
            command.Parameters.AddWithValue("@ExcluirProductoId", excluirProductoId);
            return Convert.ToInt32(command.ExecuteScalar()) > 0;
        }

        /// <summary>
        /// Returns the number after a case-insensitive "TRI-PROD-" prefix. For "tri-prod- 00000042
        /// " it trims the tail to "00000042" and returns 42. It returns null when the prefix is
        /// missing or the tail is not an integer.
        /// </summary>
        private static int? ExtraerProductoIdDesdeCodigoSelnolia(string codigo)
        {
            const string prefijo = "TRI-PROD-";

            if (!codigo.StartsWith(prefijo, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            var valor = codigo[prefijo.Length..];

            return int.TryParse(valor.Trim(), out int productoId)
                ? productoId
                : null;
        }

        /// <summary>
        /// Returns the id of the product's inventory row in the principal branch, creating an empty
        /// row when none exists.
        /// </summary>
        public int ObtenerInventarioPrincipalId(int productoId)
        {
            var sucursalPrincipalId = _configuracionService.ObtenerSucursalPrincipalId();

            using var connection = new SqlConnection(_databaseService.ObtenerConnectionString());
            connection.Open();

            // If several rows exist for this product and branch, the one with the lowest
            // InventarioId is chosen.
            string selectSql = @"
            SELECT TOP 1 InventarioId
            FROM Inventario
            WHERE ProductoId = @ProductoId
              AND SucursalId = @SucursalId
            ORDER BY InventarioId;";

            using var selectCommand = new SqlCommand(selectSql, connection);
            selectCommand.Parameters.AddWithValue("@ProductoId", productoId);
            selectCommand.Parameters.AddWithValue("@SucursalId", sucursalPrincipalId);

            object? resultado = selectCommand.ExecuteScalar();

            if (resultado is not null && resultado != DBNull.Value)
            {
                return Convert.ToInt32(resultado);
            }

            // The created row has zero stock, minimum and maximum. The select and the insert run
            // without a transaction.
            string insertSql = @"
            INSERT INTO Inventario (ProductoId, SucursalId, Existencia, Minimo, Maximo)
            OUTPUT INSERTED.InventarioId
            VALUES (@ProductoId, @SucursalId, 0, 0, 0);";

            using var insertCommand = new SqlCommand(insertSql, connection);
            insertCommand.Parameters.AddWithValue("@ProductoId", productoId);
            insertCommand.Parameters.AddWithValue("@SucursalId", sucursalPrincipalId);

            return Convert.ToInt32(insertCommand.ExecuteScalar());
        }

        /// <summary>
        /// Entry point for callers that need a proposed code before saving. It runs without a
        /// transaction, so each query commits on its own.
        /// </summary>
        public string GenerarCodigoInternoUnico()
        {
            using var connection = new SqlConnection(_databaseService.ObtenerConnectionString());
            connection.Open();
            return GenerarCodigoInternoUnico(connection, null);
        }

        /// <summary>
        /// Blank input returns false without opening a connection. Otherwise the trimmed code is
        /// checked against both code columns, skipping excluirProductoId.
        /// </summary>
        public bool ExisteCodigo(string codigo, int excluirProductoId = 0)
        {
            if (string.IsNullOrWhiteSpace(codigo)) return false;

            using var connection = new SqlConnection(_databaseService.ObtenerConnectionString());
            connection.Open();
            return ExisteCodigoInterno(codigo.Trim(), excluirProductoId, connection, null);
        }

        /// <summary>
        /// Same as ExisteCodigo: blank input returns false, and the trimmed barcode is checked
        /// against both columns of the other products.
        /// </summary>
        public bool ExisteCodigoBarra(string codigoBarra, int excluirProductoId = 0)
        {
            if (string.IsNullOrWhiteSpace(codigoBarra)) return false;

            using var connection = new SqlConnection(_databaseService.ObtenerConnectionString());
            connection.Open();
            return ExisteCodigoBarra(codigoBarra.Trim(), excluirProductoId, connection, null);
        }

        /// <summary>
        /// Sets the Activo flag and returns false when no product has this id. An inactive product
        /// is no longer returned by BuscarParaVenta.
        /// </summary>
        public bool CambiarEstado(int productoId, bool activo)
        {
            using var connection = new SqlConnection(_databaseService.ObtenerConnectionString());
            connection.Open();

            string sql = @"
            UPDATE Productos
            SET Activo = @Activo
            WHERE ProductoId = @ProductoId;";

            using var command = new SqlCommand(sql, connection);
            command.Parameters.AddWithValue("@ProductoId", productoId);
            command.Parameters.AddWithValue("@Activo", activo);

            bool resultado = command.ExecuteNonQuery() > 0;

            // The audit action is "Activar" or "Desactivar" depending on the new state, and it is
            // logged only when a row changed.
            if (resultado)
            {
                new AuditoriaService().Registrar(
                    "Productos",
                    activo ? "Activar" : "Desactivar",
                    $"Producto #{productoId} cambiado a {(activo ? "Activo" : "Inactivo")}",
                    productoId.ToString());
            }

            return resultado;
        }

        /// <summary>
        /// Reads by ordinal, so the SELECT column order must stay ProductoId, Codigo, CodigoBarra,
        /// Nombre, Descripcion, ImagenRuta, Precio, Costo, ManejaLote, ManejaVencimiento, Minimo,
        /// Existencia, ITBIS, Activo, FechaCreacion. Only the five text columns are guarded against
        /// NULL and become "".
        /// </summary>
        private static ProductModel MapearProducto(SqlDataReader reader)
        {
            return new ProductModel
            {
                ProductoId = reader.GetInt32(0),
                Codigo = reader.IsDBNull(1) ? "" : reader.GetString(1),
                CodigoBarra = reader.IsDBNull(2) ? "" : reader.GetString(2),
                Nombre = reader.IsDBNull(3) ? "" : reader.GetString(3),
                Descripcion = reader.IsDBNull(4) ? "" : reader.GetString(4),
                ImagenRuta = reader.IsDBNull(5) ? "" : reader.GetString(5),
                PrecioVenta = reader.GetDecimal(6),
                Costo = reader.GetDecimal(7),
                ManejaLote = reader.GetBoolean(8),
                ManejaVencimiento = reader.GetBoolean(9),
                ExistenciaMinima = reader.GetDecimal(10),
                Existencia = reader.GetDecimal(11),
                ITBIS = reader.GetDecimal(12),
                Activo = reader.GetBoolean(13),
                FechaCreacion = reader.GetDateTime(14)
            };
        }
    }
}
