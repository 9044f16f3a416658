using System;
using System.Collections.Generic;
namespace DalviVex.Api.Contracts;

/// <summary>One line of the Daily Invoice Register — a single invoice with its items.</summary>
public sealed record InvoiceRegisterRow(
    long InvoiceNo, string ReferenceNo, DateTime Date, int OperationType, string OperationName,
    long? PartyNo, string PartyName, string? TaxNumber,
    decimal? TotalQuantity, long? WarehouseNo, string WarehouseName,
    decimal? NetAmount, decimal? TaxAmount, decimal? TotalAmount,
    string Items, string UserName, string? DataIssue = null);

/// <summary>Party and user lookup data for the Daily Invoice Register.</summary>
public sealed record InvoiceRegisterSetup(IReadOnlyList<MasterLookup> Parties, IReadOnlyList<MasterLookup> Users);
