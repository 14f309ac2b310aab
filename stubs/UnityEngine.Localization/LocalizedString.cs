// Stand-in for Unity's Localization LocalizedString: a table entry reference that gives its text in the selected locale, and tells its StringChanged listeners when the text is refreshed or the locale changes.
using System;
using UnityEngine.Localization.Settings;
using UnityEngine.Localization.Tables;

namespace UnityEngine.Localization
{
    [Serializable]
    public class LocalizedString
    {
        public delegate void ChangeHandler(string value);

        [SerializeField] TableReference m_TableReference;
        [SerializeField] TableEntryReference m_TableEntryReference;
        ChangeHandler _changed;

        public TableReference TableReference
        {
            get => m_TableReference;
            set
            {
                m_TableReference = value;
                RefreshString();
            }
        }

        public TableEntryReference TableEntryReference
        {
            get => m_TableEntryReference;
            set
            {
                m_TableEntryReference = value;
                RefreshString();
            }
        }

        public bool IsEmpty => string.IsNullOrEmpty(m_TableReference.TableCollectionName) || (string.IsNullOrEmpty(m_TableEntryReference.Key) && m_TableEntryReference.KeyId == 0);

        public string GetLocalizedString() =>
            LocalizationSettings.StringDatabase.GetLocalizedString(m_TableReference, m_TableEntryReference);

        // A new listener is told the current text at once, as Unity does (an empty reference has none).
        public event ChangeHandler StringChanged
        {
            add
            {
                if (_changed == null)
                    LocalizationSettings.SelectedLocaleChanged += OnSelectedLocaleChanged;
                _changed += value;
                if (!IsEmpty)
                    value?.Invoke(GetLocalizedString());
            }
            remove
            {
                _changed -= value;
                if (_changed == null)
                    LocalizationSettings.SelectedLocaleChanged -= OnSelectedLocaleChanged;
            }
        }

        void OnSelectedLocaleChanged(Locale locale) => RefreshString();

        public bool RefreshString()
        {
            if (_changed == null)
                return false;
            _changed(GetLocalizedString());
            return true;
        }

        public override string ToString() => $"{m_TableReference}/{m_TableEntryReference}";
    }
}
