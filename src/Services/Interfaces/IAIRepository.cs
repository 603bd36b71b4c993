/*
 * Exposes the shared telemetry client, which can be replaced through its setter.
 */
using Microsoft.ApplicationInsights;

namespace Services.Interfaces
{
    public  interface IAIRepository
    {

         TelemetryClient GetTelemetryClient { get; set; }

    }
}
