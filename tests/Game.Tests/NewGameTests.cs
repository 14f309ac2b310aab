/*
 * Starts new games through StartedGame.NewGame, whose callbacks set up the difficulty dialog or
 * the house banner before play begins, and then checks the chosen config, starting credits, house
 * name, sigil and colour, loans and whether time runs.
 */
using Unity.Entities;
using UnityEngine;
using Xunit;

[Collection("Game")]
public class NewGameTests
{
    [Fact]
    public void ANewGameStartsFromTheMainMenuWithTheChosenDifficulty()
    {
        StartedGame.NewGame(dialog =>
        {
            dialog.easyToggle.isOn = true;
            dialog.OnDifficultyToggle(true);
        });

        Assert.Equal(GameDifficulty.Easy, GameManager.Difficulty);
        // Assert.Same requires Config to be the easyConfig object itself, not an equal copy.
        Assert.Same(GameManager.Instance.easyConfig, GameManager.Config);
        Assert.Equal(GameManager.Instance.easyConfig.economy.startingCredits, GameManager.Instance.GetGameState().Credits);
        Assert.Equal("Default", GameManager.HouseSceneManager.CurrentSceneId);
        Assert.Equal("Test House", GameManager.Instance.PlayerHouseName);
        Assert.False(Object.FindObjectOfType<MainMenuPanel>(true).IsVisible);
        // Once the game has started, the time system must not be left paused.
        Assert.False(World.DefaultGameObjectInjectionWorld.GetExistingSystem<GameTimeSystem>().IsPaused);
    }

    [Fact]
    public void TheHouseBannerGivesTheHouseItsSigilAndColourAndRefusesANameUnderTwoCharacters()
    {
        StartedGame.NewGame(name: banner =>
        {
            // While the banner is up, the game clock has not advanced from zero.
            Assert.Equal(0f, GameManager.Singletons.Get<GameTime>().Time);
            banner.nameInput.text = "A";
            banner.OnTextChanged("A");
            // A one-character name leaves the accept button disabled; the longer name below
            // enables it.
            Assert.False(banner.acceptButton.interactable);
            banner.nameInput.text = "Azure House";
            banner.OnTextChanged("Azure House");
            Assert.True(banner.acceptButton.interactable);
            banner.OnSigilChange(1);
            // Index 1 is chosen for both sigil and colour, so the expected values below are
            // "Sigil_1" and colors[1].
            banner.colorLayout.GetChild(1).GetComponent<HouseBannerToggle>().toggle.isOn = true;
        });

        Assert.Equal("Azure House", GameManager.Instance.PlayerHouseName);
        Assert.Equal("Sigil_1", GameManager.Instance.PlayerHouseSigil);
        // The colour is stored as the RGBA hex string ColorUtility makes from the config's colour.
        Assert.Equal(ColorUtility.ToHtmlStringRGBA(GameManager.Config.sigils.colors[1].color), GameManager.Instance.PlayerHouseColor);
    }

    [Fact]
    public void ACustomScenarioStartingInDebtTakesLoans()
    {
        StartedGame.NewGame(dialog =>
        {
            // Tab 1 holds the custom scenario settings; the first setting element found there is
            // the money setting.
            dialog.SelectTab(1);
            var money = dialog.scenarioSettingsPanel.layout.GetComponentInChildren<ScenarioSettingElement>();
            money.slider.value = 2; // "in debt"
            money.OnValueChanged(2);
        });
        // Two frames let the start-of-game loans be taken before the bank is queried.
        StartedGame.Frames(2);

        var bank = GameManager.UIManager.bankModule;
        Assert.Equal(GameDifficulty.Custom, GameManager.Difficulty);
        Assert.Equal(-2000, GameManager.Config.scenario.startingMoney);
        Assert.Equal(0, bank.TotalAvailableLoanCredits()); // both of the bank's loans taken
        // Credits are compared with twice the bank's LoanAmount rather than a fixed figure.
        Assert.Equal(2 * bank.LoanAmount(), GameManager.Instance.GetGameState().Credits);
    }
}
