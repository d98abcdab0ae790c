/*
 * A ScriptableObject asset created from the Localization menu that stores a list of string keys,
 * each with its English and Japanese text.
 */
using UnityEngine;
using System.Collections.Generic;

namespace Unity.Cloud.CSEDemo
{
    [CreateAssetMenu(fileName = "LocalizationData", menuName = "Localization/Localization Data")]
    public class LocalizationData : ScriptableObject
    {
        [System.Serializable]
        public class LocalizedString
        {
            public string key;
            public string en;
            public string ja;
        }

        public List<LocalizedString> strings = new List<LocalizedString>();
    }
}
