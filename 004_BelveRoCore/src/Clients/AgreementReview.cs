/*
 * AgreementReview values with default numbering; TooFew is zero and the default.
 */
namespace BelveRo.Core.Clients;

public enum AgreementReview
{
    TooFew,
    Fine,
    Under,
}
