/*
 * Loads one embedded JSON string map per listed language when the class is first used, and throws
 * if any map is missing. Language maps the stored "language" preference case-insensitively onto a
 * listed name and defaults to English. Text looks a key up in the current language, then in
 * English, and finally returns the key itself. BiomeName and Format build their results on Text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.Serialization.Json;
using UnityEngine;

namespace BiomeGenerator;

/// <summary>Small embedded localization catalog. English is authoritative
/// and includes construction effects, named land features, and every
/// compiled status or error message.</summary>
internal static class Loc
{
    internal static readonly string[] Languages = { "English", "Russian", "Ukrainian", "Spanish" };
    private static readonly Dictionary<string, Dictionary<string, string>> Catalogs = Load();

    internal static string Language
    {
        get
        {
            // The preference is read on every access, so a language change takes effect on the
            // next lookup.
            string value = PlayerPrefs.GetString("language", "English");
            foreach (string language in Languages)
                if (string.Equals(language, value, StringComparison.OrdinalIgnoreCase))
                    return language;
            return "English";
        }
    }

    private static Dictionary<string, Dictionary<string, string>> Load()
    {
        var loaded = new Dictionary<string, Dictionary<string, string>>();
        // The simple dictionary format lets a plain JSON object of key/value strings deserialize
        // straight into the dictionary.
        var serializer = new DataContractJsonSerializer(
            typeof(Dictionary<string, string>),
            new DataContractJsonSerializerSettings { UseSimpleDictionaryFormat = true });
        foreach (string language in Languages)
        {
            using Stream stream = typeof(Loc).Assembly.GetManifestResourceStream(
                "BiomeGenerator.Localization." + language + ".json");
            if (stream == null)
                throw new InvalidOperationException("Missing localization catalog: " + language);
            loaded[language] = (Dictionary<string, string>)serializer.ReadObject(stream);
        }
        return loaded;
    }

    internal static Dictionary<string, string> Catalog(string language) => Catalogs[language];

    internal static string Text(string key)
    {
        if (!Catalogs[Language].TryGetValue(key, out string value))
            return Catalogs["English"].TryGetValue(key, out value) ? value : key;
        return value;
    }

    internal static string BiomeName(object biome)
    {
        // A biome Mountain gives the key bg_biome_Mountain. It is translated only if English
        // defines that key; otherwise the biome's invariant string is returned.
        string key = "bg_biome_" + (biome != null ? biome.ToString() : null);
        return Catalogs["English"].ContainsKey(key)
            ? Text(key) : Convert.ToString(biome, CultureInfo.InvariantCulture);
    }

    internal static string Format(string key, params object[] args)
    {
        for (int i = 0; i < args.Length; i++)
        {
            // The args array is rewritten in place. Booleans become the localized true/false
            // words, and values of the nested Heightmap.Biome type, whose runtime name is
            // "Heightmap+Biome", become biome names.
            if (args[i] is bool value)
                args[i] = Text(value ? "bg_value_true" : "bg_value_false");
            else if (args[i] != null && args[i].GetType().FullName == "Heightmap+Biome")
                args[i] = BiomeName(args[i]);
        }
        return string.Format(CultureInfo.InvariantCulture, Text(key), args);
    }
}
