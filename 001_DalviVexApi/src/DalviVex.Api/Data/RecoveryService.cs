/*
 * Carries one recovery request: its id, a proof string and an optional user name.
 */
using System.Security.Cryptography;
using Npgsql;
using NpgsqlTypes;

namespace DalviVex.Api.Data;

public sealed record RecoveryClientRequest(Guid RequestId, string Proof, string? UserName);
