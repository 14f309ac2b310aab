// Stand-in for the GOG Galaxy SDK's Galaxy.Api listener classes (stats/achievements retrieve, store, achievement change): global listeners register themselves when made and leave when disposed.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Galaxy.Api
{
    internal static class Listeners
    {
        static readonly List<object> Registered = new List<object>();

        internal static void Add(object listener) => Registered.Add(listener);

        internal static void Remove(object listener) => Registered.Remove(listener);

        internal static T[] Of<T>() => Registered.OfType<T>().ToArray();
    }

    public abstract class IUserStatsAndAchievementsRetrieveListener : IDisposable
    {
        public enum FailureReason
        {
            FAILURE_REASON_UNDEFINED,
            FAILURE_REASON_CONNECTION_FAILURE
        }

        public abstract void OnUserStatsAndAchievementsRetrieveSuccess(GalaxyID userID);

        /// <summary>
        /// Nothing in these stubs raises the failure callbacks, as retrieving and storing are in
        /// memory and always succeed, while the Galaxy SDK calls them when a request fails, for
        /// instance on a connection failure.
        /// </summary>
        public abstract void OnUserStatsAndAchievementsRetrieveFailure(GalaxyID userID, FailureReason failureReason);

        public virtual void Dispose()
        {
        }
    }

    public abstract class IStatsAndAchievementsStoreListener : IDisposable
    {
        public enum FailureReason
        {
            FAILURE_REASON_UNDEFINED,
            FAILURE_REASON_CONNECTION_FAILURE
        }

        public abstract void OnUserStatsAndAchievementsStoreSuccess();

        public abstract void OnUserStatsAndAchievementsStoreFailure(FailureReason failureReason);

        public virtual void Dispose()
        {
        }
    }

    public abstract class IAchievementChangeListener : IDisposable
    {
        public abstract void OnAchievementUnlocked(string name);

        public virtual void Dispose()
        {
        }
    }

    public abstract class GlobalUserStatsAndAchievementsRetrieveListener : IUserStatsAndAchievementsRetrieveListener
    {
        protected GlobalUserStatsAndAchievementsRetrieveListener() => Listeners.Add(this);

        public override void Dispose() => Listeners.Remove(this);
    }

    public abstract class GlobalStatsAndAchievementsStoreListener : IStatsAndAchievementsStoreListener
    {
        protected GlobalStatsAndAchievementsStoreListener() => Listeners.Add(this);

        public override void Dispose() => Listeners.Remove(this);
    }

    public abstract class GlobalAchievementChangeListener : IAchievementChangeListener
    {
        protected GlobalAchievementChangeListener() => Listeners.Add(this);

        public override void Dispose() => Listeners.Remove(this);
    }
}
