/*
 * Immutable response record holding an opening inventory document's identifiers, date and amounts.
 */
namespace DalviVex.Api.Contracts;

public sealed record OpeningInventoryResponse(
    long DocumentNo,
    long SequenceNo,
    DateTime DocumentDate,
    decimal BeforeTax,
    decimal Tax,
    decimal Total);
