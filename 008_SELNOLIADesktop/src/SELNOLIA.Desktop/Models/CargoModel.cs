namespace SELNOLIA.Desktop.Models
{
    public class CargoModel
    {
        public int CargoId { get; set; }

        public string Nombre { get; set; } = "";

        public int? DepartamentoId { get; set; }

        public bool Activo { get; set; }

        // Esto soluciona que se vea "Selnolia.Desktop.Models.CargoModel"
        // y que en los ComboBox aparezca el nombre real del cargo.
        public override string ToString()
        {
            if (!string.IsNullOrWhiteSpace(Nombre))
                return Nombre;

            return $"Cargo #{CargoId}";
        }
    }
}
