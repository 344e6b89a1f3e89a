namespace BelveRo.Data.Efb;

/// <summary>
/// One service the cab offers when asked — its key, its label, the line the command
/// asks into the open. The Target, when present, opens a destination line above the
/// command that names where the service goes.
/// </summary>
public sealed record EfbAction(
    string Id, string Label, string Confirm,
    IReadOnlyList<EfbChoice>? Choices = null,
    string Note = "", string? Target = null,
    string? Elsewhere = null);

/// <summary>One settled answer to a purser's command — what the cab is telling the room.</summary>
public sealed record EfbReply(string Id, string Text, string Tone, bool Pending = false);

/// <summary>
/// One purser's command, from the tablet — the action key, the choice made under it, the
/// target a record service names. The seq rides the envelope's seq/ack pairing: a 0 is a
/// fresh command, carrying that client's next sequence number; a nonzero seq is a
/// reconnect replay, answered from the replies it holds or not at all.
/// </summary>
public sealed record EfbRequest(
    int V, string Id, string Action, string? Choice = null,
    string? Target = null, long Seq = 0);

/// <summary>
/// One cab summons, to every tablet aboard — the cab taking a record the Photographer has
/// on the new camera. Anyone with a cab tablet open sees the pull; the first to act
/// clears it for everyone, and a tablet that finds the ask already answered (the page
/// carries its state) simply draws the footnote. V names the shape, so a broad page can
/// be asked after.
/// </summary>
public sealed record EfbRecordAsk(int V, long Ask, string Since);
