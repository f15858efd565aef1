/*
 * Event that wraps a WebServiceAvailability value so subscribers receive the web service's current
 * availability.
 */
using Scribe.Common.Models.WebAPI;

namespace Scribe.Common.Events;

public class WebServiceAvailabilityEvent
{
    public WebServiceAvailability Availability { get; }

    public WebServiceAvailabilityEvent(WebServiceAvailability availability)
    {
        Availability = availability;
    }
}
