namespace DalviVex.Api.Contracts;

/// <summary>Body for admin ZATCA re-initialization.</summary>
public sealed record ZatcaReinitializeRequest(long UserNo, string Confirmation);
