using System;
using System.IO;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;

namespace ValsaVan.Tests;

// The plug-in's config file: settings saved through Cfg.Bind come back on the next start, and
// values outside an entry's range come back within it.
public class ConfigTests
{
    [Fact]
    public void SavedSettingsSurviveARestartAndStayInRange()
    {
        string dir = Path.Combine(Path.GetTempPath(), "valsavan-cfg-" + Guid.NewGuid().ToString("N"));
        string path = Path.Combine(dir, ValsaVanPlugin.Guid + ".cfg");
        try
        {
            var first = new ConfigFile(path, false);
            Cfg.Bind(first);
            Assert.Equal(KeyCode.U, Cfg.ChatKey.Value);
            Cfg.ChatKey.Value = KeyCode.H;
            Cfg.ClientSendRate.Value = 45;
            Cfg.NameTagMaxDistance.Value = 123.5f;
            first.Save();

            Cfg.Bind(new ConfigFile(path, false));
            Assert.Equal(KeyCode.H, Cfg.ChatKey.Value);
            Assert.Equal(45, Cfg.ClientSendRate.Value);
            Assert.Equal(123.5f, Cfg.NameTagMaxDistance.Value);

            // Edited by hand past the range (5 to 60), and a team the list does not allow.
            string text = File.ReadAllText(path)
                .Replace("ClientSendRate = 45", "ClientSendRate = 500")
                .Replace("PreferredTeam = Auto", "PreferredTeam = Pirates");
            File.WriteAllText(path, text);
            Cfg.Bind(new ConfigFile(path, false));
            Assert.Equal(60, Cfg.ClientSendRate.Value);
            Assert.Equal("Auto", Cfg.PreferredTeam.Value);

            Cfg.ClientSendRate.Value = 1;
            Assert.Equal(5, Cfg.ClientSendRate.Value);
        }
        finally
        {
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
        }
    }
}
