// Stand-in for Unity Gaming Services' core: initialisation that completes on a later frame.
using System.Threading.Tasks;
using UnityEngine;

namespace Unity.Services.Core
{
    public enum ServicesInitializationState { Uninitialized, Initializing, Initialized }

    public static class UnityServices
    {
        public static ServicesInitializationState State { get; private set; }

        static UnityServices() { PlayerLoop.Resetting += () => State = ServicesInitializationState.Uninitialized; }

        public static async Task InitializeAsync()
        {
            if (State == ServicesInitializationState.Uninitialized) State = ServicesInitializationState.Initializing;
            await Later();
            State = ServicesInitializationState.Initialized;
        }

        // A network call's answer: the continuation runs in the loop's first pump of a later frame.
        internal static async Task Later()
        {
            int frame = Time.frameCount;
            do await Task.Yield(); while (Time.frameCount == frame && PlayerLoop.Running);
        }
    }
}
