/*
 * Measures latency to a fixed list of twelve hosts and to the local default gateway, and returns a
 * PingResult with loss, min, max, average and jitter. Get picks a list entry by id. ProbeAsync
 * resolves the host and sends a run of ICMP echoes; when none answer, it times one TCP connect to
 * port 443 through TcpConnectMs. ProbeGatewayAsync finds the first IPv4 gateway on an active
 * non-loopback interface and pings it five times. Failures are written into PingResult.Error
 * rather than thrown, so callers read the result object instead of catching.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading.Tasks;
using DallaTo.Core;

namespace DallaTo.Services.Diagnostics
{
    /// <summary>
    /// Servidores de gaming y ping real. Mide con ICMP y si el firewall lo
    /// bloquea, con TCP connect.
    /// </summary>
    public static class PingTestService
    {
        /// <summary>
        /// Exposes the list instance itself rather than a copy, so a caller that changes it also
        /// changes what Get searches.
        /// </summary>
        public static List<PingServer> Servers { get { return _servers; } }

        private static readonly List<PingServer> _servers = new List<PingServer>
        {
            new PingServer { Id = "riot-latam", Name = "Riot Games", Region = "LATAM", Host = "www.leagueoflegends.com", Game = "League of Legends / Valorant" },
            new PingServer { Id = "valorant", Name = "Valorant", Region = "LATAM / NA", Host = "playvalorant.com", Game = "Valorant" },
            new PingServer { Id = "steam", Name = "Steam", Region = "Global", Host = "store.steampowered.com", Game = "Steam / CS2 / Dota" },
            new PingServer { Id = "epic", Name = "Epic Games", Region = "Global", Host = "www.epicgames.com", Game = "Fortnite / Rocket League" },
            new PingServer { Id = "discord", Name = "Discord", Region = "Global", Host = "discord.com", Game = "Voz para gaming" },
            new PingServer { Id = "xbox", Name = "Xbox Live", Region = "Global", Host = "www.xbox.com", Game = "Xbox / Game Pass" },
            new PingServer { Id = "google", Name = "Google", Region = "Global", Host = "www.google.com", Game = "Referencia general" },
            new PingServer { Id = "cloudflare", Name = "Cloudflare", Region = "Global", Host = "1.1.1.1", Game = "DNS / referencia" },
            new PingServer { Id = "quad9", Name = "Quad9", Region = "Global", Host = "9.9.9.9", Game = "DNS / referencia" },
            new PingServer { Id = "riot-na", Name = "Riot NA", Region = "Norteamerica", Host = "na.leagueoflegends.com", Game = "League NA" },
            new PingServer { Id = "faceit", Name = "FACEIT", Region = "Global", Host = "www.faceit.com", Game = "CS2 competitivo" },
            new PingServer { Id = "blizzard", Name = "Battle.net", Region = "Global", Host = "www.blizzard.com", Game = "Overwatch / WoW" },
        };

        public static PingServer Get(string id)
        {
            // Matches the id ignoring case. An unknown or null id falls back to the first entry,
            // so this returns a server and not null.
            return _servers.FirstOrDefault(s => string.Equals(s.Id, id, StringComparison.OrdinalIgnoreCase)) ?? _servers[0];
        }

        public static async Task<PingResult> ProbeAsync(PingServer server, int count = 8, IProgress<string> progress = null)
        {
            // Name, Region, Host and Sent are filled before anything can fail, so even an error
            // result carries the server's labels and the requested count.
            var result = new PingResult { Name = server?.Name ?? "?", Region = server?.Region ?? "", Host = server?.Host ?? "", Sent = count };
            try
            {
                // Thrown inside the try, so a null server becomes an error result with 100% loss
                // instead of an exception reaching the caller.
                if (server == null) throw new ArgumentNullException(nameof(server));
                progress?.Report("Resolviendo " + server.Host + "...");

                // Dns.GetHostAddresses blocks, so the lookup runs on the thread pool. A failed
                // lookup lands in the catch below.
                IPAddress[] addrs = await Task.Run(() => Dns.GetHostAddresses(server.Host)).ConfigureAwait(false);
                // IPv4 is preferred. An IPv6 address is used only when the lookup returned no IPv4
                // one.
                IPAddress address = addrs.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork) ?? addrs.FirstOrDefault();
                if (address == null) throw new InvalidOperationException("No se pudo resolver " + server.Host);
                result.Ip = address.ToString();
                progress?.Report("Haciendo ping a " + server.Host + " (" + result.Ip + ")...");

                var rounds = new List<double>();
                int received = 0;
                using (var ping = new Ping())
                {
                    // Each echo waits up to 1200 ms. A timeout, a non-success status or an
                    // exception from a send leaves that round out, which counts as loss, and the
                    // loop carries on; the 60 ms pause spaces the sends.
                    for (int i = 0; i < count; i++)
                    {
                        try
                        {
                            PingReply r = await ping.SendPingAsync(address, 1200).ConfigureAwait(false);
                            if (r != null && r.Status == IPStatus.Success)
                            {
                                rounds.Add(r.RoundtripTime);
                                received++;
                            }
                        }
                        catch { }
                        await Task.Delay(60).ConfigureAwait(false);
                    }
                }

                // The TCP fallback runs only when every ICMP reply was lost, and it is one sample:
                // when it answers, the loss is that of its one probe, 0%.
                if (received == 0)
                {
                    // Respaldo: el servidor responde TCP pero ICMP esta bloqueado (HTTPS).
                    progress?.Report("ICMP bloqueado, midiendo por TCP 443...");
                    // TcpConnectMs blocks while it waits, so it runs on the thread pool. It
                    // returns 0 after a 1500 ms timeout or on any connect error.
                    double tcp = await Task.Run(() => TcpConnectMs(address.ToString(), 443, 1500)).ConfigureAwait(false);
                    if (tcp > 0)
                    {
                        result.TcpFallback = true;
                        rounds.Add(tcp);
                        received = 1;
                    }
                }

                result.Received = received;
                // ICMP loss is rounded to a whole percent: 8 sent and 6 received gives (2*100)/8 =
                // 25. A count of 0 yields 100 unless the TCP fallback answered.
                result.LossPercent = result.TcpFallback ? 0 : count > 0 ? (int)Math.Round(((count - received) * 100.0) / count) : 100;
                if (rounds.Count > 0)
                {
                    // Min, max and average are rounded to whole milliseconds.
                    result.MinMs = Math.Round(rounds.Min(), 0);
                    result.MaxMs = Math.Round(rounds.Max(), 0);
                    result.AvgMs = Math.Round(rounds.Average(), 0);
                    if (rounds.Count > 1)
                    {
                        double avg = rounds.Average();
                        // Jitter is the population standard deviation of the samples, not the gap
                        // between consecutive ones: samples of 10 and 20 ms give avg 15, (25+25)/2
                        // = 25, sqrt = 5.0. It needs two or more samples, so a TCP-only result
                        // gets none.
                        result.JitterMs = Math.Round(Math.Sqrt(rounds.Sum(v => (v - avg) * (v - avg)) / rounds.Count), 1);
                    }
                }
                else result.Error = "Sin respuesta del servidor (ICMP/TCP bloqueados).";
            }
            catch (Exception ex)
            {
                result.Error = ex.Message;
                // Nothing came back, so every packet counts as lost.
                result.LossPercent = 100;
                Log.Warn("Ping " + (server?.Host ?? "?") + ": " + ex.Message);
            }
            return result;
        }

        /// <summary>
        /// Times one TCP handshake in milliseconds and returns 0 for failure, which the caller
        /// checks with &gt; 0. The stopwatch starts before the client is created, so that setup
        /// time is included.
        /// </summary>
        private static double TcpConnectMs(string host, int port, int timeoutMs)
        {
            try
            {
                var sw = System.Diagnostics.Stopwatch.StartNew();
                using (var c = new TcpClient())
                {
                    // Wait returns false on timeout. A refused or unreachable connect makes Wait
                    // throw an AggregateException, and the outer catch turns that into 0.
                    if (!c.ConnectAsync(host, port).Wait(timeoutMs)) return 0;
                    sw.Stop();
                    return sw.Elapsed.TotalMilliseconds;
                }
            }
            catch { return 0; }
        }

        public static async Task<PingResult> ProbeGatewayAsync()
        {
            var result = new PingResult { Name = "Puerta de enlace", Region = "Red local", Host = "gateway" };
            try
            {
                // Takes the first IPv4 gateway in enumeration order across interfaces that are up
                // and not loopback. IPv6 gateways are ignored.
                string gw = NetworkInterface.GetAllNetworkInterfaces()
                    .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                    .SelectMany(n => n.GetIPProperties().GatewayAddresses)
                    .Select(g => g.Address)
                    .Where(a => a != null && a.AddressFamily == AddressFamily.InterNetwork)
                    .Select(a => a.ToString())
                    .FirstOrDefault();
                // With no gateway found, Sent and Received keep their defaults and only the error
                // is set.
                if (string.IsNullOrEmpty(gw)) { result.Error = "No se detecto puerta de enlace."; return result; }
                result.Host = gw;
                result.Ip = gw;
                var ping = new Ping();
                var rtts = new List<double>();
                for (int i = 0; i < 5; i++)
                {
                    // Sends five echoes back to back, with no delay and an 800 ms timeout each.
                    // Any failed send counts as lost.
                    try { var r = await ping.SendPingAsync(gw, 800).ConfigureAwait(false); if (r != null && r.Status == IPStatus.Success) rtts.Add(r.RoundtripTime); } catch { }
                }
                result.Sent = 5;
                result.Received = rtts.Count;
                // Each of the five pings is worth 20%: 3 replies gives (5-3)*20 = 40.
                result.LossPercent = (5 - rtts.Count) * 20;
                if (rtts.Count > 0)
                {
                    // Unlike ProbeAsync, min and max are not rounded here; only the average is.
                    // Jitter is computed even from a single reply, where it comes out as 0.
                    result.MinMs = rtts.Min(); result.MaxMs = rtts.Max(); result.AvgMs = Math.Round(rtts.Average(), 0);
                    double avg = rtts.Average();
                    result.JitterMs = Math.Round(Math.Sqrt(rtts.Sum(v => (v - avg) * (v - avg)) / rtts.Count), 1);
                }
                else result.Error = "El router no responde a ping.";
            }
            catch (Exception ex) { result.Error = ex.Message; }
            return result;
        }
    }
}
