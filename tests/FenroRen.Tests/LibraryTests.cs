/*
 * Exercises PackageService's library operations against the real AppPaths folders: importing book
 * packages, refusing corrupt or altered ones, importing games and video packs, launching a game,
 * and removing books singly or by entitlement. Packages are built in a temporary folder with
 * PackageFiles and VideoPackFiles, then handed to the service. Results come back as objects that
 * PackageFiles.Json turns into JsonElement for assertions. Each test makes fresh ids with
 * PackageFiles.NewId, because every test writes to the same shared install folders.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.Json;
using Xunit;

namespace FenroRen.Tests
{
    public class LibraryTests
    {
        /// <summary>
        /// The service is rooted at the test binaries folder. xUnit creates a new instance per
        /// test, so each test gets its own service and temporary folder.
        /// </summary>
        private readonly PackageService _packages = new PackageService(AppDomain.CurrentDomain.BaseDirectory);
        private readonly string _dir = PackageFiles.TempDir();

        /// <summary>
        /// Minimal book content: a root index.html plus one page in a subfolder, enough for the
        /// import to accept the package.
        /// </summary>
        private static Dictionary<string, string> Pages() { return new Dictionary<string, string> { ["index.html"] = "<html>book</html>", ["p/1.html"] = "page 1" }; }

        private JsonElement Listed(string bookId)
        {
            // Returns default(JsonElement) when no listed book has the id. Its ValueKind is then
            // Undefined, which the removal tests rely on to show absence.
            return _packages.ListBooks().Select(PackageFiles.Json).FirstOrDefault(b => b.GetProperty("bookId").GetString() == bookId);
        }

        [Fact]
        public void ImportedBookIsListed()
        {
            string id = PackageFiles.NewId("book");
            JsonElement imported = PackageFiles.Json(_packages.ImportBook(PackageFiles.MakeBook(_dir, id, "Maths 1", "", Pages())));
            Assert.True(imported.GetProperty("ok").GetBoolean());
            JsonElement book = Listed(id);
            Assert.Equal("Maths 1", book.GetProperty("title").GetString());
            Assert.False(book.GetProperty("hasGames").GetBoolean());
            // A successful import is expected to copy the package into AppPaths.Books under its
            // book id with the .ppbook extension.
            Assert.True(File.Exists(Path.Combine(AppPaths.Books, id + ".ppbook")));
        }

        [Fact]
        public void FileThatIsNoZipOrBookWhosePayloadHashDoesNotMatchIsRefused()
        {
            string notZip = Path.Combine(_dir, "notes.ppbook");
            File.WriteAllText(notZip, "not a zip");
            // Plain text with a .ppbook name must fail at the zip-opening stage, before any
            // manifest check.
            Assert.Equal("The file is not a valid book package.", PackageFiles.Json(_packages.ImportBook(notZip)).GetProperty("message").GetString());

            string id = PackageFiles.NewId("book");
            string file = PackageFiles.MakeBook(_dir, id, "Tampered", "", Pages());
            // Swaps the payload.zip entry for five unrelated bytes while keeping the manifest, so
            // the payload no longer matches what the manifest records.
            using (ZipArchive zip = ZipFile.Open(file, ZipArchiveMode.Update))
            {
                zip.GetEntry("payload.zip").Delete();
                using (Stream s = zip.CreateEntry("payload.zip").Open()) s.Write(Encoding.UTF8.GetBytes("other"), 0, 5);
            }
            JsonElement result = PackageFiles.Json(_packages.ImportBook(file));
            Assert.False(result.GetProperty("ok").GetBoolean());
            Assert.Equal("The book payload does not match its manifest.", result.GetProperty("message").GetString());
            // A refused import must leave nothing installed under the book's id.
            Assert.False(File.Exists(Path.Combine(AppPaths.Books, id + ".ppbook")));
        }

        [Fact]
        public void ImportedGamesAreListedAndOneLaunches()
        {
            string id = PackageFiles.NewId("book");
            _packages.ImportBook(PackageFiles.MakeBook(_dir, id, "With games", "", Pages()));
            // The games package is linked to the book by its id; the tuple gives game id, title, a
            // name and the executable path inside the package.
            Assert.True(PackageFiles.Json(_packages.ImportGames(PackageFiles.MakeGames(_dir, id, ("g1", "Memory", "memory", "bin/memory.exe")))).GetProperty("ok").GetBoolean());

            Assert.True(Listed(id).GetProperty("hasGames").GetBoolean());
            JsonElement game = PackageFiles.Json(_packages.ListGamesForBook(id)).GetProperty("games").EnumerateArray().Single();
            Assert.Equal("Memory", game.GetProperty("title").GetString());

            JsonElement launched = PackageFiles.Json(_packages.LaunchGame(id, game.GetProperty("gameId").GetString()));
            Assert.True(launched.GetProperty("launched").GetBoolean());
            // Launching is expected to unpack the game under AppPaths.GameRuntime/bookId/gameId,
            // keeping the executable's relative path.
            Assert.True(File.Exists(Path.Combine(AppPaths.GameRuntime, id, "g1", "bin", "memory.exe")));
            // An unknown game id for an installed book is refused rather than thrown.
            Assert.False(PackageFiles.Json(_packages.LaunchGame(id, "nope")).GetProperty("ok").GetBoolean());
        }

        [Fact]
        public void ImportedVideoPackIsInstalled()
        {
            string packId = PackageFiles.NewId("pack");
            // One video keyed by a numeric id, stored at a path inside the pack, with three
            // content bytes.
            string file = VideoPackFiles.Write(Path.Combine(_dir, packId + ".ppvpack"), packId, ("123456789", "videos/intro.mp4", new byte[] { 1, 2, 3 }));
            JsonElement result = PackageFiles.Json(_packages.ImportVideoPack(file));
            Assert.True(result.GetProperty("ok").GetBoolean());
            // The videos count reports the number of entries in the imported pack, here one.
            Assert.Equal(1, result.GetProperty("videos").GetInt32());
            Assert.True(File.Exists(Path.Combine(AppPaths.OfflineVideos, packId + ".ppvpack")));
        }

        [Fact]
        public void RemovedBookIsNoLongerListed()
        {
            string id = PackageFiles.NewId("book");
            _packages.ImportBook(PackageFiles.MakeBook(_dir, id, "Gone", "", Pages()));
            // After removal the book must be gone from the listing and its installed package file
            // deleted.
            Assert.True(PackageFiles.Json(_packages.RemoveBook(id, false)).GetProperty("ok").GetBoolean());
            Assert.Equal(JsonValueKind.Undefined, Listed(id).ValueKind);
            Assert.False(File.Exists(Path.Combine(AppPaths.Books, id + ".ppbook")));
        }

        [Fact]
        public void RemoveSubjectRemovesEveryBookOfTheEntitlement()
        {
            // Two books share the subject id as their entitlement; a third has none and must
            // survive removal of the subject.
            string subject = PackageFiles.NewId("subject"), sb = subject + "-SB", wb = subject + "-WB", other = PackageFiles.NewId("book");
            foreach (string id in new[] { sb, wb }) _packages.ImportBook(PackageFiles.MakeBook(_dir, id, id, subject, Pages()));
            _packages.ImportBook(PackageFiles.MakeBook(_dir, other, other, "", Pages()));

            JsonElement result = PackageFiles.Json(_packages.RemoveSubject(subject, false));
            // Removal order is not guaranteed, so the removed ids are sorted before comparing; sb
            // sorts before wb.
            Assert.Equal(new[] { sb, wb }, result.GetProperty("removed").EnumerateArray().Select(e => e.GetString()).OrderBy(s => s));
            Assert.Equal(JsonValueKind.Undefined, Listed(sb).ValueKind);
            Assert.Equal(JsonValueKind.Undefined, Listed(wb).ValueKind);
            Assert.NotEqual(JsonValueKind.Undefined, Listed(other).ValueKind);
        }
    }
}
