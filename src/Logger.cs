/*
 * Collects every message Unity reports through Application.logMessageReceived into a shared static
 * list, then renders that list either as rich text for the clipboard or as a standalone HTML page
 * in the user's profile folder. Awake subscribes the static AddLog handler and OnDestroy removes
 * it, so messages are recorded only while a Logger component is alive, but the history is static
 * and outlives the component. Each record is a LogItem. ListToString and ListToStringHTML walk the
 * list in arrival order and hand per-item formatting to ToString and ToStringHTML, while ClearLog
 * empties the list.
 */
using System.IO;
using System.Collections.Generic;
using UnityEngine;
using System.Text.RegularExpressions;
using System.Linq;

public class Logger : MonoBehaviour {

    /// <summary>
    /// Set in Awake and cleared in OnDestroy, so with several Logger components it points at the
    /// last one awakened, and destroying any of them sets it to null.
    /// </summary>
    public static Logger instance;

    /// <summary>
    /// Shared by all components and kept in arrival order. It grows with every message until
    /// ClearLog is called.
    /// </summary>
    public static List<LogItem> logHistory = new List<LogItem>();
    /// <summary>
    /// Evaluated once, when the class is first initialised, so a later change of environment is not
    /// picked up unless this field is reassigned.
    /// </summary>
    public static string logFileFolder = System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile);
    public static string logFileName = "RentavexLog.html";
    /// <summary>
    /// Recomputed on each read, so changing the folder or the file name takes effect on the next
    /// save. Path.Combine inserts the separator, so /home/u and the default name give
    /// /home/u/RentavexLog.html.
    /// </summary>
    public static string logFilePath {
        get {
            return Path.Combine(logFileFolder, logFileName);
        }
    }
    private void Awake() {
        // Each live component adds its own subscription of the same static handler, and each
        // subscription appends one entry per message.
        Application.logMessageReceived += AddLog;
        instance = this;
    }
    private void OnDestroy() {
        // Without this, the static handler would keep recording after the component is gone.
        Application.logMessageReceived -= AddLog;
        instance = null;
    }
    public static void AddLog(string logString, string stackTrace, LogType logType) {
        logHistory.Add(new LogItem(logString, stackTrace, logType));
    }
    public static void CopyLog() {
        // Uses Unity rich-text color tags rather than HTML.
        GUIUtility.systemCopyBuffer = GetCurrentLog();
    }
    public static void SaveLog() {
        // Overwrites any existing file on each save. File.WriteAllText throws if the folder cannot
        // be written.
        File.WriteAllText(logFilePath, LogItem.ListToStringHTML(logHistory));
    }
    public static void ClearLog() {
        logHistory.Clear();
    }
    public static string GetCurrentLog() { return LogItem.ListToString(logHistory); }

    [System.Serializable]
    public class LogItem {
        public string logString = "";
        public string stackTrace = "";
        public LogType logType = LogType.Log;

        public LogItem(string _logString, string _stackTrace, LogType _logType) {
            logString = _logString;
            stackTrace = _stackTrace;
            logType = _logType;
        }

        override public string ToString() {
            string color;
            // Error, Exception and Assert map to red, Warning maps to orange, and Log or any other
            // type gets no color.
            switch (logType) {
                case LogType.Error:
                case LogType.Exception:
                case LogType.Assert:
                    color = "red";
                    break;
                case LogType.Warning:
                    color = "orange";
                    break;
                default:
                    color = "";
                    break;
            }

            // Newlines are trimmed from both ends of each part, and the parts are joined with one
            // newline. A Warning "Low\n" with stack "at X\n" gives "<color=orange>Low\nat
            // X</color>". An empty stack trace leaves a trailing newline inside the tag.
            return (color != "" ? "<color=" + color + ">" : "") + logString.Trim('\n') + "\n" + stackTrace.Trim('\n') + (color != "" ? "</color>" : "");
        }
        public string ToStringHTML() {
            string color;
            switch (logType) {
                case LogType.Error:
                case LogType.Exception:
                case LogType.Assert:
                    color = "red";
                    break;
                case LogType.Warning:
                    color = "orange";
                    break;
                default:
                    color = "";
                    break;
            }

            // Encoding comes first so that angle brackets in messages show as text, and HTMLColors
            // then turns only color tags back into markup. After the <p> wrapper is added, each
            // remaining newline becomes "<br />" followed by a newline.
            return ((color != "" ? "<p style=\"color:" + color + "\">" : "<p>") + HTMLColors(System.Net.WebUtility.HtmlEncode(logString.Trim('\n'))) + "\n" + HTMLColors(System.Net.WebUtility.HtmlEncode(stackTrace.Trim('\n'))) + "</p>").Trim('\n').Replace("\n", "<br />\n");
        }
        /// <summary>
        /// Runs on already-encoded text, so it looks for the encoded form of a color tag rather
        /// than raw angle brackets.
        /// </summary>
        public string HTMLColors(string input) {
            string output = input;
            // Regex to capture color tag
            Regex colorRegex = new Regex(@"(?i)&lt;color\s*=\s*(.+?)\s*&gt;(.+?)&lt;\/color&gt;");
            MatchCollection matches = colorRegex.Matches(input);
            foreach (Match m in matches) {
                // string.Replace rewrites every occurrence of the matched text in the output, so
                // repeated identical tags are all converted by the first match that covers them.
                output = output.Replace(m.Value, m.Result("<span style = \"color:$1\">$2</span>"));
            }
            return output;
        }

        public static string ListToString(List<LogItem> input) {
            List<string> strings = new List<string>();
            foreach (LogItem li in input) {
                strings.Add(li.ToString());
            }
            // Entries are separated by a blank line, and outer newlines are trimmed. An empty list
            // yields an empty string.
            return string.Join("\n\n", strings.ToArray()).Trim('\n');
        }
        public static string ListToStringHTML(List<LogItem> input) {
            // Fills the {ver} and {OS} placeholders. The version lookup dereferences
            // RentavexVersionManager.instance, so SaveLog needs that instance to be set.
            string beg = @"<!DOCTYPE HTML SYSTEM>
<html>
	<head>
		<meta charset=""UTF-8"">
		<meta name=""viewport"" content=""width=device-width, initial-scale=1"">
		<title>Rentavex Launcher Player Log</title>
		<style>" + GetStyles() + @"
		</style>
		<script>
            function copy(ele) {
                //Create a range object to be added to select 
                var range = document.createRange();
                //get element and assign element to range as node content
                range.selectNodeContents(ele.parentNode.getElementsByClassName(""content"")[0]);
                //remove any previous selection
                window.getSelection().removeAllRanges();
                ////add range with fresh content to selection so it get selected
                window.getSelection().addRange(range);
                //copy the selected node value to clipboard.
                document.execCommand(""Copy"");
                //remove all ranges.
                window.getSelection().removeAllRanges();
            }
        </script>
	</head>
	<body>
		<h1 class=""title"">RENTAVEX LAUNCHER - PLAYER LOG</h1>
		<div class=""subtitle"">Version {ver}</div>
		<div class=""subtitle"">{OS}</div>
		<div class=""intromsg"">If you are here, probably you had an error in the launcher. Please submit this report to the developers.<br />
		Contact them on their <a href=""https://discord.gg/invite-placeholder"">Discord</a>, in the <b>#rentavex</b> channel.
	</div>
		<div class=""log-list"">"
                .Replace("{ver}", RentavexVersionManager.instance.currentVersion.niceNumber(false))
                .Replace("{OS}", SystemInfo.operatingSystem);
            // The closing markup holds a script that toggles an "open" class on elements with
            // class log-entry when they are clicked, ignoring clicks on copy buttons, titles and
            // expanded content.
            string end = @"
		</div>
		<script>
            let logItems = document.getElementsByClassName(""log-entry"");
            let toggleLog = function(ev, forceOpen) {
                if (ev.target.classList.contains(""copy"") || // On copy button
                ev.target.classList.contains(""log-entry-title"") || // On link
                ev.target.parentElement.classList.contains(""log-entry-title"") || // On a child of a link
                ev.target.classList.contains(""content"") || // On expanded text
                (!this.classList.contains(""open"") && ev.qoGetHTMLParentWithClass(""content"")) // On not expanded text
                ) { return ""handled""; } // If condition is met, do not expand or close

                let open = this.classList.contains(""open"");
                if (forceOpen) { open = true; }
                this.classList[open ? ""remove"" : ""add""](""open"");
                return ""handled"";
            };
            for (let log of logItems) {
                log.onclick = toggleLog;
            }
        </script>
	</body>
</html>";

            // Each entry is one or more lines. After joining with newlines, every inner line is
            // indented by three tabs to line up with the surrounding markup.
            List<string> logItems = new List<string>();
            foreach (LogItem li in input) {
                logItems.Add(li.ToStringHTML());
            }

            return
                beg
                + string.Join("\n", logItems.ToArray()).Trim('\n').Replace("\n", "\n\t\t\t")
                + end;
        }

        /// <summary>
        /// Returned CSS goes inside the page's style element. It shows copy buttons only on open
        /// entries, keeps closed entries on a single unwrapped line, and chooses an icon glyph and
        /// color from the info, warning or error class.
        /// </summary>
        public static string GetStyles() {
            return @"
			html, input, textarea, select, select.field, button.field {
			    color-scheme: dark light;
			}
			
			.neos-checkbox-button {
			    display: inline-flex;
			}
			
			main.page {
			    padding: 16px;
			    max-width: 1000px;
			}
			
			body {
			    padding: 0;
			    margin: 0;
			    font-family: sans-serif;
			}
			
			p {
			    word-wrap: break-word;
			}
			
			h1.title {
			    font-size: 200%;
			    font-weight: bold;
			    margin-bottom: 0px;
			}
			
			.subtitle {
			    font-size: 150%;
			}
			
			.intromsg {
			    font-size: 120%;
			    margin-block: 1.5rem;
			}
			
			.log-entry {
			    border-bottom: 1pt solid;
			    cursor: pointer;
			    list-style-type: none;
			}

			.log-entry:not(.open) .content {
			    white-space: nowrap;
			    overflow-x: hidden;
			}

			.log-entry:not(.open) .content p,
			.log-entry:not(.open) .content span,
			.log-entry:not(.open) .content button {
			    white-space: nowrap;
			    overflow-x: hidden;
			    list-style-type: none;
			    display: inline;
			}

			.log-entry {
			    padding: 6px;
			    padding-left: 34px;
			    position: relative;
			}

			.log-entry .icon {
			    width: 24px;
			    position: absolute;
			    top: 0;
				margin-top: 3px;
			    left: 2px;
			    user-select: none;
			}
			
			.log-entry .icon::before {
				display: inline-block;
				font-family: ""Font Awesome 6 Free"";
				width: 24px;
			  	color: #007acc;
				user-select: none;
			}

			.log-entry .copy {
			    float: right;
			    display: none;
			}

			.log-entry.open .copy {
			    display: inline-block;
			}

			.log-entry.open .content {
			    word-wrap: break-word;
			}


			.log-entry .content .log-entry-title {
				font-weight: bold;
			}

			.info .icon::before {
				content: ""\f129"";
			}
			.warning .icon::before {
				content: ""\f071"";
			}
			.error .icon::before {
				content: ""\f153"";
			}
			.log-entry .icon::before {
				display: inline-block;
				font-family: ""Font Awesome 6 Free"";
				font-weight: 900;
				font-style: normal;
				user-select: none;
			}
			.icon.info::before {
				color: #007acc;
			}
			.icon.warning::before {
				color: #d4b610;
			}
			.icon.error::before {
				color: red;
			}";
        }
    }
}
