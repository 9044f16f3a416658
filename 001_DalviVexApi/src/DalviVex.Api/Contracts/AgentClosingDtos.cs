/*
 * Immutable records carrying agent closing data: a dashboard with a selected user, current summary
 * and history, plus closing requests, their results and single operations.
 */
namespace DalviVex.Api.Contracts;

public sealed record AgentClosingDashboard(
    long SelectedUserNo,
    string SelectedUserName,
    bool CanSelectUser,
    IReadOnlyList<AgentClosingUser> Users,
    AgentClosingSummary Current,
    IReadOnlyList<AgentClosingHistoryItem> History);

/// <summary>
/// SelectedUserNo is nullable, so a request may leave it out, while UserNo always carries a value.
/// </summary>
public sealed record AgentClosingRequest(long UserNo, long? SelectedUserNo);

public sealed record AgentClosingResponse(long ClosingNo, DateTime Date, AgentClosingSummary ClosedMovement);

public sealed record AgentClosingOperation(
    string OperationType,
    long DocumentNo,
    DateTime Date,
    string Party,
    decimal Amount);
