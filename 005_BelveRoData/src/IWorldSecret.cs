namespace BelveRo.Data;

/// <summary>The world's secret — the number that names the co-op's game and seeds it.</summary>
public interface IWorldSecret
{
 ///Read by both the boundary and the seed inputs, so it's cached: EF gives each <c>SaveDbContext</c>
 /// its own state, and the first write shifts the token the next read pulls — the word it's cached
 /// BEFORE the first write, which is one statement's behaviour, not the contract. Read before the
 /// write (or this copy cached from before it) names a different company and seed every request.
 [Online(OnlineRun.NotOnline, "The world's secret is the server's alone: it's never sent to a client.")]
 ValueTask<long> SeedAsync(CancellationToken ct = default);
}
