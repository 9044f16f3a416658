/*
 * Defines a request carrying a user number and a compliance test code.
 */
using DalviVex.Api.Contracts;

namespace DalviVex.Api.Zatca;

public sealed record ZatcaComplianceRunRequest(long UserNo, string TestCode);
