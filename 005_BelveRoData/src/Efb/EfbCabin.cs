namespace BelveRo.Data.Efb;

/// <summary>
/// The cabin gauge — the off-duty mirror of the cab, as much service and air as the
/// cab, at the cabin's numbers. One item of state, written out whole every page (family
/// law: state, not events); the reads come back only while the command is being asked.
/// </summary>
public sealed record EfbCabin(
    bool SignOff, string Sign, string SignTone, string Air, string AirTone,
    string Serving, int ServingPercent, IReadOnlyList<EfbCabinRow> Rows,
    string Effect, string EffectTone, string Notice);
