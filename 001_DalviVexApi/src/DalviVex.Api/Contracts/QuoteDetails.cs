/*
 * Immutable record that carries one quote's header details, grand total and line items together as
 * a single value.
 */
using System;
using System.Collections.Generic;

namespace DalviVex.Api.Contracts;

/// <summary>
/// The customer number and contact fields are nullable, so a quote can hold no linked customer.
/// </summary>
public sealed record QuoteDetails(
    long                    QuoteNo,
    string?                 QuoteReference,
    DateTime                Date,
    long?                   CustomerNo,
    string?                 CustomerName,
    string?                 MobileNo,
    string?                 TaxNumber,
    SaleMode                Mode,
    string?                 Notes,
    decimal                 GrandTotal,
    IReadOnlyList<QuoteLine> Lines);
