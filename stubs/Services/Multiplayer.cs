// Stand-in for Unity Gaming Services' sessions with relay: a created session gets a join code and starts NetworkManager.Singleton as host; no other process, so no session can be joined.
using System;
using System.Threading.Tasks;
using Unity.Netcode;
using Unity.Services.Core;

namespace Unity.Services.Multiplayer
{
    public class SessionOptions
    {
        /// <summary>
        /// This stub never reads MaxPlayers, IsPrivate or Name. The real service applies them to
        /// the session it creates.
        /// </summary>
        public int MaxPlayers { get; set; }
        public bool IsPrivate { get; set; }
        public string Name { get; set; }
        internal bool RelayNetwork;
    }

    public static class SessionOptionsExtensions
    {
        public static T WithRelayNetwork<T>(this T options) where T : SessionOptions
        {
            options.RelayNetwork = true;
            return options;
        }
    }

    public enum SessionError { Unknown, SessionNotFound }

    public class SessionException : Exception
    {
        public SessionError Error { get; }
        public SessionException(string message, SessionError error) : base(message) { Error = error; }
    }

    public interface ISession
    {
        string Id { get; }
        string Code { get; }
        bool IsHost { get; }
        IHostSession AsHost();
        Task LeaveAsync();
        event Action Deleted;
        event Action RemovedFromSession;
        event Action<string> SessionHostChanged;
    }

    public interface IHostSession : ISession
    {
        Task DeleteAsync();
    }

    public interface IMultiplayerService
    {
        Task<IHostSession> CreateSessionAsync(SessionOptions options);
        Task<ISession> JoinSessionByCodeAsync(string sessionCode);
    }

    public static class MultiplayerService
    {
        public static IMultiplayerService Instance { get; } = new Service();

        sealed class Service : IMultiplayerService
        {
            const string CodeCharacters = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";

            public async Task<IHostSession> CreateSessionAsync(SessionOptions options)
            {
                await UnityServices.Later();
                var code = new char[6];
                for (int i = 0; i < code.Length; i++) code[i] = CodeCharacters[Random.Shared.Next(CodeCharacters.Length)];
                var session = new HostSession(Guid.NewGuid().ToString(), new string(code));
                if (options.RelayNetwork)
                {
                    var manager = NetworkManager.Singleton;
                    if (manager == null) throw new SessionException("No NetworkManager to start the relay network on.", SessionError.Unknown);
                    if (!manager.StartHost()) throw new SessionException("The network host could not start.", SessionError.Unknown);
                    session.Network = manager;
                }
                return session;
            }

            public async Task<ISession> JoinSessionByCodeAsync(string sessionCode)
            {
                await UnityServices.Later();
                throw new SessionException("Session not found", SessionError.SessionNotFound);
            }
        }

        sealed class HostSession : IHostSession
        {
            internal NetworkManager Network;
            public string Id { get; }
            public string Code { get; }
            public bool IsHost => true;
#pragma warning disable CS0067 // A lone host's session is not deleted by others, nor is it removed from it or handed to another host.
            public event Action Deleted;
            public event Action RemovedFromSession;
            public event Action<string> SessionHostChanged;
#pragma warning restore CS0067

            internal HostSession(string id, string code) { Id = id; Code = code; }

            public IHostSession AsHost() => this;
            public Task LeaveAsync() => End();
            public Task DeleteAsync() => End();

            // Leaving or deleting a session with a relay network stops the network it started.
            async Task End()
            {
                await UnityServices.Later();
                if (Network != null && Network.IsListening) Network.Shutdown();
                Network = null;
            }
        }
    }
}
