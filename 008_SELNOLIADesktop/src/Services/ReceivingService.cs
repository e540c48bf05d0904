/*
 * Two independent services live here. One turns a received quantity of a product into printed
 * labels, generating one barcode per product and reusing it for every label. The other inserts a
 * bank reconciliation row into Conciliaciones, marking it Conciliada when the system and bank
 * amounts are equal and Diferencia otherwise. Each service builds its own helper instances in its
 * constructor and keeps no other state between calls.
 */
using Microsoft.Data.SqlClient;

using System;

using SELNOLIA.Desktop.Models;

namespace SELNOLIA.Desktop.Services
{
    public class ReceivingService
    {
        private readonly BarcodePrinterService _barcodePrinter;

        private readonly BarcodeService _barcodeService;

        public ReceivingService()
        {
            _barcodePrinter =
                new BarcodePrinterService();

            _barcodeService =
                new BarcodeService();
        }

        /// <summary>
        /// The barcode is generated once from productoId before the loop, so all labels of one
        /// receipt share it. The quantity is cast to int, which drops the fraction: 2.7 prints two
        /// labels, and anything below 1 prints none. Each call prints a single copy, as the last
        /// argument 1 shows.
        /// </summary>
        public void ProcesarRecepcion(
            int productoId,
            string nombreProducto,
            decimal cantidad,
            decimal precio)
        {
            string barcode =
                _barcodeService.GenerarCodigoBarraProducto(
                    productoId);

            for (int i = 0; i < (int)cantidad; i++)
            {
                _barcodePrinter.ImprimirEtiquetaProducto(
                    nombreProducto,
                    barcode,
                    precio,
                    1);
            }
        }
    }

    public class ReconciliationService
    {
        private readonly DatabaseService _databaseService;

        public ReconciliationService()
        {
            _databaseService =
                new DatabaseService();
        }

        /// <summary>
        /// Returns true only after the insert has run. Any exception is swallowed and reported as
        /// false, whether it comes from opening the connection or from the insert, so the caller
        /// gets no reason for the failure.
        /// </summary>
        public bool RegistrarConciliacion(
            int bancoId,
            DateTime fecha,
            decimal montoSistema,
            decimal montoBanco)
        {
            try
            {
                using SqlConnection connection =
                    new(_databaseService.ObtenerConnectionString());

                connection.Open();

                // Decimal equality ignores scale, so 100.00 against 100.0 is Conciliada. 100.00
                // against 100.01 is Diferencia.
                string estado =
                    montoSistema == montoBanco
                    ? "Conciliada"
                    : "Diferencia";

                string query = @"
                INSERT INTO Conciliaciones
                (
                    BancoId,
                    Fecha,
                    MontoSistema,
                    MontoBanco,
                    Estado
                )
                VALUES
                (
                    @BancoId,
                    @Fecha,
                    @MontoSistema,
                    @MontoBanco,
                    @Estado
                );
            ";

                using SqlCommand command =
                    new(query, connection);

                // Values are bound as parameters rather than concatenated into the SQL.
                // AddWithValue infers each SQL type from the CLR value: int, DateTime, decimal and
                // string.
                command.Parameters.AddWithValue(
                    "@BancoId",
                    bancoId);

                command.Parameters.AddWithValue(
                    "@Fecha",
                    fecha);

                command.Parameters.AddWithValue(
                    "@MontoSistema",
                    montoSistema);

                command.Parameters.AddWithValue(
                    "@MontoBanco",
                    montoBanco);

                command.Parameters.AddWithValue(
                    "@Estado",
                    estado);

                command.ExecuteNonQuery();

                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
