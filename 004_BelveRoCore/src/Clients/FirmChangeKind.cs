/*
 * FirmChangeKind values Office and Takeover, numbered zero and one.
 */
namespace BelveRo.Core.Clients;

public enum FirmChangeKind
{
    Office,
    Takeover,
}
