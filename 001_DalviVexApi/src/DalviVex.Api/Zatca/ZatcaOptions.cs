namespace DalviVex.Api.Zatca;

// Settings section "Zatca": the worker's switch, batch and polling interval, and the base URL of ZATCA's Fatoora
// portal for each environment an EGS unit can be onboarded in (zatca_egs_units.environment: SIMULATION, SANDBOX,
// PRODUCTION), for example "https://gw-fatoora.zatca.gov.sa/e-invoicing/simulation".
public sealed class ZatcaOptions
{
    public bool WorkerEnabled { get; set; }
    public int BatchSize { get; set; }
    public int PollSeconds { get; set; }
    public Dictionary<string, string> Environments { get; set; } = [];
}
