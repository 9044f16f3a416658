/*
 * Immutable record pairing a user number with a display name.
 */
namespace DalviVex.Api.Contracts;

public sealed record AgentClosingUser(
    long UserNo,
    string Name
);
