// Stand-in for IIS's Microsoft.Web.Administration, written from this project's calls (src/IIS.cs, src/Web/IIS.cs).
// Sites and application pools are kept in a small JSON file (IIS_STANDIN_FILE, else PridaRen.IIS.json in the
// temp folder) so that create, exists, stop and start agree across ServerManager instances and processes.
using System.Text.Json;

namespace Microsoft.Web.Administration
{
    public enum ObjectState { Starting, Started, Stopping, Stopped, Unknown }

    public class ServerManager
    {
        internal static string StateFile => Environment.GetEnvironmentVariable("IIS_STANDIN_FILE") ?? Path.Combine(Path.GetTempPath(), "PridaRen.IIS.json");

        internal sealed class Store
        {
            public Dictionary<string, Site> Sites { get; set; } = new(StringComparer.OrdinalIgnoreCase);
            public Dictionary<string, ApplicationPool> Pools { get; set; } = new(StringComparer.OrdinalIgnoreCase);
        }

        private readonly Store store;
        public SiteCollection Sites { get; }
        public ApplicationPoolCollection ApplicationPools { get; }

        public ServerManager()
        {
            store = File.Exists(StateFile) ? JsonSerializer.Deserialize<Store>(File.ReadAllText(StateFile)) ?? new() : new();
            store.Sites = new(store.Sites, StringComparer.OrdinalIgnoreCase);
            store.Pools = new(store.Pools, StringComparer.OrdinalIgnoreCase);
            Sites = new SiteCollection(store);
            ApplicationPools = new ApplicationPoolCollection(store);
        }

        public void CommitChanges()
        {
            File.WriteAllText(StateFile, JsonSerializer.Serialize(store));
        }
    }

    public class SiteCollection
    {
        private readonly ServerManager.Store store;
        internal SiteCollection(ServerManager.Store store) { this.store = store; }

        public Site? this[string name] => store.Sites.TryGetValue(name, out var s) ? s : null;

        // A new site starts at once, with an application pool of its own name
        public Site Add(string name, string physicalPath, int port)
        {
            if (store.Sites.ContainsKey(name))
                throw new ArgumentException($"Cannot add duplicate collection entry of type 'site' with unique key attribute 'name' set to '{name}'");
            if (store.Sites.Values.Any(s => s.Port == port))
                throw new ArgumentException($"The port {port} is already bound to another site");
            var site = new Site { Name = name, PhysicalPath = physicalPath, Port = port, State = ObjectState.Started };
            store.Sites[name] = site;
            store.Pools.TryAdd(name, new ApplicationPool { Name = name, State = ObjectState.Started });
            return site;
        }
    }

    public class Site
    {
        public string Name { get; set; } = "";
        public string PhysicalPath { get; set; } = "";
        public int Port { get; set; }
        public ObjectState State { get; set; }

        /// <summary>
        /// In this stub, Start and Stop only set State in this instance's memory, and other
        /// instances and processes see the change after CommitChanges, whereas IIS acts on the
        /// running site at once.
        /// </summary>
        public ObjectState Start() => State = ObjectState.Started;
        public ObjectState Stop() => State = ObjectState.Stopped;
    }

    public class ApplicationPoolCollection
    {
        private readonly ServerManager.Store store;
        internal ApplicationPoolCollection(ServerManager.Store store) { this.store = store; }

        public ApplicationPool? this[string name] => store.Pools.TryGetValue(name, out var p) ? p : null;
    }

    public class ApplicationPool
    {
        public string Name { get; set; } = "";
        public ObjectState State { get; set; }

        /// <summary>
        /// As with Site, the pool's state changes only in memory until CommitChanges, unlike IIS,
        /// which starts or stops the pool at once.
        /// </summary>
        public ObjectState Start() => State = ObjectState.Started;
        public ObjectState Stop() => State = ObjectState.Stopped;
    }
}
