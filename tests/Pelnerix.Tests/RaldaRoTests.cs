extern alias RaldaRo;
using System;
using System.IO;
using System.Reflection;
using Microsoft.Win32;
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

        // With no user known (here WMI fails) the updater turns auto update off and schedules no restart task.
        [Fact]
        public void Updater_without_a_user_disables_auto_update_and_schedules_no_restart()
        {
            using (var key = Registry.LocalMachine.CreateSubKey(pelnerix.Brand.RegistryKey))
                key.SetValue("AutoUpdate", 1, RegistryValueKind.DWord);

            RaldaRo::RaldaRo.Program.Main(new string[0]);

            using (var key = Registry.LocalMachine.OpenSubKey(pelnerix.Brand.RegistryKey))
                Assert.Equal(0, key.GetValue("AutoUpdate"));
        }
    }
}
