/*
 * Exposes the current printing service settings and service, raises NewSettingsReceived, and has
 * methods to start, to listen for settings changes and to fetch the current service.
 */
using System;
using Garvovex.Printing.Sense.Domain.Model;

namespace Garvovex.Printing.Sense.Service.ServerMode
{
    public interface ISettingsHandler
    {
        event EventHandler NewSettingsReceived;
        PrintingServiceSettings CurrentSettings { get; }
        PrintingService CurrentService { get; }
        void Start();
        void StartListeningForSettingsChanges();
        void GetCurrentService();
    }
}
