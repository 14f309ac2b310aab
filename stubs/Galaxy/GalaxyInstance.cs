// Stand-in for the GOG Galaxy SDK's Galaxy.Api.GalaxyInstance, IUser, IStats, IApps and GalaxyID: a local signed-in user whose stats and achievements are kept in memory; no DLC is owned unless a test says so.
using System;
using System.Collections.Generic;

namespace Galaxy.Api
{
    public class GalaxyID
    {
        readonly ulong _value;

        public GalaxyID(ulong value) => _value = value;

        public ulong ToUint64() => _value;

        public bool IsValid() => _value != 0;

        public override bool Equals(object obj) => obj is GalaxyID other && other._value == _value;

        public override int GetHashCode() => _value.GetHashCode();

        public override string ToString() => _value.ToString();
    }

    public static class GalaxyInstance
    {
        public class Error : ApplicationException
        {
            public Error(string message) : base(message)
            {
            }
        }

        static readonly IUser TheUser = new IUser();
        static readonly IStats TheStats = new IStats();
        static readonly IApps TheApps = new IApps();

        public static IUser User() => TheUser;

        public static IStats Stats() => TheStats;

        public static IApps Apps() => TheApps;

        // For tests only: marks a DLC (by product id) as installed or not.
        public static void SetDlcInstalledForTests(ulong productId, bool installed) => TheApps.SetInstalled(productId, installed);
    }

    public class IUser
    {
        readonly GalaxyID _id = new GalaxyID(1);

        internal IUser()
        {
        }

        public bool SignedIn() => true;

        public bool IsLoggedOn() => true;

        public GalaxyID GetGalaxyID() => _id;
    }

    public class IApps
    {
        readonly HashSet<ulong> _installed = new HashSet<ulong>();

        internal IApps()
        {
        }

        internal void SetInstalled(ulong productId, bool installed)
        {
            if (installed)
                _installed.Add(productId);
            else
                _installed.Remove(productId);
        }

        public bool IsDlcInstalled(ulong productID) => _installed.Contains(productID);
    }

    public class IStats
    {
        readonly Dictionary<string, uint> _unlocked = new Dictionary<string, uint>();
        readonly Dictionary<string, int> _intStats = new Dictionary<string, int>();
        bool _retrieved;

        internal IStats()
        {
        }

        void CheckRetrieved()
        {
            if (!_retrieved)
                throw new GalaxyInstance.Error("User stats and achievements were not retrieved");
        }

        // Retrieving is local and at once: the retrieve listeners hear of it before this returns.
        public void RequestUserStatsAndAchievements()
        {
            _retrieved = true;
            var id = GalaxyInstance.User().GetGalaxyID();
            foreach (var listener in Listeners.Of<IUserStatsAndAchievementsRetrieveListener>())
                listener.OnUserStatsAndAchievementsRetrieveSuccess(id);
        }

        public void GetAchievement(string name, ref bool unlocked, ref uint unlockTime)
        {
            CheckRetrieved();
            unlocked = _unlocked.TryGetValue(name, out unlockTime);
        }

        public void SetAchievement(string name)
        {
            CheckRetrieved();
            if (_unlocked.ContainsKey(name))
                return;
            _unlocked[name] = (uint)DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            foreach (var listener in Listeners.Of<IAchievementChangeListener>())
                listener.OnAchievementUnlocked(name);
        }

        public void ClearAchievement(string name)
        {
            CheckRetrieved();
            _unlocked.Remove(name);
        }

        public int GetStatInt(string name)
        {
            CheckRetrieved();
            return _intStats.TryGetValue(name, out var value) ? value : 0;
        }

        public void SetStatInt(string name, int value)
        {
            CheckRetrieved();
            _intStats[name] = value;
        }

        // Storing is in memory: the store listeners are told it succeeded.
        public void StoreStatsAndAchievements()
        {
            CheckRetrieved();
            foreach (var listener in Listeners.Of<IStatsAndAchievementsStoreListener>())
                listener.OnUserStatsAndAchievementsStoreSuccess();
        }

        // Clears every stat and achievement, then tells the retrieve listeners the (empty) values are there.
        public void ResetStatsAndAchievements()
        {
            CheckRetrieved();
            _unlocked.Clear();
            _intStats.Clear();
            RequestUserStatsAndAchievements();
        }
    }
}
