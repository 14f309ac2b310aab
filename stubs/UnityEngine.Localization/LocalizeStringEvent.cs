// Stand-in for Unity's Localization LocalizeStringEvent: while enabled, hands its LocalizedString's text to OnUpdateString.
using System;
using UnityEngine.Events;

namespace UnityEngine.Localization.Events
{
    [Serializable]
    public class UnityEventString : UnityEvent<string>
    {
    }
}

namespace UnityEngine.Localization.Components
{
    public class LocalizeStringEvent : MonoBehaviour
    {
        [SerializeField] LocalizedString m_StringReference = new LocalizedString();
        [SerializeField] Events.UnityEventString m_UpdateString = new Events.UnityEventString();
        bool _listening;

        public LocalizedString StringReference
        {
            get => m_StringReference;
            set
            {
                var listening = _listening;
                Unlisten();
                m_StringReference = value;
                if (listening)
                    Listen();
            }
        }

        public Events.UnityEventString OnUpdateString
        {
            get => m_UpdateString;
            set => m_UpdateString = value;
        }

        protected virtual void OnEnable() => Listen();

        protected virtual void OnDisable() => Unlisten();

        void Listen()
        {
            if (_listening || m_StringReference == null)
                return;
            _listening = true;
            m_StringReference.StringChanged += UpdateString;
        }

        void Unlisten()
        {
            if (!_listening)
                return;
            _listening = false;
            m_StringReference.StringChanged -= UpdateString;
        }

        protected virtual void UpdateString(string value) => m_UpdateString.Invoke(value);
    }
}
