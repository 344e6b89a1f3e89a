/*
 * When the shell offers the tablet app to MSFS 2024, as a small state machine over what EfbInstall
 * finds. Nothing to do, or no sim: done. The sim running: say once per bundled version that the app
 * goes in when the sim closes, then wait. Something to put in: wait while anything would be
 * interrupted, then ask, or copy without asking when the player already said yes and only the sim
 * starting again stopped the copy. A copy made starts the offer afresh.
 */
namespace BelveRo.App.Shell;

/// <summary>The tablet app's offer: which step comes next.</summary>
internal sealed class TabletAppOffer
{
    public enum Step { Done, Wait, SayAndWait, Ask, Copy }

    /// <summary>The version already said to wait for the sim to close.</summary>
    private string? _said;

    /// <summary>The version the player said yes to, whose copy waits for the sim.</summary>
    private string? _agreed;

    public Step Next(EfbInstall.Need need, string? bundled, bool calm)
    {
        switch (need)
        {
            case EfbInstall.Need.SimRunning:
                if (_said == bundled) return Step.Wait;
                _said = bundled;
                return Step.SayAndWait;
            case EfbInstall.Need.FirstInstall or EfbInstall.Need.Update or EfbInstall.Need.Repair:
                if (!calm) return Step.Wait;
                return _agreed is not null && _agreed == bundled ? Step.Copy : Step.Ask;
            default:
                return Step.Done;
        }
    }

    /// <summary>A copy failed: true when it waits for the sim (started again meanwhile), the yes kept for then.</summary>
    public bool CopyFailed(string? bundled, bool simStartedAgain)
    {
        if (!simStartedAgain) return false;
        _agreed = bundled;
        return true;
    }

    /// <summary>The copy went in (the sim's copy is now the bundled one, so EfbInstall needs nothing more).</summary>
    public void Copied()
    {
        _agreed = null;
        _said = null;
    }
}
