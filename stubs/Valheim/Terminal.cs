// Plain stand-in for Valheim's console (Terminal and its commands), Localization and Utils.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text.RegularExpressions;
using UnityEngine;

/// <summary>The F5 console: commands register by name; RunLine runs a typed line; AddString prints a reply.</summary>
public class Terminal
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);
    public delegate List<string> ConsoleOptionsFetcher();

    public class ConsoleEventArgs
    {
        public string[] Args;
        public string FullLine;
        public Terminal Context;

        public ConsoleEventArgs(string line, Terminal context)
        {
            FullLine = line;
            Args = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            Context = context;
        }

        public int Length => Args.Length;
        public string this[int i] => Args[i];
    }

    public class ConsoleCommand
    {
        public string Command;
        public string Description;
        public ConsoleEvent Action;
        public ConsoleOptionsFetcher OptionsFetcher;

        /// <summary>
        /// Every flag except the options fetcher is ignored in this stub, so cheat, server-only and
        /// admin-only commands run with no checks, unlike the game, which gates cheat commands
        /// behind its dev-commands switch.
        /// </summary>
        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false, bool isNetwork = false,
            bool onlyServer = false, bool isSecret = false, bool allowInDevBuild = false, bool remoteCommand = false,
            ConsoleOptionsFetcher optionsFetcher = null, bool alwaysRefreshTabOptions = false, bool onlyAdmin = false, bool noLog = false)
        {
            Command = command.ToLowerInvariant();
            Description = description;
            Action = action;
            OptionsFetcher = optionsFetcher;
            commands[Command] = this;
        }
    }

    public static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();
    public static readonly Terminal instance = new Terminal();

    /// <summary>Runs a console line: its first word names the command.</summary>
    public static void RunLine(string line)
    {
        ConsoleEventArgs args = new ConsoleEventArgs(line ?? "", instance);
        if (args.Length == 0) return;
        if (commands.TryGetValue(args[0].ToLowerInvariant(), out ConsoleCommand command)) command.Action?.Invoke(args);
        else instance.AddString("Unknown command " + args[0]);
    }

    /// <summary>
    /// This stub prints to the process's standard output rather than to the game's console window.
    /// </summary>
    public void AddString(string text) => Console.WriteLine("[Console] " + text);
}

/// <summary>Replaces $tokens with the words registered for the language in PlayerPrefs' "language" (English as fallback).</summary>
public class Localization
{
    private static readonly Regex s_token = new Regex(@"\$[A-Za-z0-9_]+");
    public static readonly Localization instance = new Localization();
    public readonly Dictionary<string, Dictionary<string, string>> m_translations = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);

    public string GetSelectedLanguage() => PlayerPrefs.GetString("language", "English");

    /// <summary>Adds a word for the selected language.</summary>
    public void AddWord(string key, string text) => AddWord(GetSelectedLanguage(), key, text);

    public void AddWord(string language, string key, string text)
    {
        if (!m_translations.TryGetValue(language, out Dictionary<string, string> words))
            m_translations[language] = words = new Dictionary<string, string>();
        words[key.TrimStart('$')] = text;
    }

    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text)) return text;
        return s_token.Replace(text, match => TryTranslate(match.Value.Substring(1), out string word) ? word : match.Value);
    }

    private bool TryTranslate(string key, out string word)
    {
        word = null;
        return m_translations.TryGetValue(GetSelectedLanguage(), out Dictionary<string, string> words) && words.TryGetValue(key, out word)
            || m_translations.TryGetValue("English", out words) && words.TryGetValue(key, out word);
    }
}

public static class Utils
{
    public static Camera GetMainCamera() => GameCamera.instance != null ? GameCamera.instance.m_camera : null;

    /// <summary>The prefab name of an instance: its name without "(Clone)".</summary>
    public static string GetPrefabName(GameObject gameObject)
    {
        string name = gameObject.name;
        int clone = name.IndexOf("(Clone)", StringComparison.Ordinal);
        return clone >= 0 ? name.Substring(0, clone).TrimEnd() : name;
    }

    public static List<T> GetEnabledComponentsInChildren<T>(GameObject go) where T : MonoBehaviour
    {
        List<T> result = new List<T>();
        foreach (T component in go.GetComponentsInChildren<T>(false))
            if (component.enabled) result.Add(component);
        return result;
    }

    public static byte[] Compress(byte[] data)
    {
        using MemoryStream output = new MemoryStream();
        using (GZipStream gzip = new GZipStream(output, CompressionLevel.Fastest)) gzip.Write(data, 0, data.Length);
        return output.ToArray();
    }

    public static byte[] Decompress(byte[] data)
    {
        using MemoryStream input = new MemoryStream(data);
        using GZipStream gzip = new GZipStream(input, CompressionMode.Decompress);
        using MemoryStream output = new MemoryStream();
        gzip.CopyTo(output);
        return output.ToArray();
    }
}
