/*
 * Exercises the login scene end to end by typing into its fields and clicking its buttons, with
 * the ServerFixture collection sharing one server across these tests. Every test starts with the
 * server up and NetSession cleared, so tokens or a character from an earlier test cannot carry
 * over. Form types the e-mail into the focused field, tabs, then types the password. Later steps
 * keep editing whichever field has focus, so the order of Tab presses and backspaces decides which
 * field changes.
 */
using System;
using MeldeMex;
using MeldeMex.Net;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>The core game's login screen (LoginScreen) against the server stand-in, tried as a new player would.</summary>
    [Collection(ServerFixture.Collection)]
    public sealed class LoginTests
    {
        readonly ServerFixture server;

        public LoginTests(ServerFixture server)
        {
            this.server = server;
            // The server is brought up before every test because
            // TheServerLabelShowsWhetherTheServerAnswers takes it down.
            server.Up();
            NetSession.Clear();
        }

        /// <summary>
        /// A random eight-hex-digit suffix keeps each run's address unused on the server, so
        /// account creation does not collide with earlier runs.
        /// </summary>
        static string NewEmail() => "viking" + Guid.NewGuid().ToString("N").Substring(0, 8) + "@example.com";

        /// <summary>Types into the focused field: e-mail first, Tab to the password.</summary>
        static void Form(Game game, string email, string password)
        {
            game.WaitFor("ENTRAR");
            HostInput.Type(email);
            // The short wait lets a frame pass so the typed text is in the field before the next
            // key or click.
            game.Wait(0.1f);
            game.Press(KeyCode.Tab);
            HostInput.Type(password);
            game.Wait(0.1f);
        }

        [Fact]
        public void CreateAccountSignOutAndSignInAgain()
        {
            string email = NewEmail();
            using var game = new Game(Host.Scenes.Login);
            Form(game, email, "segredo1");
            game.Click("CRIAR CONTA");
            game.WaitFor("Sua jornada começa aqui");
            Assert.Equal(email, NetSession.Email);
            game.Click("Sair");
            game.WaitFor("Você saiu da conta");
            Assert.Null(NetSession.AccessToken);

            // After signing out the test relies on the e-mail still being filled in, so one Tab
            // reaches the password field.
            game.Press(KeyCode.Tab);
            HostInput.Type("segredo2");
            game.Wait(0.1f);
            game.Click("ENTRAR");
            game.WaitFor("E-mail ou senha incorretos");

            // Eight backspaces erase the eight-character wrong password before the right one is
            // typed.
            HostInput.Type(new string('\b', 8) + "segredo1");
            game.Wait(0.1f);
            game.Click("ENTRAR");
            game.WaitFor("Sua jornada começa aqui");
        }

        [Fact]
        public void TheFormRefusesAShortEmailOrPassword()
        {
            using var game = new Game(Host.Scenes.Login);
            Form(game, "a@b", "segredo1");
            game.Click("ENTRAR");
            game.WaitFor("Digite um e-mail válido");
            HostInput.Type(".pt");
            game.Wait(0.1f);
            game.Press(KeyCode.Tab);
            HostInput.Type("\b\b\b");
            game.Wait(0.1f);
            game.Click("ENTRAR");
            game.WaitFor("A senha precisa de pelo menos 6 caracteres");
        }

        [Fact]
        public void AStoredRefreshTokenResumesTheSession()
        {
            string prefs;
            using (var first = new Game(Host.Scenes.Login))
            {
                Form(first, NewEmail(), "segredo1");
                first.Click("CRIAR CONTA");
                first.WaitFor("Sua jornada começa aqui");
                // The preferences file path is kept so the second Game starts from the same stored
                // refresh token after NetSession is cleared.
                prefs = PlayerPrefs.FilePath;
            }
            NetSession.Clear();
            using var again = new Game(Host.Scenes.Login, prefs);
            again.WaitFor("Sua jornada começa aqui");
            Assert.False(string.IsNullOrEmpty(NetSession.AccessToken));
        }

        [Fact]
        public void TheServerLabelShowsWhetherTheServerAnswers()
        {
            using (var game = new Game(Host.Scenes.Login))
            {
                game.WaitFor("Online  ·");
                // Clicking > must leave the label reporting Online.
                game.Click(">");
                game.WaitFor("Online  ·");
            }
            server.Down();
            using var offline = new Game(Host.Scenes.Login);
            offline.WaitFor("Offline");
        }

        [Fact]
        public void CreateACharacterAndEnterTheWorld()
        {
            using var game = new Game(Host.Scenes.Login);
            Form(game, NewEmail(), "segredo1");
            game.Click("CRIAR CONTA");
            game.WaitFor("Sua jornada começa aqui");
            // Ra has two letters, under the three-to-sixteen rule; typing gnar after it completes
            // the name Ragnar.
            HostInput.Type("Ra");
            game.Wait(0.1f);
            game.Click("CRIAR");
            game.WaitFor("O nome precisa de 3 a 16 letras");
            HostInput.Type("gnar");
            game.Wait(0.1f);
            game.Click("CRIAR");
            game.WaitFor("Ragnar criado!");
            game.Click("ENTRAR COM RAGNAR");
            game.WaitFor("scene: " + Host.Scenes.Demo, 10f);
            Assert.Equal("Ragnar", NetSession.Character.name);
        }

        [Fact]
        public void PlayOfflineEntersTheDemoWithTheNameFromTheEmail()
        {
            using var game = new Game(Host.Scenes.Login);
            game.WaitFor("Jogar offline (teste)");
            // The address typed before going offline gives the player name ana, the part before
            // the @.
            HostInput.Type("ana@example.com");
            game.Wait(0.1f);
            Assert.True(game.Click("Jogar offline (teste)"));
            game.WaitFor("Modo offline");
            game.WaitFor("scene: " + Host.Scenes.Demo, 5f);
            Assert.Equal("ana", PlayerSession.Name);
            Assert.False(NetSession.Online);
        }
    }
}
