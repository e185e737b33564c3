// Stand-in for the optional ModHub plug-in (GUID fentafen.modhub): it keeps the entries that
// plug-ins register, and the host opens one as a click on it in ModHub would.
using System;
using System.Collections.Generic;
using BepInEx;
using UnityEngine;

namespace ModHub
{
    [BepInPlugin("fentafen.modhub", "ModHub", "1.0.0")]
    public class ModHubPlugin : BaseUnityPlugin
    {
        public class Entry
        {
            public string Id, Title, Description;
            public Sprite Icon;
            public Action Open;
        }

        public static readonly List<Entry> Entries = new List<Entry>();

        public static void Register(string id, string title, string description, Sprite icon, Action open)
        {
            Entries.RemoveAll(e => e.Id == id);
            Entries.Add(new Entry { Id = id, Title = title, Description = description, Icon = icon, Open = open });
        }

        /// <summary>Host side: a click on the entry.</summary>
        public static bool OpenEntry(string id)
        {
            Entry entry = Entries.Find(e => e.Id == id);
            entry?.Open();
            return entry != null;
        }
    }
}
