// Stand-in for Weldelin.mDNS.Discovery, the vendor library's mDNS browser: it subscribes to service types and
// reports the instances that appear (resolved: host, port, address, TXT properties) and disappear, using
// Makaretu.Dns.Multicast for the multicast DNS traffic.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using Makaretu.Dns;

namespace Weldelin.mDNS
{
    public class Discovery : IDisposable
    {
        public delegate void ServiceResolvedDelegate(Service service);
        public delegate void ServiceLostDelegate(Service service);

        public event ServiceResolvedDelegate ServiceResolved;
        public event ServiceLostDelegate ServiceLost;

        private readonly object padlock = new object();
        private readonly List<DomainName> serviceTypes = new List<DomainName>();
        // instance name -> what has been reported for it (null: seen, not resolved yet)
        private readonly Dictionary<DomainName, Service> instances = new Dictionary<DomainName, Service>();
        // the records heard on the network, by owner name
        private readonly Dictionary<DomainName, List<ResourceRecord>> records = new Dictionary<DomainName, List<ResourceRecord>>();
        private bool started;
        private Timer requery;
        private int requeryInterval;

        internal MulticastService Mdns { get; private set; }
        internal ServiceDiscovery Sd { get; private set; }

        public Discovery()
        {
            Mdns = new MulticastService();
            Sd = new ServiceDiscovery(Mdns);
            Mdns.AnswerReceived += OnAnswerReceived;
        }

        /// <summary>Browses for instances of a service type, e.g. "_http._tcp".</summary>
        public void SubscribeTo(string serviceType)
        {
            DomainName type = DomainName.Join(new DomainName(serviceType), new DomainName("local"));
            lock (padlock)
            {
                if (!serviceTypes.Contains(type))
                    serviceTypes.Add(type);
            }
            if (started)
                Mdns.SendQuery(type, DnsClass.IN, DnsType.PTR);
        }

        public void Start()
        {
            if (started)
                return;
            Mdns.Start();
            started = true;
            requeryInterval = 1000;
            requery = new Timer(Query);
            requery.Change(0, Timeout.Infinite);
        }

        // asks for the subscribed types, and asks again as a browser keeps asking (RFC 6762 5.2): after one second,
        // then at doubling intervals up to an hour, so that an instance whose announcement was lost is still found
        private void Query(object state)
        {
            lock (padlock)
            {
                if (!started)
                    return;
                foreach (DomainName type in serviceTypes)
                    Mdns.SendQuery(type, DnsClass.IN, DnsType.PTR);
                requery.Change(requeryInterval, Timeout.Infinite);
                requeryInterval = Math.Min(requeryInterval * 2, 3600000);
            }
        }

        private void OnAnswerReceived(object sender, MessageEventArgs e)
        {
            var resolved = new List<Service>();
            var lost = new List<Service>();
            var queries = new List<Tuple<DomainName, DnsType>>();
            lock (padlock)
            {
                IEnumerable<ResourceRecord> heard = e.Message.Answers.Concat(e.Message.AdditionalRecords);
                foreach (ResourceRecord record in heard)
                {
                    if (record is PTRRecord ptr && serviceTypes.Contains(ptr.Name))
                    {
                        if (ptr.TTL == TimeSpan.Zero)
                        {
                            Service gone;
                            if (instances.TryGetValue(ptr.DomainName, out gone))
                            {
                                instances.Remove(ptr.DomainName);
                                records.Remove(ptr.DomainName);
                                if (gone != null)
                                    lost.Add(gone);
                            }
                        }
                        else if (!instances.ContainsKey(ptr.DomainName))
                        {
                            instances[ptr.DomainName] = null;
                        }
                        continue;
                    }
                    List<ResourceRecord> list;
                    if (!records.TryGetValue(record.Name, out list))
                        records[record.Name] = list = new List<ResourceRecord>();
                    list.RemoveAll(r => r.Type == record.Type && (record.Type != DnsType.A || ((ARecord)r).Address.Equals(((ARecord)record).Address)));
                    if (record.TTL != TimeSpan.Zero)
                        list.Add(record);
                }

                foreach (DomainName instance in instances.Keys.ToList())
                {
                    Service service = Resolve(instance, queries);
                    if (service == null)
                        continue;
                    Service before = instances[instance];
                    if (before == null || !before.SameAs(service))
                    {
                        instances[instance] = service;
                        resolved.Add(service);
                    }
                }
            }
            foreach (Tuple<DomainName, DnsType> query in queries)
                Mdns.SendQuery(query.Item1, DnsClass.IN, query.Item2);
            foreach (Service service in lost)
                ServiceLost?.Invoke(service);
            foreach (Service service in resolved)
                ServiceResolved?.Invoke(service);
        }

        // SRV and TXT of the instance, and the IPv4 address of the SRV target; asks for what is missing
        private Service Resolve(DomainName instance, List<Tuple<DomainName, DnsType>> queries)
        {
            List<ResourceRecord> own;
            records.TryGetValue(instance, out own);
            SRVRecord srv = own == null ? null : own.OfType<SRVRecord>().FirstOrDefault();
            TXTRecord txt = own == null ? null : own.OfType<TXTRecord>().FirstOrDefault();
            if (srv == null)
                queries.Add(Tuple.Create(instance, DnsType.SRV));
            if (txt == null)
                queries.Add(Tuple.Create(instance, DnsType.TXT));
            if (srv == null || txt == null)
                return null;
            List<ResourceRecord> host;
            records.TryGetValue(srv.Target, out host);
            ARecord a = host == null ? null : host.OfType<ARecord>().FirstOrDefault();
            if (a == null)
            {
                queries.Add(Tuple.Create(srv.Target, DnsType.A));
                return null;
            }
            var properties = new Dictionary<string, string>();
            foreach (string item in txt.Strings)
            {
                int equals = item.IndexOf('=');
                if (equals > 0)
                    properties[item.Substring(0, equals)] = item.Substring(equals + 1);
                else if (item != "")
                    properties[item] = "";
            }
            return new Service
            {
                Name = instance.Labels[0],
                ServiceName = srv.Target.ToString(),
                Port = srv.Port,
                PhysicalDevice = new Device { HostNameIP4 = new HostName(a.Address) },
                Properties = properties
            };
        }

        public void Dispose()
        {
            Mdns.AnswerReceived -= OnAnswerReceived;
            lock (padlock)
            {
                started = false;
                requery?.Dispose();
            }
            Sd.Dispose();
            Mdns.Stop();
            Mdns.Dispose();
        }
    }
}
