namespace BelveRo.Core.Domain;

/// <summary>
/// Persistencia de la frontera automática del mundo (<c>WorldRolls</c>): una fila por tipo
/// recuerda hasta qué instante están aplicados los cálculos derivados
/// (<c>docs/game-engine.md</c> → "The clock is the world's").
/// </summary>
public sealed class WorldRollMark : Entity
{
    /// <summary>
    /// Tipo del cálculo marcado.
    /// </summary>
    public string Kind { get; set; } = "";

    /// <summary>Hasta qué UTC se aplicó el cálculo.</summary>
    public DateTime RolledThroughUtc { get; set; }
}
