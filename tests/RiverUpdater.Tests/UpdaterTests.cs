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
}
