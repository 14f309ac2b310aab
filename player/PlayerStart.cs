// The start: does the Unity player's part and no more. It runs the game's [RuntimeInitializeOnLoadMethod] methods,
// lets Entities find the game's ICustomBootstrap (WorldBootstrap) and loads the first scene, "SplashScreen", whose
// SplashScreen component loads "Scenes/House" through Addressables; that scene's objects are made by HouseScene.
// Everything after that is the game's own code: GameManager.Start -> Initialize -> Bootstrap -> OnInitialized.
using System;
using System.IO;
using Unity.Entities;
using UnityEngine;
using UnityEngine.SceneManagement;

public static class PlayerStart
{
    public static bool Started { get; private set; }

    public static void Start()
    {
        if (Started)
            return;
        Started = true;
        Application.persistentDataPath = Path.Combine(Path.GetTempPath(), "PotionShopStandIn", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Application.persistentDataPath);
        StandInEngine.Scenes["Scenes/House"] = HouseScene.Build;
        StandInEngine.Scenes["Scenes/End Scene"] = EndScene.Build;

        StandInEngine.RunRuntimeInitializeMethods(typeof(WorldBootstrap).Assembly);
        DefaultWorldInitialization.Initialize("Default World");

        SceneManager.LoadScene("SplashScreen");
        var camera = HouseScene.Add(null, "Main Camera", typeof(Camera));
        camera.tag = "MainCamera";
        camera.SetActive(true);
        var splash = HouseScene.Add(null, "SplashScreen", typeof(SplashScreen));
        splash.GetComponent<SplashScreen>().mainCamera = camera.GetComponent<Camera>();
        SerializedFields.WireReferences(splash);
        splash.SetActive(true);
    }

    // Frames until the game's start has run to its end (the main menu is up).
    public static void RunUntilInitialized(int maxFrames = 600)
    {
        for (int i = 0; i < maxFrames && !GameManager.IsInitialized; i++)
            StandInEngine.Frame();
    }
}
