/*
 * Holds one service's identifying strings, its SCPD, control and event subscription URLs, and its
 * state variables. The identifiers are fixed at construction, while the URLs and the variable
 * array stay settable so parsing can fill them in later.
 */
using System;

namespace CALSARIX.Devices.Discovery.MicroUPnP
{
    class UPnPService
    {

        internal String Domain { get; private set; }
        internal String ServiceType { get; private set; }
        internal String ServiceId { get; private set; }
        internal String ServiceIdDomain { get; private set; }
        internal String ScpdUrl { get; set; }
        internal String ControlUrl { get; set; }
        internal String EventsSubUrl { get; set; }
        internal UPnPVariable[] Variables { get; set; }

        public UPnPService(String domain, String serviceType,
                     String serviceId, String serviceIdDomain,
                     params UPnPVariable[] variables)
        {
            Domain = domain;
            ServiceType = serviceType;
            ServiceId = serviceId;
            ServiceIdDomain = serviceIdDomain;
            // When no variable arguments are passed, params supplies an empty array here.
            Variables = variables;
        }
    }
}
