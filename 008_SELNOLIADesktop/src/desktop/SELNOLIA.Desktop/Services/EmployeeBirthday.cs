/*
 * Parses and checks an optional birthday given as day and month only. Empty input means no
 * birthday, and a pair with only one part filled is rejected.
 */
using System.Globalization;

namespace SELNOLIA.Desktop.Services;

public static class EmployeeBirthday
{
    public static (int? Day, int? Month) Parse(string value)
    {
        value = value.Trim();
        if (value.Length == 0) return (null, null);
        // Requires exactly DD/MM with two digits each: '05/03' gives day 5, month 3, while '5/3'
        // fails.
        if (value.Length != 5 || value[2] != '/' ||
            !int.TryParse(value.AsSpan(0, 2), NumberStyles.None, CultureInfo.InvariantCulture, out var day) ||
            !int.TryParse(value.AsSpan(3, 2), NumberStyles.None, CultureInfo.InvariantCulture, out var month))
            throw new ArgumentException("Ingrese el cumpleaños en formato DD/MM o deje el campo vacio.");
        Validate(day, month);
        return (day, month);
    }

    public static void Validate(int? day, int? month)
    {
        if (day == null && month == null) return;
        // Year 2000 is a leap year, so 29/02 is accepted.
        if (day == null || month == null || month < 1 || month > 12 ||
            day < 1 || day > DateTime.DaysInMonth(2000, month.Value))
            throw new ArgumentException("El dia y mes del cumpleaños no son validos.");
    }
}
