/*
 * Loads CSV translation tables from Resources and serves their rows by ID, one static instance per
 * table subclass. DB keeps the parsed CSV with its row IDs and language columns. GetRow pairs a
 * line with its DB, so a Row can turn a language name into a cell.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Translations
{
    /// <summary>
    /// A translations table, read from Resources/Translations/{name}.csv (header: ID, then one column per language)
    /// </summary>
    public abstract class DB
    {
        readonly CSVReader csv;
        public readonly List<string> rowIDs;
        public readonly List<string> languages;

        protected DB(string name)
        {
            csv = CSVReader.New(Resources.Load<TextAsset>("Translations/" + name).text);
            rowIDs = csv.GetIDs();
            languages = csv.GetSimpleColumns();
        }

        public Row GetRow(string ID)
        {
            // Unknown IDs throw KeyNotFoundException before the CSV lookup; callers such as
            // OptionButton test rowIDs first.
            if (!rowIDs.Contains(ID)) throw new KeyNotFoundException(ID);
            return new Row(csv.GetLineFromID(ID), this);
        }

        public class Row
        {
            readonly CSVLine line;
            readonly DB db;

            public Row(CSVLine line, DB db)
            {
                this.line = line;
                this.db = db;
            }

            /// <summary>
            /// Language columns follow the ID column, so with languages [en, fr], "fr" reads index
            /// 2. An unknown language gives IndexOf −1 and so index 0.
            /// </summary>
            public string GetStringData(string lang) => line[db.languages.IndexOf(lang) + 1];
        }
    }

    /// <summary>
    /// Each table's Instance is created, and its CSV loaded and parsed, when its class is
    /// initialised; a missing resource makes Resources.Load return null, so the load fails there.
    /// </summary>
    public class Generic : DB { public static Generic Instance { get; } = new Generic(); Generic() : base("Generic") { } }
    public class UpdaterManagerTexts : DB { public static UpdaterManagerTexts Instance { get; } = new UpdaterManagerTexts(); UpdaterManagerTexts() : base("UpdaterManagerTexts") { } }
    public class RentavexUpdaterTexts : DB { public static RentavexUpdaterTexts Instance { get; } = new RentavexUpdaterTexts(); RentavexUpdaterTexts() : base("RentavexUpdaterTexts") { } }
    public class Popups : DB { public static Popups Instance { get; } = new Popups(); Popups() : base("Popups") { } }
    public class Settings : DB { public static Settings Instance { get; } = new Settings(); Settings() : base("Settings") { } }
    public class DiscordWidget : DB { public static DiscordWidget Instance { get; } = new DiscordWidget(); DiscordWidget() : base("DiscordWidget") { } }
    public class DiscordRichPresence : DB { public static DiscordRichPresence Instance { get; } = new DiscordRichPresence(); DiscordRichPresence() : base("DiscordRichPresence") { } }
}
