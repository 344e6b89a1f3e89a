/*
 * Keeps the current company id in an AsyncLocal, so it flows into code awaited or started within a
 * scope, and changes made there don't flow back to the caller.
 */
namespace BelveRo.Data;

using System.Threading;

/// Holds which company the current asynchronous flow works for.
public static class CompanyScope
{
    private static readonly AsyncLocal<System.Guid?> Scoped = new();

    /// The company the current flow is scoped to; null outside any scope.
    public static System.Guid? Current => Scoped.Value;

    /// Stamps the asking scope as working for companyId; returns a disposable that restores the prior value when done.
    public static System.IDisposable For(System.Guid companyId)
    {
        var previous = Scoped.Value;
        Scoped.Value = companyId;
        return new Restore(previous);
    }

    private sealed class Restore : System.IDisposable
    {
        private readonly System.Guid? previous;
        private bool _done;
        public Restore(System.Guid? previous) => this.previous = previous;

        /// <summary>
        /// Repeated Dispose does nothing. Nested scopes should be disposed innermost first: after
        /// For(A) then For(B), disposing B restores A, then disposing A restores null.
        /// </summary>
        public void Dispose()
        {
            if (_done)
                return;
            _done = true;
            Scoped.Value = previous;
        }
    }
}
