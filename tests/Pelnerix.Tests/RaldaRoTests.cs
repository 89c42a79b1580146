extern alias RaldaRo;
using System;
using System.IO;
using System.Reflection;
using Xunit;

namespace Pelnerix.Tests
{
    public class RaldaRoTests
    {
        // The setup runs silently and counts only when it exits with 0 within its time; a late one is killed.
        [Theory]
        [InlineData("exit 0", true)]
        [InlineData("exit 3", false)]
        [InlineData("exec sleep 30", false)]
        public void Setup_runs_silently_within_its_timeout(string script, bool expected)
        {
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            string setup = Path.Combine(folder, "ValreNiaSetup.exe"), arguments = Path.Combine(folder, "args");
            File.WriteAllText(setup, $"#!/bin/sh\necho \"$@\" > '{arguments}'\n{script}\n");
            System.Diagnostics.Process.Start("chmod", $"+x \"{setup}\"").WaitForExit();
            var install = typeof(RaldaRo::RaldaRo.Program).GetMethod("InstallNewVersion", BindingFlags.NonPublic | BindingFlags.Static);

            var started = DateTime.Now;
            Assert.Equal(expected, install.Invoke(null, new object[] { setup, 2 }));
            Assert.True(DateTime.Now - started < TimeSpan.FromSeconds(10));
            Assert.Equal("/VERYSILENT /SUPPRESSMSGBOXES /SP-", File.ReadAllText(arguments).Trim());
        }
    }
}
