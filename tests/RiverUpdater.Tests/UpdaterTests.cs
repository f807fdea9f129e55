using System;
using System.IO;
using Xunit;

public class UpdaterTests
{
    [Fact]
    public void StartedByHandShowsOnlyTheNotice()
    {
        foreach (string[] args in new[] { new string[0], new[] { "--dir" } })
        {
            string cwd = Directory.CreateTempSubdirectory("river-").FullName;
            var p = Game.Start(cwd, args);
            Game.CloseBox(p);
            Assert.Equal(0, Game.Exit(p));
            Assert.Empty(Directory.GetFileSystemEntries(cwd));
        }
    }

    [Fact]
    public void UpdateSwapsFilesInAndRestartsTheGame()
    {
        var game = new Game();
        game.Write("data/a.txt", "a 1.1");
        game.Write("gone.txt", "gone");
        var exited = System.Diagnostics.Process.Start("true");
        exited.WaitForExit();
        string[] putB = game.Put("more/sub/b.txt", "b 1.2").Split('\t');
        game.Plan("RIVER-UPDATE 1", "version\t1.2", "arg\t-fast", "arg\tlevel2",
            game.Put("data/a.txt", "a 1.2"), "put\t" + putB[1] + "\t" + putB[2].ToUpperInvariant(),
            "remove\tgone.txt", "remove\tabsent.txt");

        Assert.Equal(0, game.Run(exited.Id));

        Assert.Equal(new[] { "-fast", "level2" }, game.RiverArgs());
        Assert.Equal("a 1.2", game.Read("data/a.txt"));
        Assert.Equal("b 1.2", game.Read("more/sub/b.txt"));
        Assert.False(game.Exists("gone.txt"));
        Assert.Equal("a 1.1", game.Read("RIVER_Update/old/data/a.txt"));
        Assert.Equal("gone", game.Read("RIVER_Update/old/gone.txt"));
        Assert.Equal("1.2", game.Read("RIVER_Update/done.txt"));
        Assert.False(Directory.Exists(Path.Combine(game.Update, "new")));
        string log = game.Log();
        Assert.Contains("바꿈 data/a.txt", log);
        Assert.Contains("바꿈 more/sub/b.txt", log);
        Assert.Contains("뺌 gone.txt", log);
        Assert.Contains("끝 · v1.2", log);
        Assert.DoesNotContain("absent", log);
    }

    [Fact]
    public void RestartArgumentsReachTheGameAsInThePlan()
    {
        var game = new Game();
        string[] args = { "plain", @"C:\My Games\", "say \"hi\"", "" };
        game.Plan("RIVER-UPDATE 1", "version\t2", "arg\t" + string.Join("\narg\t", args));

        Assert.Equal(0, game.Run());

        Assert.Equal("2", game.Read("RIVER_Update/done.txt"));
        Assert.Equal(args, game.RiverArgs());
    }
}
