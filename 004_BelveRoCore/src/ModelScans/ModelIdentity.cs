/*
 * Names how an aircraft model was matched, by which field, the decision reached, and where its
 * package came from.
 */
namespace BelveRo.Core.ModelScans;

public enum ModelMatchBy { Key, Package, Title }

public enum ModelDecision { None, Matched, NotType, NewType, ResearchPending }

public enum ModelPackageSource { Unknown, Official, Streamed, Community }
