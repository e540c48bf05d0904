/*
 * An init-only return policy, defaulting to accepting returns within 15 days under a "Categoria"
 * scope.
 */
namespace SELNOLIA.Desktop.Models;

public sealed record ReturnRule
{
    public string Scope { get; init; } = "Categoria";
    public int TargetId { get; init; }
    public bool Accept { get; init; } = true;
    public int Days { get; init; } = 15;
    public string Conditions { get; init; } = "";
    public string Name { get; init; } = "";
}
