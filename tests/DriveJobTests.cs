/*
 * Runs the list, info, search, shared, mkdir, move and delete commands in-process through
 * StubFixture.Run against the shared stub server, and checks exit codes and printed text. Each
 * test reads the tree the fixture seeds. The move and delete tests change that tree, so each works
 * on its own seeded file.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace OneDrive.Tests
{
    /// <summary>The jobs list, info, search, shared, mkdir, move and delete through the console.</summary>
    [Collection("server")]
    public class DriveJobTests
    {
        /// <summary>
        /// One instance is shared by every class in the "server" collection, so changes a test
        /// makes to the drive (new folders, moved or deleted files) stay visible to the others.
        /// </summary>
        readonly StubFixture stub;

        public DriveJobTests(StubFixture stub)
        {
            this.stub = stub;
        }

        [Fact]
        public void List_PrintsEachChildOnce_OverSeveralPages()
        {
            // Seven seeded files are sorted before comparing, so the check is that every name
            // appears exactly once, whatever order the pages come in.
            Assert.Equal(Enumerable.Range(0, 7).Select(i => "f" + i + ".txt"), stub.Names("/Many").OrderBy(x => x));
            Assert.Contains("Docs", stub.Names("/"));
        }

        [Fact]
        public void Info_PrintsTheFields()
        {
            var run = stub.Run("info", "/rec.ts");
            Assert.Equal(0, run.Item1);
            Assert.Contains("name: rec.ts", run.Item2);
            Assert.Contains("size: " + stub.Recording.Length, run.Item2);
            Assert.Contains("parent: /drive/root:", run.Item2);
            // The recording holds 12 one-second timestamps, running from 0 to 11 seconds after the
            // first.
            Assert.Contains("duration: 11", run.Item2);
            // Docs holds only notes.txt in the seed.
            Assert.Contains("childCount: 1", stub.Run("info", "/Docs").Item2);
        }

        [Fact]
        public void Search_FindsATextFileByContent()
        {
            var run = stub.Run("search", "platypus");
            Assert.Equal(0, run.Item1);
            Assert.Contains("notes.txt", run.Item2);
        }

        [Fact]
        public void Shared_ListsTheSharedItems()
        {
            Assert.Contains("from-friend.txt", stub.Run("shared").Item2);
        }

        [Fact]
        public void Mkdir_MakesAFolderThatLists()
        {
            var run = stub.Run("mkdir", "/", "Made");
            Assert.Equal(0, run.Item1);
            Assert.Equal(stub.Id("/Made"), run.Item2.Trim());
        }

        [Fact]
        public void Move_PutsTheItemUnderTheNewParent()
        {
            Assert.Equal(0, stub.Run("move", "/ToMove.txt", "/Many").Item1);
            Assert.Contains("ToMove.txt", stub.Names("/Many"));
            Assert.DoesNotContain("ToMove.txt", stub.Names("/"));
        }

        [Fact]
        public void Delete_RemovesTheItem()
        {
            Assert.Equal(0, stub.Run("delete", "/ToDelete.txt").Item1);
            Assert.DoesNotContain("ToDelete.txt", stub.Names("/"));
        }

        [Fact]
        public void MissingPathOrWrongCommand_FailsWithTheErrorText()
        {
            foreach (var command in new[] { "list", "info", "delete" })
            {
                // Each command on a missing path must exit 1 and print the server's 404 to the
                // error output.
                var run = stub.Run(command, "/nothing-here");
                Assert.Equal(1, run.Item1);
                Assert.Contains("404", run.Item3);
            }
            // A known command without its argument exits 2, which keeps it apart from the 1 of a
            // failed request.
            Assert.Equal(2, stub.Run("list").Item1);
            Assert.Contains("usage", stub.Run("nosuchcommand").Item3);
        }
    }
}
