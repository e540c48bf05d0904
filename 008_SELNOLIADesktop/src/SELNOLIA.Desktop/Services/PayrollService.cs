/*
 * Works out net pay for one employee and inserts a payroll header row. CalcularNeto is pure
 * arithmetic with no database access. CrearNomina opens its own connection, stores the period and
 * the totals the caller has already summed, and returns the new row's key.
 */
using Microsoft.Data.SqlClient;
using System;

namespace SELNOLIA.Desktop.Services
{
    public class PayrollService
    {
        private readonly DatabaseService _databaseService;

        public PayrollService()
        {
            _databaseService = new DatabaseService();
        }

        /// <summary>
        /// Deductions are subtracted and both bonuses and overtime are added. For example, 30000 -
        /// 2000 + 1500 + 500 gives 30000. No sign or range check is made, so a negative input
        /// simply shifts the result the other way.
        /// </summary>
        public decimal CalcularNeto(
            decimal salario,
            decimal deducciones,
            decimal bonificaciones,
            decimal horasExtras)
        {
            return salario
                   - deducciones
                   + bonificaciones
                   + horasExtras;
        }

        public long CrearNomina(
            DateTime fechaInicio,
            DateTime fechaFin,
            decimal totalBruto,
            decimal totalDeducciones,
            decimal totalBonificaciones,
            decimal totalNeto)
        {
            try
            {
                using SqlConnection connection =
                    new SqlConnection(
                        _databaseService.ObtenerConnectionString());

                connection.Open();

                // OUTPUT INSERTED.NominaId returns the generated key from the same statement, and
                // ExecuteScalar reads it. Every new payroll row starts with Estado set to
                // 'Borrador' no matter what the caller passes.
                string query = @"
                INSERT INTO Nominas
                (
                    FechaInicio,
                    FechaFin,
                    TotalBruto,
                    TotalDeducciones,
                    TotalBonificaciones,
                    TotalNeto,
                    Estado
                )
                OUTPUT INSERTED.NominaId
                VALUES
                (
                    @FechaInicio,
                    @FechaFin,
                    @TotalBruto,
                    @TotalDeducciones,
                    @TotalBonificaciones,
                    @TotalNeto,
                    'Borrador'
                );
            ";

                using SqlCommand command =
                    new SqlCommand(query, connection);

                command.Parameters.AddWithValue(
                    "@FechaInicio",
                    fechaInicio);

                command.Parameters.AddWithValue(
                    "@FechaFin",
                    fechaFin);

                command.Parameters.AddWithValue(
                    "@TotalBruto",
                    totalBruto);

                command.Parameters.AddWithValue(
                    "@TotalDeducciones",
                    totalDeducciones);

                command.Parameters.AddWithValue(
                    "@TotalBonificaciones",
                    totalBonificaciones);

                command.Parameters.AddWithValue(
                    "@TotalNeto",
                    totalNeto);

                object result =
                    command.ExecuteScalar();

                return Convert.ToInt64(result);
            }
            catch
            {
                // 0 stands for failure. Any exception while connecting, inserting or converting
                // the key ends here, so callers should treat a zero id as no row written.
                return 0;
            }
        }
    }
}
