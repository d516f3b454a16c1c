/*
 * Runs the plug-in's version handshake and settings sync over a real loopback TCP socket, with one
 * Game on one end and a Peer built on ZRpc on the other. The Peer records every RPC it receives,
 * in order. Join starts a server game and connects a peer that sends Hello and PeerInfo.
 * ServerSettings captures the settings packet a server sends after a yield edit. Client replays
 * such a packet to a client game. Pump alternates one game frame, a short sleep and an RPC poll,
 * so timeouts are counted in game frames.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace Tests
{
    /// <summary>
    /// One game runs the plug-in; the other side is a bare peer on 127.0.0.1 that speaks the game's RPCs
    /// (a process holds one plug-in only).
    /// </summary>
    public class NetworkTests
    {
        private const string Hello = "lanvara.mistlandscontrol.Hello";
        private const string SettingsRpc = "lanvara.mistlandscontrol.Settings";

        private sealed class Peer
        {
            public readonly ZRpc Rpc;
            /// <summary>
            /// Names of received RPCs in arrival order, with their arguments where the handler adds
            /// them.
            /// </summary>
            public readonly List<string> Calls = new();
            /// <summary>
            /// Only the latest settings package is kept.
            /// </summary>
            public ZPackage Settings;

            public Peer(TcpClient socket)
            {
                // Registers a handler for each RPC the other side is expected to send, so
                // unexpected ones never reach Calls.
                Rpc = new ZRpc(socket);
                Rpc.Register<string>(Hello, (_, version) => Calls.Add("Hello " + version));
                Rpc.Register<string>("lanvara.mistlandscontrol.Rejected", (_, text) => Calls.Add("Rejected " + text));
                Rpc.Register<int>("Error", (_, code) => Calls.Add("Error " + code));
                Rpc.Register<ZPackage>("PeerInfo", (_, _) => Calls.Add("PeerInfo"));
                Rpc.Register<ZPackage>(SettingsRpc, (_, package) => { Calls.Add("Settings"); Settings = package; });
            }

            public void Pump(Game game, float seconds)
            {
                // The frame count is seconds divided by the host's frame time, so each call
                // advances game time by that amount.
                for (int frame = 0; frame < seconds / Example.Host.FrameTime; frame++)
                {
                    game.Host.Frames(1);
                    // Gives the loopback time to carry what the last frame sent.
                    System.Threading.Thread.Sleep(2);
                    Rpc.Update();
                }
            }
        }

        private static int FreePort()
        {
            // Port 0 makes the OS choose a free port; it is read back and the listener stopped so
            // the server game can bind it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        /// <summary>A modded client's Hello and PeerInfo to a server game; the settings packet it sent back.</summary>
        private static (Peer peer, Game server) Join(string version)
        {
            int port = FreePort();
            var server = new Game(port: port);
            var peer = new Peer(new TcpClient("127.0.0.1", port));
            // A null version sends no Hello, as a client without the plug-in would.
            if (version != null)
                peer.Rpc.Invoke(Hello, version);
            peer.Rpc.Invoke("PeerInfo", new ZPackage());
            // Half a second of frames lets the server answer the handshake before the caller
            // inspects Calls.
            peer.Pump(server, 0.5f);
            return (peer, server);
        }

        private static byte[] ServerSettings()
        {
            var (peer, server) = Join("1.0.0");
            using (server)
            {
                // The yield edit makes the server broadcast a fresh packet, whose raw bytes are
                // returned for Client or for truncation.
                server.Run("set 2 - Black Marble | Black Marble Yield | 4");
                peer.Pump(server, 0.5f);
                return peer.Settings.GetArray();
            }
        }

        /// <summary>A client game joining a bare server that sends the plug-in's Hello, this settings packet and PeerInfo.</summary>
        private static Game Client(byte[] settings)
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // The client game connects to this ephemeral listener; the one connection is accepted
            // and the listener closed.
            var client = new Game(server: false, port: ((IPEndPoint)listener.LocalEndpoint).Port);
            var server = new Peer(listener.AcceptTcpClient());
            listener.Stop();
            // Sent in the server's order: Hello, then settings, then PeerInfo, followed by 1.5 s
            // of client frames.
            server.Rpc.Invoke(Hello, "1.0.0");
            server.Rpc.Invoke(SettingsRpc, new ZPackage(settings));
            server.Rpc.Invoke("PeerInfo", new ZPackage());
            server.Pump(client, 1.5f);
            return client;
        }

        [Fact]
        public void MatchingPeersExchangeVersionsAndSettingsAndJoin()
        {
            var (peer, server) = Join("1.0.0");
            using (server)
            {
                Assert.Equal(new[] { "Hello 1.0.0", "Settings", "PeerInfo" }, peer.Calls);
                // Three edits inside 0.25 s go out as one broadcast at once and one after the pause.
                server.Run("set 2 - Black Marble | Black Marble Yield | 2", "set 2 - Black Marble | Black Marble Yield | 3",
                    "set 2 - Black Marble | Black Marble Yield | 4");
                peer.Pump(server, 0.5f);
                // One packet from the join plus the two broadcasts from the edits makes three.
                Assert.Equal(3, peer.Calls.Count(c => c == "Settings"));
            }
        }

        [Fact]
        public void APeerWithAnotherVersionIsRejectedWithErrorThree()
        {
            var (peer, server) = Join("0.9.0");
            using (server)
            {
                // The server still sends its own Hello before the rejection text and error code 3.
                Assert.Equal(new[] { "Hello 1.0.0", "Rejected This server requires MistlandsControl 1.0.0. Your version is 0.9.0. Install the matching version to join.", "Error 3" }, peer.Calls);
                // Three more seconds of frames give the server time to drop and log the peer.
                peer.Pump(server, 3f);
                Assert.Contains("Server: a peer disconnected", server.Log);
            }
        }

        [Fact]
        public void APeerThatNeverAnswersIsRejectedAfterThirtySeconds()
        {
            int port = FreePort();
            using var server = new Game(port: port);
            var peer = new Peer(new TcpClient("127.0.0.1", port));
            // No error after 29 s of frames but error 5 by 34 s, so the timeout falls in between.
            peer.Pump(server, 29f);
            Assert.DoesNotContain("Error 5", peer.Calls);
            peer.Pump(server, 5f);
            Assert.Contains("Error 5", peer.Calls);
            Assert.Contains("Server: a peer disconnected", server.Log);
        }

        [Fact]
        public void AClientAppliesTheServersSettingsLockedAndKeepsItsOwnFile()
        {
            using var client = Client(ServerSettings());
            Assert.Contains("Joined the server", client.Log);
            Assert.Contains("Black Marble Yield=4", client.Log);
            Assert.Contains("lanvara.mistlandscontrol.Yield", Game.Owners(typeof(MineRock5), "DamageArea"));
            string settings = client.Run("settings", "set 2 - Black Marble | Black Marble Yield | 7");
            // All 19 settings are marked read-only; the set of 7 has no effect and the yield shows
            // the server's 4.
            Assert.Equal(19, settings.Split('\n').Count(l => l.EndsWith("(read-only)")));
            Assert.EndsWith("Black Marble Yield = 4 (read-only)", settings.Trim());
            // The client's own file still holds 1; synced values are not saved to disk.
            Assert.Contains("Black Marble Yield = 1", System.IO.File.ReadAllText(client.ConfigFile));
        }

        [Theory]
        [InlineData(-4)]
        [InlineData(4)]
        public void ATruncatedOrOverlongSettingsPacketEndsTheSession(int change)
        {
            byte[] sent = ServerSettings();
            // -4 cuts the packet short; +4 leaves four zero bytes after a full copy, since
            // Array.Copy copies only the shorter length.
            byte[] changed = new byte[sent.Length + change];
            System.Array.Copy(sent, changed, System.Math.Min(sent.Length, changed.Length));
            using var client = Client(changed);
            Assert.Contains("[Error:MistlandsControl] MistlandsControl 1.0.0: ", client.Log);
            Assert.DoesNotContain("Joined the server", client.Log);
            Assert.Contains("connect error: MistlandsControl 1.0.0: ", client.Log);
            // After the failed join no Yield patch remains on DamageArea.
            Assert.Empty(Game.Owners(typeof(MineRock5), "DamageArea"));
        }
    }
}
