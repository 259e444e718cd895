/*
 * Tracks debug agents that advertise the "_telsaren-debug._tcp" service over multicast DNS, and
 * keeps them in a map keyed by instance name. Start begins listening and asks for service
 * instances. Each instance found triggers SRV and TXT queries. Every incoming answer is parsed by
 * ExtractAgents, and new or changed agents are stored and raise AgentFound. Shutdown announcements
 * remove entries and raise AgentLost. The callbacks and the Agents snapshot share the map under
 * one lock, and Dispose detaches the handlers before stopping and releasing the multicast service.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Makaretu.Dns;

namespace Telsaren.Studio.Services;

public sealed class AgentDiscoveryService : IDisposable
{
    private const string ServiceType = "_telsaren-debug._tcp";

    private readonly MulticastService _mdns = new();
    private readonly ServiceDiscovery _serviceDiscovery;
    /// <summary>
    /// The key is the first DNS label of the SRV name. Because the comparer ignores case, "Lab-PC"
    /// and "lab-pc" refer to the same entry.
    /// </summary>
    private readonly Dictionary<string, DiscoveredAgent> _agents = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _lock = new();
    private bool _disposed;

    public event Action<DiscoveredAgent>? AgentFound;
    public event Action<string>? AgentLost;

    public IReadOnlyList<DiscoveredAgent> Agents
    {
        get
        {
            // Returns a copied list, so callers can enumerate it while answer callbacks keep
            // changing the map.
            lock (_lock) return [.. _agents.Values];
        }
    }

    public AgentDiscoveryService()
    {
        // Discovery is built on the same multicast service, so its queries and the SendQuery calls
        // below go through one instance.
        _serviceDiscovery = new ServiceDiscovery(_mdns);
        _mdns.AnswerReceived += OnAnswerReceived;
        _serviceDiscovery.ServiceInstanceDiscovered += OnServiceInstanceDiscovered;
        _serviceDiscovery.ServiceInstanceShutdown += OnServiceInstanceShutdown;
    }

    private void OnServiceInstanceDiscovered(object? sender, ServiceInstanceDiscoveryEventArgs e)
    {
        if (_disposed)
            return;

        // The replies to these queries come back through AnswerReceived, where OnAnswerReceived
        // turns them into agents.
        _mdns.SendQuery(e.ServiceInstanceName, DnsClass.IN, DnsType.SRV);
        _mdns.SendQuery(e.ServiceInstanceName, DnsClass.IN, DnsType.TXT);
    }

    private void OnServiceInstanceShutdown(object? sender, ServiceInstanceShutdownEventArgs e)
    {
        if (_disposed)
            return;

        // Uses the same first-label key as ExtractAgents, so a shutdown removes exactly the entry
        // that the answers created.
        var instanceName = e.ServiceInstanceName.Labels[0];
        var removed = false;

        lock (_lock)
        {
            removed = _agents.Remove(instanceName);
        }

        // The event is raised after the lock is released, so handlers never run while holding it.
        if (removed)
            AgentLost?.Invoke(instanceName);
    }

    public void Start()
    {
        if (_disposed)
            return;

        // The multicast service must be started before the query, or there is nothing listening
        // for the replies.
        _mdns.Start();
        _serviceDiscovery.QueryServiceInstances(ServiceType);
    }

    public void Refresh()
    {
        if (_disposed)
            return;

        lock (_lock)
        {
            // After clearing, every agent that replies counts as new and raises AgentFound again.
            // No AgentLost is raised for the entries that were cleared.
            _agents.Clear();
        }

        _serviceDiscovery.QueryServiceInstances(ServiceType);
    }

    private void OnAnswerReceived(object? sender, MessageEventArgs e)
    {
        if (_disposed)
            return;

        foreach (var agent in ExtractAgents(e.Message))
        {
            var added = false;

            lock (_lock)
            {
                // Identical repeated answers neither overwrite the entry nor raise AgentFound
                // again. Only a new name or a changed field does.
                if (!_agents.TryGetValue(agent.InstanceName, out var existing) ||
                    HasChanged(existing, agent))
                {
                    _agents[agent.InstanceName] = agent;
                    added = true;
                }
            }

            if (added)
                AgentFound?.Invoke(agent);
        }
    }

    internal static IReadOnlyList<DiscoveredAgent> ExtractAgents(Message message)
    {
        // All three sections are read, because the SRV, TXT and address records for one instance
        // can arrive in different sections of the same message.
        var records = GetAllRecords(message).ToList();
        var agents = new List<DiscoveredAgent>();

        foreach (var srv in records.OfType<SRVRecord>())
        {
            // This is a substring match on the full name, so any name that contains the service
            // type passes.
            if (!IsTelsarenServiceRecord(srv.Name))
                continue;

            // The first label is the instance name. In "lab-pc._telsaren-debug._tcp.local" it is
            // "lab-pc", and this is the dictionary key, compared case-insensitively.
            var instanceName = srv.Name.Labels[0];
            if (string.IsNullOrWhiteSpace(instanceName))
                continue;

            // The trailing dot is trimmed so the target compares equal to the address-record
            // names, which are normalised the same way.
            var targetHost = NormaliseDomainName(srv.Target);
            var (platform, version) = FindTxtProperties(records, srv.Name);

            agents.Add(new DiscoveredAgent
            {
                InstanceName = instanceName,
                Host = ResolveHost(records, targetHost),
                Port = srv.Port,
                Platform = platform,
                Version = version
            });
        }

        return agents;
    }

    private static IEnumerable<ResourceRecord> GetAllRecords(Message message)
        => message.Answers.Concat(message.AuthorityRecords).Concat(message.AdditionalRecords);

    private static bool IsTelsarenServiceRecord(DomainName name)
        => NormaliseDomainName(name).Contains(ServiceType, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Only TXT records whose name matches the SRV name count. A later key overwrites an earlier
    /// one, and a missing key stays null. For example, "platform=linux" yields "linux".
    /// </summary>
    private static (string? platform, string? version) FindTxtProperties(
        IEnumerable<ResourceRecord> records,
        DomainName serviceName)
    {
        string? platform = null;
        string? version = null;
        var normalisedServiceName = NormaliseDomainName(serviceName);

        foreach (var txt in records.OfType<TXTRecord>())
        {
            if (!NormaliseDomainName(txt.Name).Equals(
                    normalisedServiceName,
                    StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            foreach (var value in txt.Strings)
            {
                if (value.StartsWith("platform=", StringComparison.OrdinalIgnoreCase))
                    platform = value["platform=".Length..];
                else if (value.StartsWith("version=", StringComparison.OrdinalIgnoreCase))
                    version = value["version=".Length..];
            }
        }

        return (platform, version);
    }

    private static string ResolveHost(IEnumerable<ResourceRecord> records, string targetHost)
    {
        var address = records
            .OfType<AddressRecord>()
            .Where(a => NormaliseDomainName(a.Name).Equals(targetHost, StringComparison.OrdinalIgnoreCase))
            .Select(a => a.Address)
            .OrderBy(GetAddressPriority)
            .FirstOrDefault();

        return address?.ToString() ?? targetHost;
    }

    /// <summary>
    /// Lower ranks are preferred: private IPv4 is 0, other IPv4 is 1, non-link-local IPv6 is 2,
    /// link-local IPv6 is 3, and anything else is 4.
    /// </summary>
    private static int GetAddressPriority(IPAddress address)
    {
        if (address.AddressFamily == AddressFamily.InterNetwork)
            return IsPrivateIPv4(address) ? 0 : 1;

        if (address.AddressFamily == AddressFamily.InterNetworkV6)
            return address.IsIPv6LinkLocal ? 3 : 2;

        return 4;
    }

    private static bool IsPrivateIPv4(IPAddress address)
    {
        var bytes = address.GetAddressBytes();
        // Matches 10.x.x.x, 192.168.x.x and 172.16.x.x through 172.31.x.x.
        return bytes[0] == 10 ||
               (bytes[0] == 192 && bytes[1] == 168) ||
               (bytes[0] == 172 && bytes[1] >= 16 && bytes[1] <= 31);
    }

    private static string NormaliseDomainName(DomainName name)
        => name.ToString().TrimEnd('.');

    /// <summary>
    /// Host compares case-insensitively, while platform and version compare exactly, with two nulls
    /// counting as equal.
    /// </summary>
    private static bool HasChanged(DiscoveredAgent existing, DiscoveredAgent current)
        => !existing.Host.Equals(current.Host, StringComparison.OrdinalIgnoreCase) ||
           existing.Port != current.Port ||
           !string.Equals(existing.Platform, current.Platform, StringComparison.Ordinal) ||
           !string.Equals(existing.Version, current.Version, StringComparison.Ordinal);

    public void Dispose()
    {
        if (_disposed)
            return;

        // The flag is set first so callbacks that arrive during teardown return early.
        _disposed = true;
        _mdns.AnswerReceived -= OnAnswerReceived;
        _serviceDiscovery.ServiceInstanceDiscovered -= OnServiceInstanceDiscovered;
        _serviceDiscovery.ServiceInstanceShutdown -= OnServiceInstanceShutdown;

        lock (_lock)
        {
            _agents.Clear();
        }

        // Each teardown step has its own try, so a failure in one still lets the later steps run.
        try { _mdns.Stop(); }
        catch { }

        try { _serviceDiscovery.Dispose(); }
        catch { }

        try { _mdns.Dispose(); }
        catch { }

        // Dropping the subscribers releases the references the handlers hold.
        AgentFound = null;
        AgentLost = null;
    }
}
