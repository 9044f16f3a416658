/*
 * Immutable records that carry a person's measurements, a line's measurement details and field
 * descriptions; they hold data only, with no logic.
 */
namespace DalviVex.Api.Contracts;

/// <summary>
/// Measurements is required, while Specifications defaults to null when omitted.
/// </summary>
public sealed record TailoringPersonSaveRequest(
    long UserNo,
    long CustomerNo,
    long? PersonNo,
    string PersonName,
    string RelationName,
    string MeasurementUnit,
    IReadOnlyDictionary<string, decimal> Measurements,
    IReadOnlyDictionary<string, string>? Specifications = null);

/// <summary>
/// PersonNo, PersonName and MeasurementUnit may all be null, and Specifications and
/// FieldDefinitions default to null, so readers must check them.
/// </summary>
public sealed record TailoringLineDetails(
    long? PersonNo,
    string? PersonName,
    string? MeasurementUnit,
    IReadOnlyDictionary<string, decimal> Measurements,
    IReadOnlyDictionary<string, string>? Specifications = null,
    IReadOnlyList<TailoringFieldDefinition>? FieldDefinitions = null);

/// <summary>
/// Options is a list of strings, and SortOrder is an int.
/// </summary>
public sealed record TailoringFieldDefinition(
    string FieldKey,
    string LabelAr,
    string LabelEn,
    string Section,
    string ValueType,
    string UnitLabel,
    IReadOnlyList<string> Options,
    int SortOrder,
    bool Active);
