/*
 * The folders and the version the desktop and the agent share. Game is the data layer's GamePaths
 * for this machine (ForDesktop: the data folder from LANNETRO_DATA_DIR or local app data, saves
 * only after a sign-in), and every folder here reads through it, so a sign-in moves the
 * account-based ones at once. An account's folder is the data folder's accounts/ folder and the
 * e-mail hashed to 16 hex characters. No WPF here: the agent compiles this file in too.
 */
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using BelveRo.Data;

namespace BelveRo.App;

/// <summary>Where the desktop and the agent keep their files on this machine, and which build is running.</summary>
public static class AppPaths
{
    /// <summary>The data layer's own paths; assigning its AccountDirectory signs a pilot in.</summary>
    public static GamePaths Game { get; } = GamePaths.ForDesktop();

    /// <summary>This machine's data folder: settings.json, logs, the agent's files.</summary>
    public static string DataDirectory => Game.DataDirectory;

    /// <summary>The signed-in pilot's folder; throws while no one is signed in.</summary>
    public static string AccountDirectory => Game.AccountDirectory;

    public static string LogDirectory => Game.LogDirectory;

    /// <summary>The signed-in pilot's flight recordings.</summary>
    public static string RecordingsDirectory => Game.RecordingsDirectory;

    /// <summary>
    /// Names the recording of the flight an update put down, for the copy that starts after it
    /// (UpdateResume in the desktop, the agent's own mark).
    /// </summary>
    public static string ResumeMarkFile => Path.Combine(DataDirectory, "update-resume.txt");

    /// <summary>The running build's version, as 1.2.3 or 1.2.3+build; the part before '+' is the release.</summary>
    public static string Version { get; } =
        (Assembly.GetEntryAssembly() ?? typeof(AppPaths).Assembly)
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
        ?? "0.0.0";

    /// <summary>The folder one account's saves and recordings live in; the same e-mail always gives the same folder.</summary>
    public static string FolderOf(string email)
    {
        // Case and surrounding spaces don't make another account.
        byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(email.Trim().ToLowerInvariant()));
        return Path.Combine(DataDirectory, "accounts", Convert.ToHexString(hash, 0, 8).ToLowerInvariant());
    }

    /// <summary>Signs the account in for this process's files: its folder is made and used from now on.</summary>
    public static void UseAccount(string email)
    {
        string folder = FolderOf(email);
        Directory.CreateDirectory(folder);
        Game.AccountDirectory = folder;
    }
}
