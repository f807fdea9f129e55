using System;
using System.IO;
using Xunit;

public class UpdaterTests
{
    [Fact]
    public void StartedByHandShowsOnlyTheNotice()
    {
        // Neither start gives a --dir value: one has no arguments and one has --dir alone, so the
        // updater shows only a box, exits 0 and writes nothing to its working folder.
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
        // The process has already exited when its id is passed as --pid, so the updater has no
        // running game to wait for.
        var exited = System.Diagnostics.Process.Start("true");
        exited.WaitForExit();
        // The line for b is rebuilt with its hash in upper case, so the run also checks that the
        // updater accepts a hex hash in either case.
        string[] putB = game.Put("more/sub/b.txt", "b 1.2").Split('\t');
        // absent.txt never existed; its remove must pass quietly, and the final assertion checks
        // that the log never names it.
        game.Plan("RIVER-UPDATE 1", "version\t1.2", "arg\t-fast", "arg\tlevel2",
            game.Put("data/a.txt", "a 1.2"), "put\t" + putB[1] + "\t" + putB[2].ToUpperInvariant(),
            "remove\tgone.txt", "remove\tabsent.txt");

        Assert.Equal(0, game.Run(exited.Id));

        Assert.Equal(new[] { "-fast", "level2" }, game.RiverArgs());
        Assert.Equal("a 1.2", game.Read("data/a.txt"));
        Assert.Equal("b 1.2", game.Read("more/sub/b.txt"));
        Assert.False(game.Exists("gone.txt"));
        // Each replaced or removed original is kept under RIVER_Update/old at the same relative
        // path.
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
        // Joining with a newline plus "arg\t" gives one arg line per argument, so the empty
        // argument becomes a line of just "arg\t".
        game.Plan("RIVER-UPDATE 1", "version\t2", "arg\t" + string.Join("\narg\t", args));

        Assert.Equal(0, game.Run());

        Assert.Equal("2", game.Read("RIVER_Update/done.txt"));
        Assert.Equal(args, game.RiverArgs());
    }

    [Fact]
    public void RefusedPlanOrDownloadLeavesTheGameAndRestartsIt()
    {
        // Each case pairs the exact text expected in failed.txt with a setup that writes a bad
        // plan or download; the first case writes no plan at all.
        var cases = new (string Message, Action<Game> Setup)[]
        {
            ("업데이트 목록(plan.txt)이 없습니다", g => { }),
            ("업데이트 목록 모양이 다릅니다", g => g.Plan("RIVER-UPDATE 2", "version\t2")),
            ("업데이트 목록에 버전이 없습니다", g => g.Plan("RIVER-UPDATE 1", g.Put("data/a.txt", "a 2"))),
            ("이상한 경로: data/../a.txt", g => g.Plan("RIVER-UPDATE 1", "version\t2", "arg\t-safe", "put\tdata/../a.txt\t00", "arg\tlate")),
            ("게임 폴더 밖 경로: RIVER_Update/plan.txt", g => g.Plan("RIVER-UPDATE 1", "version\t2", "remove\tRIVER_Update/plan.txt")),
            ("받은 파일이 없습니다: data/b.txt", g => g.Plan("RIVER-UPDATE 1", "version\t2", g.Put("data/a.txt", "a 2"), "put\tdata/b.txt\t00")),
            ("받은 파일이 깨졌습니다: data/a.txt", g =>
            {
                g.Plan("RIVER-UPDATE 1", "version\t2", g.Put("data/a.txt", "a 2"));
                g.Write("RIVER_Update/new/data/a.txt", "a 2, cut short");
            }),
        };
        foreach (var (message, setup) in cases)
        {
            var game = new Game();
            game.Write("data/a.txt", "a 1.1");
            setup(game);

            Assert.Equal(0, game.Run());

            string[] started = game.RiverArgs();
            // Only the bad-path case checks arguments: -safe comes before the refused put line and
            // reaches the game, while the later "late" does not.
            if (message.StartsWith("이상한")) Assert.Equal(new[] { "-safe" }, started);
            Assert.Equal(message, game.Read("RIVER_Update/failed.txt"));
            Assert.Contains("실패 · " + message, game.Log());
            Assert.Equal("a 1.1", game.Read("data/a.txt"));
            // A refused plan or download never starts the swap, so no old folder may appear.
            Assert.False(Directory.Exists(Path.Combine(game.Update, "old")), message);
        }
    }

    [Fact]
    public void FailedSwapIsRolledBack()
    {
        var game = new Game();
        game.Write("data/a.txt", "a 1.1");
        // Because blocker is a file, putting blocker/c.txt cannot create its folder, and the swap
        // fails after data/a.txt was already replaced.
        game.Write("blocker", "a file, not a folder");
        game.Plan("RIVER-UPDATE 1", "version\t2", game.Put("data/a.txt", "a 2"), game.Put("blocker/c.txt", "c 2"));

        Assert.Equal(0, game.Run());

        Assert.Equal("a 1.1", game.Read("data/a.txt"));
        Assert.Equal("a file, not a folder", game.Read("blocker"));
        Assert.StartsWith("파일을 바꾸지 못해서 원래대로 돌렸습니다", game.Read("RIVER_Update/failed.txt"));
        Assert.False(game.Exists("RIVER_Update/done.txt"));

        // A path that is put and then removed gets its original back when a later remove fails.
        game = new Game();
        game.Write("data/a.txt", "a 1.1");
        game.Write("d/y.txt", "y");
        // A file at RIVER_Update/old/d blocks backing up d/y.txt, so the second remove fails after
        // data/a.txt was put and then removed; the rollback must bring back a 1.1, not the put
        // text.
        game.Write("RIVER_Update/old/d", "a file, not a folder");
        game.Plan("RIVER-UPDATE 1", "version\t2", game.Put("data/a.txt", "a 2"), "remove\tdata/a.txt", "remove\td/y.txt");

        Assert.Equal(0, game.Run());

        Assert.Equal("a 1.1", game.Read("data/a.txt"));
        Assert.Equal("y", game.Read("d/y.txt"));
        Assert.StartsWith("파일을 바꾸지 못해서 원래대로 돌렸습니다", game.Read("RIVER_Update/failed.txt"));
    }

    [Fact]
    public void GameThatIsStillRunningRefusesTheUpdate()
    {
        var game = new Game();
        game.Write("data/a.txt", "a 1.1");
        game.Plan("RIVER-UPDATE 1", "version\t2", game.Put("data/a.txt", "a 2"));
        // A sleeping process stands in for a game that is still running, and the updater must give
        // up and exit 0 within Run's 30 second limit.
        using var running = System.Diagnostics.Process.Start("sleep", "30");
        try
        {
            Assert.Equal(0, game.Run(running.Id));
        }
        finally
        {
            // Killed in finally so that a failed assertion does not leave the sleep running.
            running.Kill();
        }

        Assert.Equal("게임이 1분 안에 꺼지지 않았습니다", game.Read("RIVER_Update/failed.txt"));
        Assert.Equal("a 1.1", game.Read("data/a.txt"));
    }

    [Fact]
    public void FailedRestartShowsABoxAfterTheUpdate()
    {
        // No RIVER.exe is copied, so the update itself completes but the restart fails, and the
        // box that follows has to be closed before the updater exits.
        var game = new Game(withRiver: false);
        game.Plan("RIVER-UPDATE 1", "version\t2", game.Put("data/a.txt", "a 2"));

        var p = Game.Start(game.Dir, "--dir", game.Dir);
        Game.CloseBox(p);
        Assert.Equal(0, Game.Exit(p));

        Assert.Equal("2", game.Read("RIVER_Update/done.txt"));
        Assert.Equal("a 2", game.Read("data/a.txt"));
        Assert.Contains("게임을 다시 켜지 못함", game.Log());
    }
}
