/*
 * Immutable record summarising one sale; only its customer number and name are declared nullable.
 */
using System;

namespace DalviVex.Api.Contracts;

public sealed record SaleSearchItem(
    long    SaleNo,
    string  InvoiceNo,
    DateTime Date,
    int     TypeOp,
    long?   CustomerNo,
    string? CustomerName,
    decimal GrandTotal,
    string  ItemSummary);
