// Stand-in for Unity's Localization package (UnityEngine.Localization): string tables, the string
// database that looks entries up (and handles a missing one), and the component that shows a localized
// string in the TMP text on its object.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine.Localization.Settings;
using UnityEngine.Localization.Tables;

namespace UnityEngine.Localization
{
    /// <summary>A language.</summary>
    public class Locale : ScriptableObject
    {
    }
}

namespace UnityEngine.Localization.Tables
{
    /// <summary>Names a string table.</summary>
    public struct TableReference
    {
        public string TableCollectionName { get; private set; }

        public static implicit operator TableReference(string tableCollectionName)
            => new TableReference { TableCollectionName = tableCollectionName };
    }

    /// <summary>One language's strings of a table, by key.</summary>
    public class StringTable : ScriptableObject
    {
        private readonly Dictionary<string, string> _entries = new();

        public void AddEntry(string key, string localized) => _entries[key] = localized;

        internal bool TryGet(string key, out string value) => _entries.TryGetValue(key, out value);
    }
}

namespace UnityEngine.Localization.Settings
{
    public static class LocalizationSettings
    {
        public static LocalizedStringDatabase StringDatabase { get; } = new LocalizedStringDatabase();

        internal static Locale SelectedLocale { get; } = new Locale { name = "English (en)" };
    }

    /// <summary>The string tables of the selected language.</summary>
    public class LocalizedStringDatabase : Il2CppSystem.Object
    {
        private readonly Dictionary<string, StringTable> _tables = new();

        /// <summary>The table of that name, made empty the first time.</summary>
        public StringTable GetTable(TableReference tableReference)
        {
            string name = tableReference.TableCollectionName ?? "";
            if (!_tables.TryGetValue(name, out var table)) _tables[name] = table = new StringTable { name = name };
            return table;
        }

        /// <summary>The entry's text; a key the table lacks (so with no key id) goes through ProcessUntranslatedText.</summary>
        public string GetLocalizedString(TableReference tableReference, string key)
        {
            var table = GetTable(tableReference);
            return table.TryGet(key, out var value)
                ? value
                : ProcessUntranslatedText(key, 0, tableReference, table, LocalizationSettings.SelectedLocale);
        }

        /// <summary>What a missing entry shows: the missing-translation message.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public string ProcessUntranslatedText(string key, long keyId, TableReference tableReference, StringTable table, Locale locale)
            => $"No translation found for '{key}' in {tableReference.TableCollectionName}";
    }
}

namespace UnityEngine.Localization.Components
{
    /// <summary>Shows a table entry's text in the TMP text on its object (or below it) whenever it is
    /// enabled or its entry changes; while disabled it leaves that text alone.</summary>
    public class LocalizeStringEvent : MonoBehaviour
    {
        private string _table = "";
        private string _entry = "";

        public void SetTable(string tableReference)
        {
            _table = tableReference;
            RefreshString();
        }

        public void SetEntry(string entryName)
        {
            _entry = entryName;
            RefreshString();
        }

        private void RefreshString()
        {
            if (!enabled || !gameObject.activeInHierarchy || string.IsNullOrEmpty(_entry)) return;
            var label = GetComponent<TMP_Text>() ?? GetComponentInChildren<TMP_Text>(true);
            if (label != null) label.text = LocalizationSettings.StringDatabase.GetLocalizedString(_table, _entry);
        }

        private void OnEnable() => RefreshString();
    }
}
