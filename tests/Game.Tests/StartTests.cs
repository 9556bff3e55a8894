/*
 * Drives one program alone through its menu and arena. Host clicks the host button and waits a
 * second; each test then presses keys or clicks buttons by name and checks the scene, found
 * objects, flags and printed text.
 */
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

// The jobs that one program does from the start: the menu, hosting, the lobby and the arena's keys.
public class StartTests : Play
{
    void Host() => Do("click HostButton", "wait 1");

    [Fact]
    public void HostLoadsTheArenaAndShowsTheFirstPlayer()
    {
        Host();
        Assert.Equal("Arena", Engine.SceneName);
        // The host counts as player 1.
        Assert.True(Shows("NetworkText: Player 1 Connected!\nTotal Players: 1"));
        Assert.True(NetworkServer.active);
    }

    [Fact]
    public void MenuControlsPanelOpensAndClosesAndQuitEnds()
    {
        Do("click ControlsButton");
        Assert.NotNull(Find("ControlPanel"));
        Do("click CloseButton");
        // Both CloseButton and Escape must close the controls panel.
        Assert.Null(Find("ControlPanel"));
        Do("click ControlsButton", "press Escape");
        Assert.Null(Find("ControlPanel"));
        Do("click QuitButton");
        Assert.True(Engine.QuitRequested);
    }

    [Fact]
    public void LobbyShowsTheServerTextsAndSwitchesRoles()
    {
        Host();
        Assert.True(Shows("StartText: Press 'Enter' to Start Game"));
        Assert.True(Shows("PlayersNeededText: Requires between 2 and 4 players"));
        Assert.True(Shows("RoleKeysText: Press P to be a Player | Press V to be a Viewer"));
        Assert.True(Shows("NetworkPlayersText: Players: 1 | Viewers: 0"));
        Do("press V", "wait 0.1");
        Assert.True(Shows("RoleText: Current role: Viewer"));
        Assert.True(Shows("NetworkPlayersText: Players: 0 | Viewers: 1"));
        Do("press P", "wait 0.1");
        // After switching back, the Player role line must be the last output printed.
        Assert.EndsWith("RoleText: Current role: Player\n", screen.ToString());
    }

    [Fact]
    public void EnterWithOnlyTheHostPlayingStartsNothing()
    {
        Host();
        // The lobby text asks for 2 to 4 players, and with only the host, Enter must start no game
        // and spawn no drones.
        Do("press Return", "wait 1");
        Assert.False(FindObjectOfType<GameManager>().GetGameStarted());
        Assert.Empty(GameObject.FindGameObjectsWithTag("Drone"));
        Assert.False(Shows("Drones remaining"));
    }

    [Fact]
    public void PauseTogglesAndMenuButtonGoesBackAndExitEnds()
    {
        Host();
        Do("press Escape");
        Assert.NotNull(Find("PausePanel"));
        Do("press Escape");
        Assert.Null(Find("PausePanel"));
        Do("press Escape", "click ExitButton");
        Assert.True(Engine.QuitRequested);
        // Clicking MenuButton must, after one more frame, load the Menu scene and stop the server.
        Do("click MenuButton");
        runner.Frame();
        Assert.Equal("Menu", Engine.SceneName);
        Assert.False(NetworkServer.active);
    }

    [Fact]
    public void F1HeldShowsTheArenaControls()
    {
        Host();
        // The controls panel must show only while F1 is held.
        Do("down F1", "wait 0.1");
        Assert.NotNull(Find("ControlsPanel"));
        Do("up F1", "wait 0.1");
        Assert.Null(Find("ControlsPanel"));
    }

    [Fact]
    public void MMutesAndUnmutesTheMusic()
    {
        Host();
        AudioSource music = Find("Music").GetComponent<AudioSource>();
        Do("press M");
        Assert.True(music.mute);
        Do("press M");
        Assert.False(music.mute);
    }

    /// <summary>
    /// Play is not a Unity object, so this helper forwards to Object.FindObjectOfType.
    /// </summary>
    static T FindObjectOfType<T>() where T : Object => Object.FindObjectOfType<T>();
}
