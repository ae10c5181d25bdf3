/*
 * Tests for finding installed copies of a game and for judging a folder the user picks. Game()
 * describes a product with two detect files and one folder hint. MakeGame creates exactly those
 * two files, so a folder passes detection only after MakeGame has run on it. The first test builds
 * a Steam layout and several hint roots under a random temp folder, then checks which folders
 * GameLocator.Search returns and in what order. The second walks InstallEngine.LooksLikeGame
 * through each refusal reason, and both tests delete their temp tree in finally.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading;
using TalleZa.Installer.Core;
using Xunit;

namespace TalleZa.Installer.Tests
{
    public class GameLocatorTests
    {
        /// <summary>
        /// SteamAppId 123 ties this product to the appmanifest_123.acf and the library entry
        /// written in the first test, and FolderHints is the subfolder name looked for under each
        /// hint root.
        /// </summary>
        private static Product Game()
        {
            return new Product
            {
                Slug = "desert-stalker", Title = "Desert Stalker", SteamAppId = 123,
                DetectFiles = new List<string> { "Game.exe", "Data/main.pak" },
                FolderHints = new List<string> { "Desert Stalker" },
            };
        }

        /// <summary>
        /// Writes both detect files as empty files and returns dir unchanged, so the result can be
        /// compared directly with what Search returns.
        /// </summary>
        private static string MakeGame(string dir)
        {
            Directory.CreateDirectory(Path.Combine(dir, "Data"));
            File.WriteAllText(Path.Combine(dir, "Game.exe"), "");
            File.WriteAllText(Path.Combine(dir, "Data", "main.pak"), "");
            return dir;
        }

        [Fact]
        public void FindOffersSteamAndHintedCopiesOnceAndSkipsFoldersThatAreNotTheGame()
        {
            var tmp = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            try
            {
                var steam = Path.Combine(tmp, "Steam");
                var library = Path.Combine(tmp, "Library");
                Directory.CreateDirectory(Path.Combine(steam, "steamapps"));
                Directory.CreateDirectory(Path.Combine(library, "steamapps"));
                // Text KeyValues in the form Steam uses for libraryfolders.vdf: entry 0 is the
                // Steam root itself and entry 1 is the extra library that lists app 123.
                // Backslashes are doubled because they are escaped inside quoted vdf values.
                File.WriteAllText(Path.Combine(steam, "steamapps", "libraryfolders.vdf"),
                    "\"libraryfolders\"\n{\n\t\"0\"\n\t{\n\t\t\"path\"\t\t\"" + steam.Replace("\\", "\\\\") + "\"\n\t}\n"
                    + "\t\"1\"\n\t{\n\t\t\"path\"\t\t\"" + library.Replace("\\", "\\\\") + "\"\n\t\t\"apps\"\n\t\t{\n\t\t\t\"123\"\t\t\"1000\"\n\t\t}\n\t}\n}\n");
                // installdir DS places the Steam copy at Library/steamapps/common/DS, which is the
                // folder fromSteam builds next.
                File.WriteAllText(Path.Combine(library, "steamapps", "appmanifest_123.acf"),
                    "\"AppState\"\n{\n\t\"appid\"\t\t\"123\"\n\t\"installdir\"\t\t\"DS\"\n}\n");
                var fromSteam = MakeGame(Path.Combine(library, "steamapps", "common", "DS"));
                var fromHint = MakeGame(Path.Combine(tmp, "Games", "Desert Stalker"));
                // Under the second root the hinted folder lacks Data/main.pak.
                File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(tmp, "Other", "Desert Stalker")).FullName, "Game.exe"), "");

                // The Steam root is passed twice, once with a trailing separator, and the Games
                // root is passed the same way. The expected list still holds each copy once, so
                // Search has to treat both spellings as the same folder. Other contributes nothing
                // because its hinted folder is missing one detect file.
                var found = GameLocator.Search(Game(), new[] { steam, steam + Path.DirectorySeparatorChar },
                    new[] { Path.Combine(tmp, "Games"), Path.Combine(tmp, "Other"), Path.Combine(tmp, "Games") + Path.DirectorySeparatorChar },
                    CancellationToken.None);

                // The order matters: the Steam copy comes first, then the hinted copy.
                Assert.Equal(new[] { fromSteam, fromHint }, found);
            }
            finally { Directory.Delete(tmp, true); }
        }

        [Fact]
        public void LooksLikeGameRefusesWithTheReasonShown()
        {
            var tmp = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
            try
            {
                string reason;
                // The refusals come in this order: a missing folder, then a UNC path, then a
                // folder missing one detect file. In the last case the reason names that file.
                Assert.False(InstallEngine.LooksLikeGame(Path.Combine(tmp, "none"), Game(), out reason));
                Assert.Equal("Такой папки нет.", reason);
                Assert.False(InstallEngine.LooksLikeGame(@"\\server\games", Game(), out reason));
                Assert.Equal("Укажи папку на локальном диске.", reason);
                File.WriteAllText(Path.Combine(tmp, "Game.exe"), "");
                Assert.False(InstallEngine.LooksLikeGame(tmp, Game(), out reason));
                Assert.Contains("Data/main.pak", reason);
                // Once MakeGame adds the second file the check passes and reason becomes the empty
                // string.
                Assert.True(InstallEngine.LooksLikeGame(MakeGame(tmp), Game(), out reason));
                Assert.Equal("", reason);

                // The Freak Circus: its own layout, and its inner "game" folder counts too.
                var circus = new Product { Slug = "the-freak-circus", Title = "The Freak Circus" };
                // The circus product has no DetectFiles, yet the root is refused until
                // TheFreakCircus.exe exists and the inner game folder until archive.rpa exists.
                // The final assert requires the root and the inner folder both to pass once both
                // files are present.
                var inner = Directory.CreateDirectory(Path.Combine(tmp, "game")).FullName;
                Assert.False(InstallEngine.LooksLikeGame(tmp, circus, out reason));
                Assert.Contains("TheFreakCircus.exe", reason);
                File.WriteAllText(Path.Combine(tmp, "TheFreakCircus.exe"), "");
                Assert.False(InstallEngine.LooksLikeGame(inner, circus, out reason));
                Assert.Contains("archive.rpa", reason);
                File.WriteAllText(Path.Combine(inner, "archive.rpa"), "");
                Assert.True(InstallEngine.LooksLikeGame(tmp, circus, out reason) && InstallEngine.LooksLikeGame(inner, circus, out reason));
            }
            finally { Directory.Delete(tmp, true); }
        }
    }
}
