using MeldeMex;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>The core game's login screen (LoginScreen), tried as a new player would.</summary>
    public sealed class LoginTests
    {
        [Fact]
        public void PlayOfflineEntersTheDemoWithTheNameFromTheEmail()
        {
            using var game = new Game(Host.Scenes.Login);
            game.WaitFor("Jogar offline (teste)");
            HostInput.Type("ana@example.com");
            game.Wait(0.1f);
            Assert.True(game.Click("Jogar offline (teste)"));
            game.WaitFor("Modo offline");
            game.WaitFor("scene: " + Host.Scenes.Demo, 5f);
            Assert.Equal("ana", PlayerSession.Name);
        }
    }
}
