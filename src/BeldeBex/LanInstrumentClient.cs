/*
 * Discovers devices over UDP broadcast on every active IPv4 interface, then reads or writes one
 * device's network settings through short ASCII commands. Each public operation builds adapter
 * bindings, opens a UDP socket bound to one adapter's local address, and runs the blocking socket
 * work on a pool thread. Discovery broadcasts two query letters several times and stores parsed
 * replies in a dictionary keyed by MAC. It then sends each responder one unicast follow-up and
 * listens once more. Read and write first find the target MAC again on the same socket, then send
 * a fixed command sequence in which each step must be answered by an 'A' datagram, and end with an
 * 'O' close command.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace BeldeBex
{
    public sealed class LanInstrumentClient
    {
        /// <summary>
        /// Single UDP port used for broadcast queries, unicast follow-ups and every command.
        /// </summary>
        private const int ProtocolPort = 65535;
        /// <summary>
        /// Broadcast rounds per discovery; each round sends both query letters.
        /// </summary>
        private const int DiscoveryAttemptsPerCommand = 4;
        private const int ReceiveTimeoutMs = 120;
        private const int DiscoveryBurstPauseMs = 35;
        /// <summary>
        /// Listen window after each broadcast or follow-up; the tail window is the final, longer
        /// listen.
        /// </summary>
        private const int DiscoveryWindowMs = 150;
        private const int DiscoveryTailWindowMs = 350;
        /// <summary>
        /// Wait for each command reply; also applied as the socket send timeout.
        /// </summary>
        private const int CommandReplyTimeoutMs = 1800;
        /// <summary>
        /// Pause after each write step before the next command is sent.
        /// </summary>
        private const int CommandDelayMs = 950;
        private const int CommandRetryCount = 3;
        private const int CommandRetryPauseMs = 120;

        /// <summary>
        /// Forwards to InterrogaAsync with the same arguments and result.
        /// </summary>
        public Task<IReadOnlyList<DiscoveredInstrument>> Interroga(string deviceCode = null, CancellationToken cancellationToken = default(CancellationToken))
        {
            return InterrogaAsync(deviceCode, cancellationToken);
        }

        /// <summary>
        /// Scans all adapter bindings in parallel, each on its own pool task, all writing into one
        /// dictionary keyed case-insensitively by MAC string. A device heard through two adapters
        /// is kept once, with whichever reply was added first. A non-timeout socket error or a
        /// cancellation in any scan faults WhenAll and is rethrown here.
        /// </summary>
        public async Task<IReadOnlyList<DiscoveredInstrument>> InterrogaAsync(string deviceCode = null, CancellationToken cancellationToken = default(CancellationToken))
        {
            var adapters = GetBroadcastAdapters().ToList();
            var devices = new ConcurrentDictionary<string, DiscoveredInstrument>(StringComparer.OrdinalIgnoreCase);

            // No usable IPv4 interface gives an empty list rather than an error.
            if (adapters.Count == 0)
                return new List<DiscoveredInstrument>().AsReadOnly();

            // Passing the token to Task.Run as well keeps scans from starting if it is already
            // cancelled.
            var tasks = adapters.Select(adapter => Task.Run(() => ScanAdapter(adapter, devices, cancellationToken), cancellationToken)).ToArray();
            await Task.WhenAll(tasks).ConfigureAwait(false);

            // Filtering by device code happens after every scan finishes, so devices with other
            // codes are still probed; a null or blank code keeps all of them.
            var filtered = devices.Values
                .Where(device => MatchesDeviceCode(device, deviceCode))
                .OrderBy(device => device.Descrizione)
                .ThenBy(device => device.IpAddress)
                .ToList();

            return filtered.AsReadOnly();
        }

        public Task<InstrumentNetworkConfiguration> LeggiConfigurazione(PhysicalAddress macAddress, CancellationToken cancellationToken = default(CancellationToken))
        {
            return LeggiConfigurazioneAsync(macAddress, cancellationToken);
        }

        /// <summary>
        /// Tries adapters one after another, not in parallel; the first adapter that returns a
        /// configuration ends the search. Returns null when there is no adapter, the MAC is never
        /// heard, or every command pass fails; cancellation is rethrown.
        /// </summary>
        public async Task<InstrumentNetworkConfiguration> LeggiConfigurazioneAsync(PhysicalAddress macAddress, CancellationToken cancellationToken = default(CancellationToken))
        {
            if (macAddress == null)
                throw new ArgumentNullException("macAddress");

            var adapters = GetBroadcastAdapters().ToList();
            if (adapters.Count == 0)
                return null;

            foreach (var adapter in adapters)
            {
                cancellationToken.ThrowIfCancellationRequested();

                var result = await Task.Run(() => TryReadConfiguration(adapter, macAddress, cancellationToken), cancellationToken).ConfigureAwait(false);
                if (result != null)
                    return result;
            }

            return null;
        }

        public Task<bool> Configura(InstrumentSetupRequest request, CancellationToken cancellationToken = default(CancellationToken))
        {
            return ConfiguraAsync(request, cancellationToken);
        }

        /// <summary>
        /// Validate runs before any network activity, so a rejected request never reaches the LAN.
        /// The result is true only when some adapter completed the whole write sequence, including
        /// the acknowledged close.
        /// </summary>
        public async Task<bool> ConfiguraAsync(InstrumentSetupRequest request, CancellationToken cancellationToken = default(CancellationToken))
        {
            if (request == null)
                throw new ArgumentNullException("request");

            request.Validate();

            var adapters = GetBroadcastAdapters().ToList();
            if (adapters.Count == 0)
                return false;

            foreach (var adapter in adapters)
            {
                cancellationToken.ThrowIfCancellationRequested();

                if (await Task.Run(() => TryWriteConfiguration(adapter, request, cancellationToken), cancellationToken).ConfigureAwait(false))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// One IPv4 unicast address on one interface, with its broadcast address derived from the
        /// mask; an interface with several IPv4 addresses yields several bindings.
        /// </summary>
        private sealed class AdapterBinding
        {
            public AdapterBinding(string name, string description, IPAddress localAddress, IPAddress broadcastAddress)
            {
                Name = name;
                Description = description;
                LocalAddress = localAddress;
                BroadcastAddress = broadcastAddress;
                // Precomputed subnet-broadcast target on the protocol port.
                BroadcastEndpoint = new IPEndPoint(broadcastAddress, ProtocolPort);
            }

            public string Name { get; private set; }
            public string Description { get; private set; }
            public IPAddress LocalAddress { get; private set; }
            public IPAddress BroadcastAddress { get; private set; }
            public IPEndPoint BroadcastEndpoint { get; private set; }
        }

        /// <summary>
        /// A unicast resend of a discovery letter to a device that already answered, queued during
        /// the broadcast rounds and sent after them.
        /// </summary>
        private sealed class FollowUpTarget
        {
            public FollowUpTarget(IPAddress address, string commandText)
            {
                Address = address;
                CommandText = commandText;
            }

            public IPAddress Address { get; private set; }
            public string CommandText { get; private set; }
        }

        /// <summary>
        /// Lazily yields a binding for each IPv4 address of each interface that is up and not the
        /// loopback interface; IPv6 addresses are skipped. Callers materialise it once with ToList,
        /// so the interface list is read once per operation.
        /// </summary>
        private static IEnumerable<AdapterBinding> GetBroadcastAdapters()
        {
            foreach (var networkInterface in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (networkInterface.OperationalStatus != OperationalStatus.Up)
                    continue;

                var ipv4 = networkInterface.GetIPProperties().GetIPv4Properties();
                if (ipv4 == null || ipv4.Index == NetworkInterface.LoopbackInterfaceIndex)
                    continue;

                foreach (var unicast in networkInterface.GetIPProperties().UnicastAddresses)
                {
                    if (unicast.Address.AddressFamily != AddressFamily.InterNetwork)
                        continue;

                    yield return new AdapterBinding(
                        networkInterface.Name,
                        networkInterface.Description,
                        unicast.Address,
                        CalculateBroadcastAddress(unicast));
                }
            }
        }

        /// <summary>
        /// ORs each address byte with the inverted mask byte, which sets every host bit. An address
        /// byte 20 under mask byte 0 gives 20 | 255 = 255, and under mask byte 255 it stays 20.
        /// Missing data or a length mismatch falls back to the limited broadcast address.
        /// </summary>
        private static IPAddress CalculateBroadcastAddress(UnicastIPAddressInformation unicast)
        {
            if (unicast == null || unicast.Address == null || unicast.IPv4Mask == null)
                return IPAddress.Broadcast;

            var ip = unicast.Address.GetAddressBytes();
            var mask = unicast.IPv4Mask.GetAddressBytes();

            if (ip.Length != mask.Length)
                return IPAddress.Broadcast;

            var broadcast = new byte[ip.Length];
            for (var i = 0; i < ip.Length; i++)
                broadcast[i] = (byte)(ip[i] | ~mask[i]);

            return new IPAddress(broadcast);
        }

        /// <summary>
        /// Runs the full discovery conversation on one adapter and fills the shared dictionary.
        /// Minimum duration is 4 rounds × 2 letters × (150 ms listen + 35 ms pause) = 1480 ms, plus
        /// 185 ms per follow-up and a 350 ms tail.
        /// </summary>
        private static void ScanAdapter(AdapterBinding adapter, ConcurrentDictionary<string, DiscoveredInstrument> devices, CancellationToken cancellationToken)
        {
            using (var client = CreateClient(adapter.LocalAddress))
            {
                // Socket creation failed for this address, so this adapter contributes nothing
                // instead of failing the whole scan.
                if (client == null)
                    return;

                // Local to this adapter: follow-ups go out through the same socket that heard the
                // reply. The keys stop the same device and letter from being queued twice across
                // rounds.
                var followUpTargets = new Queue<FollowUpTarget>();
                var followUpKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                for (var attempt = 0; attempt < DiscoveryAttemptsPerCommand; attempt++)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    // Both letters go out each round, and each is followed by its own listen
                    // window, so replies are consumed before the next broadcast.
                    SendDiscoveryBroadcast(client, adapter, "Y");
                    DrainResponses(client, adapter, devices, followUpTargets, followUpKeys, DiscoveryWindowMs, cancellationToken);
                    SleepCancelable(DiscoveryBurstPauseMs, cancellationToken);

                    SendDiscoveryBroadcast(client, adapter, "X");
                    DrainResponses(client, adapter, devices, followUpTargets, followUpKeys, DiscoveryWindowMs, cancellationToken);
                    SleepCancelable(DiscoveryBurstPauseMs, cancellationToken);
                }

                // Follow-ups are unicast. Passing null queue and keys below stops replies in this
                // phase from enqueuing more targets, so the loop ends once the targets from the
                // broadcast rounds are used up.
                while (followUpTargets.Count > 0)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    var target = followUpTargets.Dequeue();
                    SendAscii(client, target.CommandText, new IPEndPoint(target.Address, ProtocolPort));
                    DrainResponses(client, adapter, devices, null, null, DiscoveryWindowMs, cancellationToken);
                    SleepCancelable(DiscoveryBurstPauseMs, cancellationToken);
                }

                // The longer final window catches late replies to the last follow-ups.
                DrainResponses(client, adapter, devices, null, null, DiscoveryTailWindowMs, cancellationToken);
            }
        }

        /// <summary>
        /// Failures inside a command pass are swallowed and lead to the next pass or to null;
        /// cancellation is rethrown after the close attempt.
        /// </summary>
        private static InstrumentNetworkConfiguration TryReadConfiguration(AdapterBinding adapter, PhysicalAddress macAddress, CancellationToken cancellationToken)
        {
            using (var client = CreateClient(adapter.LocalAddress))
            {
                if (client == null)
                    return null;

                // Finding the device again on this same socket gates the command sequence; if the
                // MAC isn't heard, the caller moves on to the next adapter.
                if (!TryFindDeviceOnAdapter(client, adapter, macAddress, cancellationToken))
                {
                    Debug.WriteLine("[LanInstrumentClient] MAC non trovato in discovery: " + BitConverter.ToString(macAddress.GetAddressBytes()) + " su " + adapter.LocalAddress?.ToString());
                    return null;
                }
                // Discovery replies still arriving would otherwise be read as the answer to the
                // first command.
                ClearReceiveBuffer(client);

                // Runs the whole sequence once per command endpoint, so at most two full passes.
                // Each step already tries every endpoint itself, and endpoint appears only in the
                // log line.
                foreach (var endpoint in GetCommandEndpoints(adapter))
                {
                    try
                    {
                        Debug.WriteLine("[LanInstrumentClient] Read config via " + adapter.LocalAddress?.ToString() + " -> " + endpoint.Address?.ToString());
                        // The W step carries the MAC in dotted-decimal form and, with L, comes
                        // before the three reads. Every step needs an 'A' reply and is retried up
                        // to 3 times across both endpoints.
                        SendAndExpectAck(client, GetCommandEndpoints(adapter), "W" + ToProtocolMac(macAddress), cancellationToken);
                        SleepCancelable(120, cancellationToken);
                        SendAndExpectAck(client, GetCommandEndpoints(adapter), "L", cancellationToken);
                        SleepCancelable(120, cancellationToken);

                        // Each payload is the reply text after the leading 'A'; all three go
                        // unparsed to the configuration in this order.
                        var oip = SendAndExpectPayload(client, GetCommandEndpoints(adapter), "GIP", cancellationToken);
                        SleepCancelable(120, cancellationToken);
                        var oma = SendAndExpectPayload(client, GetCommandEndpoints(adapter), "GNM", cancellationToken);
                        SleepCancelable(120, cancellationToken);
                        var ogw = SendAndExpectPayload(client, GetCommandEndpoints(adapter), "GGI", cancellationToken);

                        // The close is attempted after the reads; TrySendClose ignores its
                        // failure, so a missing close reply doesn't discard the values already
                        // read.
                        TrySendClose(client, adapter, cancellationToken);
                        return new InstrumentNetworkConfiguration(macAddress, oip, oma, ogw);
                    }
                    catch (Exception ex)
                    {
                        // After any failure the close is attempted before the next pass or the
                        // rethrow. Even with a cancelled token its datagram still goes out, since
                        // the first send happens before any token check, and waiting for its reply
                        // can add up to 1800 ms.
                        TrySendClose(client, adapter, cancellationToken);
                        // Cancellation reaches the caller, after the close.
                        if (ex is OperationCanceledException)
                            throw;
                    }
                }

                return null;
            }
        }

        /// <summary>
        /// Sends nine acknowledged commands in a fixed order with a 950 ms pause after each of the
        /// first eight, so a successful write takes at least 8 × 950 = 7600 ms plus reply times.
        /// Request values are appended as plain string concatenation with no formatting here.
        /// </summary>
        private static bool TryWriteConfiguration(AdapterBinding adapter, InstrumentSetupRequest request, CancellationToken cancellationToken)
        {
            using (var client = CreateClient(adapter.LocalAddress))
            {
                if (client == null)
                    return false;

                if (!TryFindDeviceOnAdapter(client, adapter, request.MacAddress, cancellationToken))
                {
                    Debug.WriteLine("[LanInstrumentClient] MAC non trovato in discovery setup: " + BitConverter.ToString(request.MacAddress.GetAddressBytes()) + " su " + adapter.LocalAddress?.ToString());
                    return false;
                }
                ClearReceiveBuffer(client);

                foreach (var endpoint in GetCommandEndpoints(adapter))
                {
                    // Set only after the final 'O' is acknowledged, so finally sends a separate
                    // close whenever the sequence stopped early or the last close itself failed.
                    var closeSent = false;
                    try
                    {
                        Debug.WriteLine("[LanInstrumentClient] Write config via " + adapter.LocalAddress?.ToString() + " -> " + endpoint.Address?.ToString());
                        // The first step joins the dotted-decimal MAC and the requested IP text
                        // with two slashes between them.
                        SendAndExpectAck(client, GetCommandEndpoints(adapter), "A" + ToProtocolMac(request.MacAddress) + "//" + request.IpAddress, cancellationToken);
                        SleepCancelable(CommandDelayMs, cancellationToken);
                        SendAndExpectAck(client, GetCommandEndpoints(adapter), "W" + ToProtocolMac(request.MacAddress), cancellationToken);
                        SleepCancelable(CommandDelayMs, cancellationToken);
                        SendAndExpectAck(client, GetCommandEndpoints(adapter), "L", cancellationToken);
                        SleepCancelable(CommandDelayMs, cancellationToken);
                        SendAndExpectAck(client, GetCommandEndpoints(adapter), "SNM" + request.SubnetMask, cancellationToken);
                        SleepCancelable(CommandDelayMs, cancellationToken);
                        SendAndExpectAck(client, GetCommandEndpoints(adapter), "SGI" + request.Gateway, cancellationToken);
                        SleepCancelable(CommandDelayMs, cancellationToken);
                        SendAndExpectAck(client, GetCommandEndpoints(adapter), "SON" + request.Owner, cancellationToken);
                        SleepCancelable(CommandDelayMs, cancellationToken);
                        SendAndExpectAck(client, GetCommandEndpoints(adapter), "SDN" + request.DeviceCode, cancellationToken);
                        SleepCancelable(CommandDelayMs, cancellationToken);
                        SendAndExpectAck(client, GetCommandEndpoints(adapter), "SDCA" + request.DelayMicroseconds.ToString(), cancellationToken);
                        SleepCancelable(CommandDelayMs, cancellationToken);
                        SendAndExpectAck(client, GetCommandEndpoints(adapter), "O", cancellationToken);
                        closeSent = true;
                        return true;
                    }
                    catch (OperationCanceledException)
                    {
                        // Cancellation reaches the caller, after the close in finally.
                        throw;
                    }
                    catch
                    {
                    }
                    finally
                    {
                        // Runs on every exit from a pass: after a swallowed failure before the
                        // next pass, and before a cancellation leaves the method.
                        if (!closeSent)
                            TrySendClose(client, adapter, cancellationToken);
                    }
                }

                // Both passes failed; the caller goes on to the next adapter.
                return false;
            }
        }

        /// <summary>
        /// Follows the same broadcast and follow-up sequence as ScanAdapter but stops as soon as a
        /// reply's MAC string equals the target, so a quick answer skips the remaining rounds. The
        /// devices dictionary is local and discarded; only found or not found matters.
        /// </summary>
        private static bool TryFindDeviceOnAdapter(UdpClient client, AdapterBinding adapter, PhysicalAddress macAddress, CancellationToken cancellationToken)
        {
            var devices = new ConcurrentDictionary<string, DiscoveredInstrument>(StringComparer.OrdinalIgnoreCase);
            var followUpTargets = new Queue<FollowUpTarget>();
            var followUpKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // BitConverter gives hyphen-separated hex, so a match needs MacAddressString in the
            // same form; the comparison ignores case.
            var expectedMac = BitConverter.ToString(macAddress.GetAddressBytes());
            Debug.WriteLine("[LanInstrumentClient] Cerco MAC " + expectedMac + " su adapter " + adapter.Name + " " + adapter.LocalAddress?.ToString() + " broadcast " + adapter.BroadcastAddress?.ToString());

            for (var attempt = 0; attempt < DiscoveryAttemptsPerCommand; attempt++)
            {
                cancellationToken.ThrowIfCancellationRequested();

                SendDiscoveryBroadcast(client, adapter, "Y");
                if (DrainResponsesUntilFound(client, adapter, devices, followUpTargets, followUpKeys, DiscoveryWindowMs, expectedMac, cancellationToken))
                    return true;
                SleepCancelable(DiscoveryBurstPauseMs, cancellationToken);

                SendDiscoveryBroadcast(client, adapter, "X");
                if (DrainResponsesUntilFound(client, adapter, devices, followUpTargets, followUpKeys, DiscoveryWindowMs, expectedMac, cancellationToken))
                    return true;
                SleepCancelable(DiscoveryBurstPauseMs, cancellationToken);
            }

            // Unlike ScanAdapter there is no pause between follow-ups; each still waits a 150 ms
            // window.
            while (followUpTargets.Count > 0)
            {
                cancellationToken.ThrowIfCancellationRequested();

                var target = followUpTargets.Dequeue();
                SendAscii(client, target.CommandText, new IPEndPoint(target.Address, ProtocolPort));
                if (DrainResponsesUntilFound(client, adapter, devices, null, null, DiscoveryWindowMs, expectedMac, cancellationToken))
                    return true;
            }

            // Final 350 ms listen; its result is the answer when nothing matched earlier.
            return DrainResponsesUntilFound(client, adapter, devices, null, null, DiscoveryTailWindowMs, expectedMac, cancellationToken);
        }

        /// <summary>
        /// Polls the socket until the deadline, parses each datagram as a discovery reply and drops
        /// anything that doesn't parse. Non-matching devices are still recorded and may be queued
        /// for follow-up, so later phases can still reach the target through them.
        /// </summary>
        private static bool DrainResponsesUntilFound(UdpClient client, AdapterBinding adapter, ConcurrentDictionary<string, DiscoveredInstrument> devices, Queue<FollowUpTarget> followUpTargets, HashSet<string> followUpKeys, int durationMs, string expectedMac, CancellationToken cancellationToken)
        {
            // The window is measured in TickCount milliseconds, so it lasts the same time however
            // many datagrams arrive.
            var deadline = Environment.TickCount + durationMs;

            while (Environment.TickCount < deadline)
            {
                cancellationToken.ThrowIfCancellationRequested();

                IPEndPoint remote = null;
                byte[] buffer;

                // Each wait is the remaining time capped at 120 ms but never below 20 ms, because
                // a receive timeout of 0 means waiting forever. With 150 ms left the wait is 120
                // ms; with 5 ms left it is 20 ms, so the window can overrun slightly.
                if (!TryReceive(client, Math.Min(ReceiveTimeoutMs, Math.Max(20, deadline - Environment.TickCount)), out buffer, out remote))
                    continue;

                DiscoveredInstrument device;
                if (!TryParseDiscoveryResponse(buffer, remote, adapter, out device))
                    continue;

                // TryAdd keeps the first reply per MAC; later replies from the same device don't
                // replace it.
                devices.TryAdd(device.MacAddressString, device);
                Debug.WriteLine("[LanInstrumentClient] RX discovery " + device.MacAddressString + " " + device.IpAddress + " " + device.DeviceCode + " tramite " + adapter.LocalAddress?.ToString());

                if (string.Equals(device.MacAddressString, expectedMac, StringComparison.OrdinalIgnoreCase))
                {
                    Debug.WriteLine("[LanInstrumentClient] MAC trovato in discovery su " + adapter.LocalAddress?.ToString());
                    return true;
                }

                if (followUpTargets != null && followUpKeys != null)
                {
                    // The key pairs MAC and letter, so a device answering in all four rounds is
                    // queued once. The letter is X when the device's boolean flag is set and Y
                    // otherwise.
                    var key = device.MacAddressString + "|" + (device.IsTibbo ? "X" : "Y");
                    if (followUpKeys.Add(key))
                        followUpTargets.Enqueue(new FollowUpTarget(device.Address, device.IsTibbo ? "X" : "Y"));
                }
            }

            return false;
        }

        /// <summary>
        /// Same polling loop as DrainResponsesUntilFound, but without a target, so it always uses
        /// the full window.
        /// </summary>
        private static void DrainResponses(UdpClient client, AdapterBinding adapter, ConcurrentDictionary<string, DiscoveredInstrument> devices, Queue<FollowUpTarget> followUpTargets, HashSet<string> followUpKeys, int durationMs, CancellationToken cancellationToken)
        {
            var deadline = Environment.TickCount + durationMs;

            while (Environment.TickCount < deadline)
            {
                cancellationToken.ThrowIfCancellationRequested();

                IPEndPoint remote = null;
                byte[] buffer;

                if (!TryReceive(client, Math.Min(ReceiveTimeoutMs, Math.Max(20, deadline - Environment.TickCount)), out buffer, out remote))
                    continue;

                DiscoveredInstrument device;
                if (!TryParseDiscoveryResponse(buffer, remote, adapter, out device))
                    continue;

                devices.TryAdd(device.MacAddressString, device);

                if (followUpTargets != null && followUpKeys != null)
                {
                    var key = device.MacAddressString + "|" + (device.IsTibbo ? "X" : "Y");
                    if (followUpKeys.Add(key))
                        followUpTargets.Enqueue(new FollowUpTarget(device.Address, device.IsTibbo ? "X" : "Y"));
                }
            }
        }

        /// <summary>
        /// Binding to the adapter's own address on port 0 (any free port) sends broadcasts out
        /// through that interface and brings replies back to this socket. DontRoute keeps datagrams
        /// on the directly attached network. Any failure yields null, which callers treat as
        /// skipping the adapter.
        /// </summary>
        private static UdpClient CreateClient(IPAddress localAddress)
        {
            try
            {
                var client = new UdpClient(new IPEndPoint(localAddress, 0));
                client.EnableBroadcast = true;
                client.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, 1);
                client.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.DontRoute, 1);
                // Only a default; TryReceive overwrites it on every call.
                client.Client.ReceiveTimeout = ReceiveTimeoutMs;
                client.Client.SendTimeout = CommandReplyTimeoutMs;
                // A 256 KB receive buffer holds bursts of discovery replies between polls.
                client.Client.ReceiveBufferSize = 256 * 1024;
                return client;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Sends the same letter to each command endpoint: the subnet broadcast and, when
        /// different, the limited broadcast.
        /// </summary>
        private static void SendDiscoveryBroadcast(UdpClient client, AdapterBinding adapter, string message)
        {
            foreach (var endpoint in GetCommandEndpoints(adapter))
                SendAscii(client, message, endpoint);
        }

        /// <summary>
        /// Always yields at least one endpoint, so the retry loops normally rethrow their last
        /// caught failure rather than the fallback TimeoutException. The iterator is rebuilt on
        /// every enumeration, once per retry attempt.
        /// </summary>
        private static IEnumerable<IPEndPoint> GetCommandEndpoints(AdapterBinding adapter)
        {
            yield return adapter.BroadcastEndpoint;

            if (!IPAddress.Broadcast.Equals(adapter.BroadcastAddress))
                yield return new IPEndPoint(IPAddress.Broadcast, ProtocolPort);
        }

        /// <summary>
        /// Send errors are logged and swallowed, so a failed send shows up later only as a missing
        /// reply, that is, a receive timeout.
        /// </summary>
        private static void SendAscii(UdpClient client, string message, IPEndPoint endpoint)
        {
            var buffer = Encoding.ASCII.GetBytes(message);
            try
            {
                client.Send(buffer, buffer.Length, endpoint);
                System.Diagnostics.Debug.WriteLine("[LanInstrumentClient] TX " + message + " -> " + endpoint.Address?.ToString());
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine("[LanInstrumentClient] Error: " + ex.Message);
            }
        }

        /// <summary>
        /// Clears stale datagrams, sends, then waits up to 1800 ms for one datagram from any
        /// sender. Only the exact text 'A' counts as success; anything else throws
        /// InvalidOperationException, which the retry overload catches.
        /// </summary>
        private static void SendAndExpectAck(UdpClient client, IPEndPoint endpoint, string message, CancellationToken cancellationToken)
        {
            ClearReceiveBuffer(client);
            SendAscii(client, message, endpoint);
            var response = ReceiveAsciiPacket(client, CommandReplyTimeoutMs, cancellationToken);
            if (response != "A")
                throw new InvalidOperationException("Risposta inattesa al comando '" + message + "': " + response);
        }

        private static string SendAndExpectPayload(UdpClient client, IPEndPoint endpoint, string message, CancellationToken cancellationToken)
        {
            ClearReceiveBuffer(client);
            SendAscii(client, message, endpoint);
            var response = ReceiveAsciiPacket(client, CommandReplyTimeoutMs, cancellationToken);

            // The reply must begin with 'A' and the rest is the payload; 'A' alone returns an
            // empty string.
            if (string.IsNullOrEmpty(response) || response[0] != 'A')
                throw new InvalidOperationException("Risposta inattesa al comando '" + message + "': " + response);

            return response.Length == 1 ? string.Empty : response.Substring(1);
        }

        /// <summary>
        /// Up to 3 attempts, each trying every endpoint in order; the first acknowledged send
        /// returns. Cancellation passes straight through, and other failures are remembered so the
        /// last one is rethrown. The pause also runs after the final attempt, so the worst case
        /// with two endpoints is 6 × 1800 + 3 × 120 = 11160 ms.
        /// </summary>
        private static void SendAndExpectAck(UdpClient client, IEnumerable<IPEndPoint> endpoints, string message, CancellationToken cancellationToken)
        {
            Exception lastFailure = null;

            for (var attempt = 0; attempt < CommandRetryCount; attempt++)
            {
                foreach (var endpoint in endpoints)
                {
                    try
                    {
                        SendAndExpectAck(client, endpoint, message, cancellationToken);
                        return;
                    }
                    catch (OperationCanceledException)
                    {
                        throw;
                    }
                    catch (Exception ex)
                    {
                        lastFailure = ex;
                    }
                }

                SleepCancelable(CommandRetryPauseMs, cancellationToken);
            }

            throw lastFailure ?? new TimeoutException("Nessuna risposta al comando " + message);
        }

        /// <summary>
        /// Same retry pattern as the acknowledged overload; returns the first valid payload.
        /// </summary>
        private static string SendAndExpectPayload(UdpClient client, IEnumerable<IPEndPoint> endpoints, string message, CancellationToken cancellationToken)
        {
            Exception lastFailure = null;

            for (var attempt = 0; attempt < CommandRetryCount; attempt++)
            {
                foreach (var endpoint in endpoints)
                {
                    try
                    {
                        return SendAndExpectPayload(client, endpoint, message, cancellationToken);
                    }
                    catch (OperationCanceledException)
                    {
                        throw;
                    }
                    catch (Exception ex)
                    {
                        lastFailure = ex;
                    }
                }

                SleepCancelable(CommandRetryPauseMs, cancellationToken);
            }

            throw lastFailure ?? new TimeoutException("Nessuna risposta al comando " + message);
        }

        /// <summary>
        /// Takes the first datagram from any sender as the reply, and the sender is only logged. On
        /// timeout the token is checked first, so a cancellation surfaces as
        /// OperationCanceledException rather than TimeoutException.
        /// </summary>
        private static string ReceiveAsciiPacket(UdpClient client, int timeoutMs, CancellationToken cancellationToken)
        {
            IPEndPoint remote;
            byte[] buffer;

            if (!TryReceive(client, timeoutMs, out buffer, out remote))
            {
                cancellationToken.ThrowIfCancellationRequested();
                throw new TimeoutException("Timeout in attesa di risposta UDP.");
            }

            var response = Encoding.ASCII.GetString(buffer);
            System.Diagnostics.Debug.WriteLine("[LanInstrumentClient] RX " + response + " <- " + remote.Address?.ToString() + ":" + remote.Port.ToString());
            return response;
        }

        /// <summary>
        /// Blocking receive with a per-call timeout. A timeout or an empty datagram returns false;
        /// any other socket error reaches the caller.
        /// </summary>
        private static bool TryReceive(UdpClient client, int timeoutMs, out byte[] buffer, out IPEndPoint remote)
        {
            remote = new IPEndPoint(IPAddress.Any, 0);
            buffer = null;

            try
            {
                client.Client.ReceiveTimeout = timeoutMs;
                buffer = client.Receive(ref remote);
                return buffer != null && buffer.Length > 0;
            }
            catch (SocketException ex)
            {
                if (ex.SocketErrorCode == SocketError.TimedOut)
                    return false;

                throw;
            }
        }

        /// <summary>
        /// Reads and logs every datagram already queued on the socket without waiting, so the next
        /// receive sees only replies to the next command. Any error ends the drain silently.
        /// </summary>
        private static void ClearReceiveBuffer(UdpClient client)
        {
            try
            {
                while (client.Client.Available > 0)
                {
                    IPEndPoint remote = new IPEndPoint(IPAddress.Any, 0);
                    var buffer = client.Receive(ref remote);
                    System.Diagnostics.Debug.WriteLine("[LanInstrumentClient] DROP stale " + Encoding.ASCII.GetString(buffer) + " <- " + remote.Address?.ToString() + ":" + remote.Port.ToString());
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Best-effort close: 'O' goes through the full retry loop, and every failure, including
        /// cancellation, is swallowed.
        /// </summary>
        private static void TrySendClose(UdpClient client, AdapterBinding adapter, CancellationToken cancellationToken)
        {
            try
            {
                SendAndExpectAck(client, GetCommandEndpoints(adapter), "O", cancellationToken);
            }
            catch
            {
            }
        }

        /// <summary>
        /// A discovery reply is a leading 'A' or 'B' byte followed by at least six slash-separated
        /// ASCII fields. Field 0 is a dotted-decimal MAC, and fields 4 and 5 go to the device as
        /// given. Only 'B' replies supply fields 2, 6 and 7 as integers, and missing or non-numeric
        /// ones stay 0. The IP comes from the datagram's sender, not from the payload.
        /// </summary>
        private static bool TryParseDiscoveryResponse(byte[] buffer, IPEndPoint remote, AdapterBinding adapter, out DiscoveredInstrument device)
        {
            device = null;

            if (buffer == null || buffer.Length < 2)
                return false;

            // Casting the leading byte to char reads it as its ASCII character.
            var commandCode = (char)buffer[0];
            if (commandCode != 'A' && commandCode != 'B')
                return false;

            var payload = Encoding.ASCII.GetString(buffer, 1, buffer.Length - 1);
            var fields = payload.Split('/');
            if (fields.Length < 6)
                return false;

            PhysicalAddress macAddress;
            if (!TryParseProtocolMac(fields[0], out macAddress))
                return false;

            var firmwareVersion = 0;
            var buildNumber = 0;
            var hardwareVersion = 0;

            if (commandCode == 'B')
            {
                TryParseInt(fields, 2, out firmwareVersion);
                TryParseInt(fields, 6, out buildNumber);
                TryParseInt(fields, 7, out hardwareVersion);
            }

            // The third argument is true only for 'A' replies; the adapter's name, description and
            // local address record which interface heard the device.
            device = new DiscoveredInstrument(
                macAddress,
                remote.Address.ToString(),
                commandCode == 'A',
                fields[4],
                fields[5],
                firmwareVersion,
                buildNumber,
                hardwareVersion,
                adapter.Name,
                adapter.Description,
                adapter.LocalAddress.ToString());

            return true;
        }

        /// <summary>
        /// A null or blank code matches every device; otherwise the trimmed code is compared
        /// ignoring case, so ' ab1 ' matches 'AB1'.
        /// </summary>
        private static bool MatchesDeviceCode(DiscoveredInstrument device, string deviceCode)
        {
            if (device == null)
                return false;

            if (string.IsNullOrWhiteSpace(deviceCode))
                return true;

            return string.Equals(device.DeviceCode, deviceCode.Trim(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Inverse of ToProtocolMac: each dot-separated part is parsed as a decimal byte. A
        /// non-numeric part or one outside 0–255 makes byte.Parse throw, and the method returns
        /// false; the number of parts isn't checked.
        /// </summary>
        private static bool TryParseProtocolMac(string value, out PhysicalAddress macAddress)
        {
            macAddress = null;

            if (string.IsNullOrWhiteSpace(value))
                return false;

            try
            {
                var bytes = value.Split('.').Select(byte.Parse).ToArray();
                macAddress = new PhysicalAddress(bytes);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Joins the raw bytes as decimal numbers with dots, so bytes 0x00, 0x1A, 0xFF give
        /// '0.26.255'.
        /// </summary>
        private static string ToProtocolMac(PhysicalAddress macAddress)
        {
            return string.Join(".", macAddress.GetAddressBytes());
        }

        /// <summary>
        /// Bounds-checked parse: an out-of-range index or bad text leaves value at 0 and returns
        /// false.
        /// </summary>
        private static bool TryParseInt(string[] fields, int index, out int value)
        {
            value = 0;
            return fields != null && index >= 0 && index < fields.Length && int.TryParse(fields[index], out value);
        }

        /// <summary>
        /// Waiting on the token's wait handle lets a cancellation wake the sleep early; the checks
        /// before and after turn a cancelled token into OperationCanceledException.
        /// </summary>
        private static void SleepCancelable(int milliseconds, CancellationToken cancellationToken)
        {
            if (milliseconds <= 0)
                return;

            cancellationToken.ThrowIfCancellationRequested();
            cancellationToken.WaitHandle.WaitOne(milliseconds);
            cancellationToken.ThrowIfCancellationRequested();
        }
    }
}
