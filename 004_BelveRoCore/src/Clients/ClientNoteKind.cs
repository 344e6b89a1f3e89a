/*
 * Two ClientNoteKind values; a default-initialised field reads as Thanks.
 */
namespace BelveRo.Core.Clients;

public enum ClientNoteKind
{
    Thanks,
    Complaint,
}
