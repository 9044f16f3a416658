/*
 * Holds the connection string each query method passes to a new NpgsqlConnection.
 */
using System.Data;
using System.Xml.Linq;
using System.Net.Http.Json;
using Npgsql;
using NpgsqlTypes;
using DalviVex.Api.Contracts;
namespace DalviVex.Api.Data
{
    public sealed partial class OracleSalesGateway : IOracleSalesGateway
    {
        private readonly string _connectionString;
}
}
