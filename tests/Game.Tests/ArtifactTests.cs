using System;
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
