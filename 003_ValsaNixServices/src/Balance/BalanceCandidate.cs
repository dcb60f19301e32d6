/*
 * Holds one candidate's issue ids, actions, applicability, edit cost and note as one immutable
 * value.
 */
using System.Collections.Generic;

namespace ValsaNix.Services.Balance;

public sealed record BalanceCandidate(
	string Id,
	IReadOnlyList<string> IssueIds,
	IReadOnlyList<BalanceAction> Actions,
	string Applicability,
	double EditCost,
	string Note);
