// Stand-in for Unity Gaming Services' authentication: anonymous sign-in on a later frame, account notices only as a test sets them.
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Unity.Services.Core;
using UnityEngine;

namespace Unity.Services.Authentication
{
    public class Notification
    {
        public string CaseId { get; set; }
        public string Message { get; set; }
        public string CreatedAt { get; set; }
    }

    public interface IAuthenticationService
    {
        bool IsSignedIn { get; }
        string LastNotificationDate { get; }
        Task SignInAnonymouslyAsync();
        Task<List<Notification>> GetNotificationsAsync();
    }

    public static class AuthenticationService
    {
        // The account's notices, none unless a test adds some; cleared when the game stops. A notice without CreatedAt dates from the epoch.
        public static readonly List<Notification> Notices = new();
        public static IAuthenticationService Instance { get; } = new Anonymous();

        static AuthenticationService() { PlayerLoop.Resetting += () => { Notices.Clear(); ((Anonymous)Instance).IsSignedIn = false; }; }

        sealed class Anonymous : IAuthenticationService
        {
            public bool IsSignedIn { get; set; }

            public string LastNotificationDate => IsSignedIn && Notices.Count > 0
                ? Notices.Select(n => string.IsNullOrEmpty(n.CreatedAt) ? "1970-01-01T00:00:00Z" : n.CreatedAt).Max()
                : null;

            public async Task SignInAnonymouslyAsync()
            {
                await UnityServices.Later();
                IsSignedIn = true;
            }

            public async Task<List<Notification>> GetNotificationsAsync()
            {
                await UnityServices.Later();
                return Notices.ToList();
            }
        }
    }
}
