/*
 * Customer record with tax and identity numbers, contact data and credit terms; credit days
 * default to 30.
 */
namespace SELNOLIA.Desktop.Models
{
    public class ClienteModel
    {
        public int ClienteId { get; set; }

        public string Nombre { get; set; } = "";

        public string RNC { get; set; } = "";

        public string Cedula { get; set; } = "";

        public string Telefono { get; set; } = "";

        public string Correo { get; set; } = "";

        public string Direccion { get; set; } = "";

        public bool CreditoActivo { get; set; }

        public decimal LimiteCredito { get; set; }

        public int DiasCredito { get; set; } = 30;

        public bool Activo { get; set; }

        public DateTime FechaCreacion { get; set; }

        // Esto soluciona que se vea
        // Selnolia.Desktop.Models.ClienteModel
        // y hace que el ComboBox muestre el nombre del cliente.
        public override string ToString()
        {
            // A name made only of whitespace counts as missing, so the fallback text uses the id
            // instead, for example Cliente #12.
            if (!string.IsNullOrWhiteSpace(Nombre))
                return Nombre;

            return $"Cliente #{ClienteId}";
        }
    }
}
