using System;
using System.Linq;
using PixelCrushers.DialogueSystem;
using UnityEngine;
using Xunit;

[Collection("Game")]
public class ArtifactTests
{
    [Fact]
    public void AddArtifactGivesSeedsUpToItsLimitAndTheyAreCounted()
    {
        StartedGame.NewGame();
        Assert.Equal(0, Lua.Run("return GetSeedAmount(\"Seed_Mandrake\")").AsInt);
        Assert.Equal(2, Lua.Run("return AddArtifact(\"Seed_Mandrake\", 2, 0)").AsInt);
        Assert.Equal(3, Lua.Run("return AddArtifact(\"Seed_Mandrake\", 5, 3)").AsInt);
        Assert.Equal(3, Lua.Run("return GetArtifactAmount(\"Seed_Mandrake\")").AsInt);
        Assert.Equal(3, Lua.Run("return GetSeedAmount(\"Seed_Mandrake\")").AsInt);
    }

    [Fact]
    public void TheArtifactsMenuOffersAnArtifactOnlyWhileOneIsAvailable()
    {
        StartedGame.NewGame();
        string[] Offered()
        {
            GameManager.ConstructionManager.ShowArtifactsMenu();
            StartedGame.Frames(2);
            var titles = UnityEngine.Object.FindObjectsOfType<RoomContentPickerElement>().Select(e => e.title.text).ToArray();
            GameManager.ConstructionManager.contentPicker.Hide();
            StartedGame.Frames(2);
            return titles;
        }

        Assert.DoesNotContain(Offered(), t => t.StartsWith("Potion Vaporizer"));
        Assert.Equal(1, Lua.Run("return AddArtifact(\"PotionVaporizer\", 1, 1)").AsInt);
        Assert.Contains("Potion Vaporizer (1)", Offered());
    }

    [Fact]
    public void AddArtifactOfAnUnknownPrefabLogsAndReturnsNil()
    {
        StartedGame.NewGame();
        string error = null;
        Action<string, string, LogType> log = (text, _, type) => error = type == LogType.Error ? text : error;
        Debug.LogMessageReceived += log;
        var isNil = Lua.Run("return AddArtifact(\"NoSuchArtifact\", 1, 0) == nil").AsBool;
        Debug.LogMessageReceived -= log;
        Assert.Contains("NoSuchArtifact", error);
        Assert.True(isNil);
    }
}
