// Stand-in for the maker's local repository service: the printing service record is a JSON file in <ApplicationData>/Garvovex/Repository.
using System;
using System.Collections.Concurrent;
using System.IO;
using Newtonsoft.Json;
using Garvovex.Printing.Sense.Domain.Model;

namespace Garvovex.Printing.Sense.Repository
{
    public class RegistrationResult
    {
        public Guid value;
    }

    public interface ILocalRepositoryClient
    {
        RegistrationResult RegisterNotificationEndpoint(string typeName, string callbackUri);
        void UnregisterNotificationHandle(string handle);
        PrintingService FetchPrintingSettings();
        ServerNodeConfiguration FetchServerNodeCofiguration(Guid id);
    }

    public class LocalRepositoryClient : ILocalRepositoryClient
    {
        public static readonly string RepositoryFile = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Garvovex", "Repository", "PrintingService.json");

        public ConcurrentDictionary<Guid, string> Registrations { get; } = new ConcurrentDictionary<Guid, string>();

        public RegistrationResult RegisterNotificationEndpoint(string typeName, string callbackUri)
        {
            var id = Guid.NewGuid();
            Registrations[id] = typeName + " " + callbackUri;
            return new RegistrationResult { value = id };
        }

        public void UnregisterNotificationHandle(string handle) => Registrations.TryRemove(Guid.Parse(handle), out _);

        public PrintingService FetchPrintingSettings() =>
            File.Exists(RepositoryFile) ? JsonConvert.DeserializeObject<PrintingService>(File.ReadAllText(RepositoryFile)) : null;

        public ServerNodeConfiguration FetchServerNodeCofiguration(Guid id)
        {
            var configuration = FetchPrintingSettings()?.ServerNodeConfiguration;
            return configuration?.ID == id ? configuration : null;
        }
    }
}
