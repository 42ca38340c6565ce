// Stand-in for the Discord Game SDK: the Discord client is a host that does not exist here.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Discord
{
    public enum Result
    {
        Ok = 0,
        ServiceUnavailable,
        InternalError,
        NotRunning,
        NotFound,
    }

    public enum CreateFlags
    {
        Default = 0,
        NoRequireDiscord = 1,
    }

    public class ResultException : Exception
    {
        public readonly Result Result;

        public ResultException(Result result) : base(result.ToString())
        {
            Result = result;
        }
    }

    public delegate void UpdateActivityHandler(Result res);
    public delegate void ClearActivityHandler(Result res);

    // Fields (not properties) so that nested object initializers work on them
    public struct ActivityTimestamps
    {
        public long Start;
        public long End;
    }

    public struct ActivityAssets
    {
        public string LargeImage;
        public string LargeText;
        public string SmallImage;
        public string SmallText;
    }

    public struct PartySize
    {
        public int CurrentSize;
        public int MaxSize;
    }

    public struct ActivityParty
    {
        public string Id;
        public PartySize Size;
    }

    public struct ActivitySecrets
    {
        public string Match;
        public string Join;
        public string Spectate;
    }

    public struct Activity
    {
        public string State;
        public string Details;
        public ActivityTimestamps Timestamps;
        public ActivityAssets Assets;
        public ActivityParty Party;
        public ActivitySecrets Secrets;
        public bool Instance;
    }

    public class Discord : IDisposable
    {
        readonly ActivityManager activityManager;
        readonly ApplicationManager applicationManager = new ApplicationManager();
        // Callbacks waiting for the next RunCallbacks()
        readonly List<Action> pending = new List<Action>();

        /// <summary>
        /// Ignores clientId and flags and never fails, whereas the Discord Game SDK connects to the
        /// Discord client here and throws a ResultException when it cannot.
        /// </summary>
        public Discord(long clientId, ulong flags)
        {
            activityManager = new ActivityManager(pending);
        }

        public ActivityManager GetActivityManager()
        {
            return activityManager;
        }

        public ApplicationManager GetApplicationManager()
        {
            return applicationManager;
        }

        public void RunCallbacks()
        {
            Action[] due = pending.ToArray();
            pending.Clear();
            foreach (Action callback in due)
                callback();
        }

        public void Dispose()
        {
            pending.Clear();
        }
    }

    public class ActivityManager
    {
        readonly List<Action> pending;

        internal ActivityManager(List<Action> pending)
        {
            this.pending = pending;
        }

        /// <summary>
        /// Only prints the activity and queues an Ok result for the next RunCallbacks; the Game SDK
        /// sends it to the Discord client, which can answer with an error.
        /// </summary>
        public void UpdateActivity(Activity activity, UpdateActivityHandler callback)
        {
            Console.WriteLine("Discord: activity \"" + activity.Details + "\" / \"" + activity.State + "\" large=" + activity.Assets.LargeImage
                + " small=" + activity.Assets.SmallImage + " (" + activity.Assets.SmallText + ")");
            pending.Add(() => callback?.Invoke(Result.Ok));
        }

        public void ClearActivity(ClearActivityHandler callback)
        {
            Console.WriteLine("Discord: activity cleared");
            pending.Add(() => callback?.Invoke(Result.Ok));
        }
    }

    public class ApplicationManager
    {
        // The locale the Discord client would report: here the environment's ("" when invariant)
        public string GetCurrentLocale()
        {
            return CultureInfo.CurrentUICulture.Name;
        }
    }
}
