/*
 * Adds nothing, so AchievementManager's behaviour applies unchanged.
 */
using Unity.Entities;
using UnityEngine;
using UnityEngine.SocialPlatforms;

public class DummyAchievementManager : AchievementManager
{
}
