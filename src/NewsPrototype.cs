/*
 * Inspector-edited asset holding news entries, each with image, title, description, store
 * restrictions and a large-display flag.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using SonyPS4;
using Rewired;
using kite;

public class NewsPrototype : ScriptableObject
{
    [Serializable]
    public class NewsItem
    {
        public Sprite image;
        public string title;
        public string description;
        public string[] storeRestrictions;
        public bool isLarge;
    }

    [Tooltip("News items")]
    public NewsItem[] news;
}
