namespace BelveRo.Data;

/// <summary>On the server's request the host lends a brand-new Operator one of its eligible sandbox aircraft free for ninety days - a type it can actually fly
/// and one it has not already been lent; at most three at a time and no Operator twice over. The starter Operator is IMPLEMENTED
/// - its eligible covers its held ratings.</summary>
public interface IStarterService
{
    /// <summary>What the sim could still lend this Operator's pilot: the types its held ratings cover with an eligible sandbox aircraft it does not already hold, and whether it
    /// is at the starter-lease cap. WHETHER it should ask is no longer the desktop's to price: the server compares the pilot's own aircraft with the new job before the offer
    /// window shows it - starter, fleet job and passenger job alike - so this answer is the state that ask would not settle. Server-only;
    /// ReadOnly - it changes nothing.</summary>
    [Online(OnlineRun.Server, ReadOnly = true)]
    Task<StarterState> StarterAsync(CancellationToken ct = default);

    /// <summary>Put up for a term the pilot could not otherwise crew: the server checks its own records (the eligible type set, the cap, who already holds one) and lends one the company
    /// has not had - the aircraft's name entry when the pilot asked, otherwise "the aircraft deciding; the Operator answers after" (the host's lens decides
    /// and the Operator hears from the captain). Names anything missing instead.</summary>
    [Online(OnlineRun.Server)]
    Task<IReadOnlyList<string>> TakeStarterLeaseAsync(string typeName, CancellationToken ct = default);
}
