/*
 * Keeps one persistent Discord Game SDK object for the app. The first instance survives scene
 * loads and creates the SDK only when a Discord process is found; later instances destroy
 * themselves. Setup stores the activity and application managers in static fields, which the
 * static UpdatePresence and ClearPresence use. Update pumps SDK callbacks every frame. When
 * Discord isn't found, or the SDK fails with anything but NotRunning, the object is deactivated
 * after DiscordRichPresence.instance is pointed at this object's component.
 */
using UnityEngine;
using Discord;

public class DiscordController : MonoBehaviour
{
    const long DISCORD_APPLICATION_ID = 0; // Discord application id

    public static Discord.Discord discord;
    public static DiscordController instance;
    public static Discord.ActivityManager activityManager;
    public static Discord.ApplicationManager applicationManager;

    public static bool DiscordIsRunning {
        // Detects Discord by looking for a running process named Discord, DiscordPTB or
        // DiscordCanary. The check runs again on every presence update and clear.
        get
        {
            //currently pretty cursed way of getting the information, but works
            return System.Diagnostics.Process.GetProcessesByName("Discord").Length > 0 ||
                System.Diagnostics.Process.GetProcessesByName("DiscordPTB").Length > 0 ||
                System.Diagnostics.Process.GetProcessesByName("DiscordCanary").Length > 0;
        }
    }

    public void Awake()
    {
        if(instance == null)
        {
            instance = this;
            DontDestroyOnLoad(gameObject);
            if (DiscordIsRunning)
                Setup();
            else
            {
                // Without Discord, the rich-presence component on this object is still set as that
                // class's singleton before the object is deactivated.
                DiscordRichPresence.instance = GetComponent<DiscordRichPresence>();
                gameObject.SetActive(false);
            }
        }
        else if(instance != this)
        {
            Destroy(gameObject);
        }
    }

    public void Setup()
    {
        try
        {
            // Creating the SDK object can throw a ResultException, which is handled below.
            discord = new Discord.Discord(DISCORD_APPLICATION_ID, (System.UInt64)Discord.CreateFlags.NoRequireDiscord);
        }
        catch(ResultException e)
        {
            Debug.LogWarning("Couldn't create a Discord Game SDK instance. DiscordGameSDK has been disabled");
            DiscordRichPresence.instance = GetComponent<DiscordRichPresence>();
            // On a NotRunning error the object stays active. Because discord is still null, Start
            // calls Setup again, and Update keeps running.
            if (e.Message != "NotRunning") //should stay like this for now
                gameObject.SetActive(false);
            return;
        }
        activityManager = discord.GetActivityManager();
        applicationManager = discord.GetApplicationManager();
    }

    public void Start()
    {
        // Runs Setup again only when Awake left the SDK object missing, for example after a
        // NotRunning failure.
        if (discord == null)
            Setup();
    }

    void OnDestroy()
    {
        // Only the singleton disposes the shared SDK object, so destroying a duplicate leaves it
        // alone. The field is cleared so later null checks see it as gone.
        if (discord != null && instance == this)
        {
            discord.Dispose();
            discord = null;
        }
    }


    public static bool UpdatePresence(string details, string state = "", long start = 0, long end = 0, string largeImage = "", string largeText = "",
        string smallImage = "", string smallText = "", string partyId = "", int size = 0, int max = 0, string match = "", string join = "", string spectate = "")
    {
        // Returns false without touching the SDK when no Discord process is found.
        if (!DiscordIsRunning) return false;
        // Each argument fills one activity field. The defaults are 0 for the numbers and empty
        // strings for the text.
        var activity = new Discord.Activity
        {
            State = state,
            Details = details,
            //WHY DO WE NEED TO CREATE ANOTHER VARIABLE FOR EVERY SINGLE ACTIVITY. WHYYYY DISCORD!!!!!!!!!!!
            Timestamps =
            {
                Start = start,
                End = end
            },
            //assets: sets the image to be displayed, and the image's name.
            //alert is optional and for background image, 
            //current image has partially transparent background, but a tooltip is still needed
            Assets =
            {
                LargeImage = largeImage,
                LargeText = largeText,
                SmallImage = smallImage,
                SmallText = smallText
            },
            //party is pretty useless
            Party =
            {
                Id = partyId,
                Size =
                {
                    CurrentSize = size,
                    MaxSize = max
                }
            },
            Secrets =
            {
                Match = match,
                Join = join,
                Spectate = spectate
            },
            Instance = true //set to true! Let the discord server know!
        };
        // output is written from the SDK's result callback: true only for Result.Ok, otherwise
        // false.
        bool output = false;
        // Without an activity manager, for example after Setup failed, a warning is logged and
        // false is returned.
        if (activityManager == null) { Debug.LogWarning("DiscordGameSDK: No reference to activityManager"); return output; }
        activityManager.UpdateActivity(activity, (result) =>
        {
            if (result == Result.Ok)
                output = true;
            else
                output = false;
        });
        return output;
    }

    public static bool ClearPresence()
    {
        if (!DiscordIsRunning) return false;
        bool output = false;
        if (activityManager == null) { Debug.LogWarning("DiscordGameSDK: No reference to activityManager"); return output; }
        activityManager.ClearActivity((result) =>
        {
            if (result == Result.Ok)
                output = true;
            else
                output = false;
        });
        return output;
    }


    //Discord library function that must be called regularly, so it runs every frame
    void Update()
    {
        // Logs a warning on every frame while the SDK object is missing.
        if (discord == null) { Debug.LogWarning("DiscordGameSDK: No reference to discord"); return; }
        try
        {
            // RunCallbacks dispatches pending SDK results, including those passed to
            // UpdateActivity and ClearActivity.
            discord.RunCallbacks();
        }
        catch (ResultException e)
        {
            // A NotRunning error is ignored, and callbacks are tried again next frame. Any other
            // error logs the result and deactivates the object, which stops Update.
            if (e.Message != "NotRunning") //should stay like this for now
            {
                Debug.LogWarning("DiscordGameSDK error: " + e.Message + " (result): " + e.Result.ToString() + "\nThe plugin will now close");
                gameObject.SetActive(false);
            }
        }
    }
}
