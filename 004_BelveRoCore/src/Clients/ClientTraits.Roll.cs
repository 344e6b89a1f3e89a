/*
 * Rolls each client's traits from their id, then turns those traits into comfort weights and a tip
 * for one flight. Of seeds a Random from the id's bytes, so the same id and options always give
 * the same two or three traits. Weights and Tip take that trait list as input and share no state.
 * Weights keeps, for each comfort factor, the trait weight farthest from 1.0; Tip adds up what
 * each trait earns and caps the total at MaxTipPercent.
 */
using BelveRo.Core.Reputation;

namespace BelveRo.Core.Clients;

/// <summary>
/// The second person on the booking — and the thing the player did
/// not know they were signing. Two or three traits, rolled once per
/// client and deterministic in the client's identity: what they do
/// with your business is what they <i>are</i>, not read off a page.
/// </summary>
public static class ClientTraits
{
    /// <summary>
    /// Two or three, deterministic in the client's identity. Empty
    /// when off, when the catalogue is empty, or for an empty id —
    /// nobody's personality, nobody's weighting.
    /// </summary>
    public static IReadOnlyList<ClientTrait> Of(Guid clientId, ClientTraitOptions o)
    {
        if (!o.Enabled || o.Traits.Count == 0
            || clientId == Guid.Empty)
        {
            return Array.Empty<ClientTrait>();
        }

        byte[] b = clientId.ToByteArray();
        // The seed XORs the id's 16 bytes read as four ints, so the roll depends only on the id.
        var r = new Random(BitConverter.ToInt32(b, 0)
            ^ BitConverter.ToInt32(b, 4)
            ^ BitConverter.ToInt32(b, 8)
            ^ BitConverter.ToInt32(b, 12));
        // A roll under ThirdTraitPercent asks for three traits. The catalogue size still caps it,
        // so a two-trait catalogue gives two. Traits with zero share are dropped from the pool,
        // which can leave fewer still.
        int count = Math.Min(o.Traits.Count,
            r.NextDouble() * 100.0 < o.ThirdTraitPercent ? 3 : 2);

        // weighted sampling without replacement.
        var pool = o.Traits.Where(t => t.Share > 0).ToList();
        var picked = new List<ClientTrait>();
        while (picked.Count < count && pool.Count > 0)
        {
            // x is uniform over the total share of the traits still in the pool.
            double x = r.NextDouble() * pool.Sum(t => t.Share);
            int k = 0;
            // Shares are subtracted until x goes negative. The loop never tests the last trait, so
            // it takes any leftover. With shares 1 and 3 and x = 2.5: 2.5 − 1 = 1.5, the loop
            // ends, and the second trait is picked.
            for (; k < pool.Count - 1; k++)
            {
                x -= pool[k].Share;
                if (x < 0.0)
                {
                    break;
                }
            }
            picked.Add(pool[k]);
            // Removing the pick keeps a trait from being drawn twice.
            pool.RemoveAt(k);
        }

        // catalogue order: rolling and printing are independent.
        return [.. picked.OrderBy(t => o.Traits.IndexOf(t))];
    }

    /// <summary>
    /// The flight weights this person carries: each factor at its
    /// strongest trait. Null when the pool says nothing.
    /// </summary>
    public static ComfortWeights? Weights(
        IReadOnlyList<ClientTrait> traits)
    {
        // Only traits that move some weight more than 1e-9 away from 1.0 count. A fully neutral
        // list gives null.
        var weighing = traits
            .Where(t => new[] { t.Ride, t.Bank, t.HighG, t.Pitch,
                t.CabinRate, t.Landing, t.Service }
                .Any(w => Math.Abs(w - 1.0) > 1e-9))
            .ToList();
        if (weighing.Count == 0)
        {
            return null;
        }

        // Takes the weight farthest from 1.0; on a tie, the first trait wins. Weights 0.8 and 1.1
        // give 0.8, since 0.2 > 0.1.
        double Of(Func<ClientTrait, double> w) => weighing
            .Select(w)
            .MaxBy(w => Math.Abs(w - 1.0));

        var terms = new[]
        {
            (ComfortFactor.Ride, new Func<ClientTrait, double>(t => t.Ride)),
            (ComfortFactor.Bank, t => t.Bank),
            (ComfortFactor.HighG, t => t.HighG),
            (ComfortFactor.Pitch, t => t.Pitch),
            (ComfortFactor.CabinRate, t => t.CabinRate),
            (ComfortFactor.Landing, t => t.Landing),
            (ComfortFactor.Service, t => t.Service),
        };

        // a factor counts for the trait at its strongest weight on it.
        ComfortFactor CountedBy(ClientTrait trait) =>
            terms.Where(x => Factors(trait).HasFlag(x.Item1) &&
                weighing.MaxBy(t => Math.Abs(x.Item2(t) - 1.0)) == trait)
                .Aggregate(ComfortFactor.None, (f, x) => f | x.Item1);

        // Each note names a trait and the factors it both moves and wins. A trait that wins none
        // gets no note.
        IReadOnlyList<ComfortWeightNote> notes = [.. weighing
            .Select(t => new ComfortWeightNote(
                t.Name.ToLowerInvariant() + ": " + t.Counted,
                CountedBy(t)))
            .Where(n => n.Factors != ComfortFactor.None)];
        return new ComfortWeights(Of(t => t.Ride), Of(t => t.Bank),
            Of(t => t.HighG), Of(t => t.Pitch), Of(t => t.CabinRate),
            Of(t => t.Landing), Of(t => t.Service), notes);
    }

    /// <summary>
    /// Sets a flag for each weight that is not 1.0 within 1e-9.
    /// </summary>
    private static ComfortFactor Factors(ClientTrait t)
    {
        ComfortFactor f = ComfortFactor.None;
        if (Math.Abs(t.Ride - 1.0) > 1e-9) { f |= ComfortFactor.Ride; }
        if (Math.Abs(t.Bank - 1.0) > 1e-9) { f |= ComfortFactor.Bank; }
        if (Math.Abs(t.HighG - 1.0) > 1e-9) { f |= ComfortFactor.HighG; }
        if (Math.Abs(t.Pitch - 1.0) > 1e-9) { f |= ComfortFactor.Pitch; }
        if (Math.Abs(t.CabinRate - 1.0) > 1e-9) { f |= ComfortFactor.CabinRate; }
        if (Math.Abs(t.Landing - 1.0) > 1e-9) { f |= ComfortFactor.Landing; }
        if (Math.Abs(t.Service - 1.0) > 1e-9) { f |= ComfortFactor.Service; }
        return f;
    }

    /// <summary>
    /// The tip for <b>this</b> flight, in words. Null when nothing
    /// earns anything — most flights, because most flights are
    /// unremarkable, and a thank-you that arrives automatically
    /// stops being one.
    /// </summary>
    public static TraitTip? Tip(
        IReadOnlyList<ClientTrait> traits,
        decimal price,
        double? shown,
        bool onTime,
        double minutesSaved,
        ClientTraitOptions o)
    {
        // A free or negative-priced flight earns nothing, whatever the traits say.
        if (price <= 0m)
        {
            return null;
        }

        double percent = 0.0;
        var words = new List<string>();
        foreach (ClientTrait t in traits)
        {
            double earned = 0.0;
            // A null shown value never earns this fixed part.
            if (t.TipPercent > 0
                && shown is double s
                && s >= t.TipAtShown - 1e-9)
            {
                earned += t.TipPercent;
            }
            if (t.TipPercentPerMinuteSaved > 0
                && onTime
                && minutesSaved >= 1.0)
            {
                // Pays per whole minute saved on an on-time flight. A cap of zero or less means no
                // cap. With 0.5 per minute, 7.8 minutes and a cap of 3: min(3, 3.5) = 3.
                earned += Math.Min(
                    t.MaxMinutesTipPercent > 0
                        ? t.MaxMinutesTipPercent : double.MaxValue,
                    t.TipPercentPerMinuteSaved * Math.Floor(minutesSaved));
            }
            if (earned <= 0)
            {
                continue;
            }
            percent += earned;
            // {minutes} becomes the whole minutes saved, written in invariant culture.
            words.Add(t.TipWords.Replace("{minutes}",
                Math.Floor(minutesSaved).ToString("0",
                    System.Globalization.CultureInfo.InvariantCulture)));
        }
        if (percent <= 0)
        {
            return null;
        }

        // The summed percent is capped, then applied and rounded to whole units. Price 1250 at 4%
        // gives 50.
        decimal tip = Math.Round(price
            * (decimal)Math.Min(percent, o.MaxTipPercent) / 100m, 0);
        // A tip that rounds to zero is reported as no tip.
        return tip <= 0
            ? null
            : new TraitTip(tip, string.Join("; ", words));
    }
}
