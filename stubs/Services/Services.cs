// Stand-in for Unity Gaming Services (Unity.Services.Core, .Authentication, .Relay, .Relay.Models).
// Sign-in is a plain stand-in that hands out a player id. Relay is a small working replacement kept
// in this process: it hands out allocations and join codes, and joins only a code it handed out.
// Every task completes at once.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Unity.Networking.Transport.Relay;
using Unity.Services.Relay.Models;

namespace Unity.Services.Core
{
    /// <summary>
    /// Initialization does nothing, and anonymous sign-in makes a player id once and then keeps it
    /// for later calls.
    /// </summary>
    public static class UnityServices
    {
        public static Task InitializeAsync() => Task.CompletedTask;
    }
}

namespace Unity.Services.Authentication
{
    public class AuthenticationService
    {
        public static AuthenticationService Instance { get; } = new AuthenticationService();

        public string PlayerId { get; private set; }

        public Task SignInAnonymouslyAsync()
        {
            PlayerId ??= Guid.NewGuid().ToString("N");
            return Task.CompletedTask;
        }
    }
}

namespace Unity.Services.Relay.Models
{
    public class Allocation
    {
        public Guid AllocationId { get; internal set; }
    }

    public class JoinAllocation : Allocation { }
}

namespace Unity.Services.Relay
{
    public class RelayServiceException : Exception
    {
        public RelayServiceException(string message) : base(message) { }
    }

    public class RelayService
    {
        const string CodeLetters = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

        public static RelayService Instance { get; } = new RelayService();

        readonly Dictionary<Guid, string> _codes = new Dictionary<Guid, string>();
        readonly HashSet<string> _handedOut = new HashSet<string>();
        readonly Random _random = new Random();

        /// <summary>
        /// maxConnections and region are ignored here, while the Relay service caps the
        /// allocation's connections at maxConnections and places it in the given region.
        /// </summary>
        public Task<Allocation> CreateAllocationAsync(int maxConnections, string region = null)
        {
            var allocation = new Allocation { AllocationId = Guid.NewGuid() };
            _codes[allocation.AllocationId] = null;
            return Task.FromResult(allocation);
        }

        public Task<string> GetJoinCodeAsync(Guid allocationId)
        {
            if (!_codes.TryGetValue(allocationId, out string code))
                throw new RelayServiceException($"Allocation {allocationId} not found");
            if (code == null)
            {
                var letters = new char[6];
                do
                {
                    for (int i = 0; i < letters.Length; ++i)
                        letters[i] = CodeLetters[_random.Next(CodeLetters.Length)];
                    code = new string(letters);
                } while (!_handedOut.Add(code));
                _codes[allocationId] = code;
            }
            return Task.FromResult(code);
        }

        public Task<JoinAllocation> JoinAllocationAsync(string joinCode)
        {
            if (joinCode == null || !_handedOut.Contains(joinCode))
                throw new RelayServiceException($"Join code '{joinCode}' not found");
            return Task.FromResult(new JoinAllocation { AllocationId = Guid.NewGuid() });
        }
    }

    public static class AllocationUtils
    {
        public static RelayServerData ToRelayServerData(Allocation allocation, string connectionType)
            => new RelayServerData(allocation.AllocationId, connectionType);
    }
}
