namespace DalviVex.Api.Contracts;

/// <summary>Auto-parts reference row (brand or model).</summary>
public sealed record AutoPartsLookup(long No, string Name, long? BrandNo = null);
