/*
 * Immutable record carrying one tailoring field definition to save, with two labels, an option
 * list, sort order and active flag.
 */
using System.Collections.Generic;

namespace DalviVex.Api.Contracts;

public sealed record TailoringFieldSaveRequest(
    long UserNo,
    string FieldKey,
    string LabelAr,
    string LabelEn,
    string Section,
    string ValueType,
    string UnitLabel,
    IReadOnlyList<string> Options,
    int SortOrder,
    bool Active);
