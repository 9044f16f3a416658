/*
 * Declares two records: a vault status snapshot with readiness, algorithm, key version, secret
 * count, portability and a note, and a stored secret's id with its fingerprint.
 */
using System.Security.Cryptography;
using Microsoft.Extensions.Configuration;
using Npgsql;
using NpgsqlTypes;
namespace DalviVex.Api.Zatca;
public sealed record ZatcaVaultStatus(bool Ready,string Algorithm,int KeyVersion,int StoredSecrets,bool PortableWithDatabase,string SecurityNote);
public sealed record ZatcaStoredSecret(long Id,string Fingerprint);
