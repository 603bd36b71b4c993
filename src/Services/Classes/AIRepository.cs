/*
 * Builds one telemetry client on the first read of GetTelemetryClient, gives it a random session
 * id and records an Application Start event. Later reads return that same client.
 */
using Microsoft.ApplicationInsights;
using Services.Interfaces;
using System;
using System.ComponentModel.Composition;

namespace Services.Classes
{
    [Export(typeof(IAIRepository))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    public class AIRepository : IAIRepository
    {
        TelemetryClient telemetryClient;
        public TelemetryClient GetTelemetryClient
        {
            get
            {
                if (telemetryClient == null)
                {
                    telemetryClient = new TelemetryClient();

                    telemetryClient.InstrumentationKey = "YOUR-INSTRUMENTATION-KEY";
                    telemetryClient.Context.Session.Id = Guid.NewGuid().ToString();

                    telemetryClient.TrackEvent("Application Start");
                }
                return telemetryClient;

            }
            // A client assigned here skips that setup, and assigning null makes the next read
            // build a new one.
            set
            {
                telemetryClient = value;
            }
        }
    }
}
