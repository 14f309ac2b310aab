/*
 * Plain data holder: a tag with its weight, an importance, minimum and maximum ratings, and a text
 * key.
 */
using static Database;
using Language.Lua;
using OdinSerializer;
using UnityEngine;
using UnityEngine.Serialization;

public class LaunchMarketingComment
{
    public PotionTag Tag;
    public int TagWeight;
    public int Importance;
    public int MinRating;
    public int MaxRating;
    public string TextKey;
}
