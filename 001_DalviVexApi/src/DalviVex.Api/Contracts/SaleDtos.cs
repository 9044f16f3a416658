/*
 * Defines two enums: retail or wholesale sale mode, and cash or credit payment type.
 */
namespace DalviVex.Api.Contracts;

public enum SaleMode
{
    Retail,
    Wholesale
}

public enum SalePaymentType
{
    Cash,
    Credit
}
