/*
 * Declares the mod's BepInEx settings and binds them in Init. Each of the four monsters gets the
 * same group of entries through MonsterConfig.Bind. Its own extras (urchin spines, leapling packs
 * and leaps, snail trail, sporecap burst) are bound beside that group under the same section name.
 * Every field stays null until Init has run, so nothing may read them earlier; Plugin.Load calls
 * Init right after logging starts. For then gives callers the group that belongs to a monster
 * definition.
 */
using BepInEx.Configuration;
using SpellBrigadeMonsters.Core;
using UnityEngine;

namespace SpellBrigadeMonsters;

/// <summary>
/// The mod's settings, one section per monster.
/// </summary>
internal static class ModConfig
{
    /// <summary>
    /// Per-monster groups of shared entries, filled by Init; the null! only silences nullable
    /// warnings, and the real value is null until then.
    /// </summary>
    public static MonsterConfig Shellsnail = null!;
    public static MonsterConfig Leapling = null!;
    public static MonsterConfig Urchin = null!;
    public static MonsterConfig Sporecap = null!;

    /// <summary>
    /// Bound under the Urchin and Leapling sections, next to those monsters' shared keys; their key
    /// names differ from the ones MonsterConfig.Bind uses.
    /// </summary>
    public static ConfigEntry<int> UrchinShards = null!;
    public static ConfigEntry<float> UrchinSplitAfter = null!;
    public static ConfigEntry<int> LeaplingPackSize = null!;

    /// <summary>
    /// Bound last in Init, in a section of its own, and off by default.
    /// </summary>
    public static ConfigEntry<bool> DebugHotkey = null!;

    /// <summary>
    /// Shellsnail trail settings, kept in the Shellsnail section beside its shared group.
    /// </summary>
    public static ConfigEntry<bool> TrailEnabled = null!;
    public static ConfigEntry<float> TrailSeconds = null!;
    public static ConfigEntry<float> TrailDamageMultiplier = null!;
    public static ConfigEntry<float> TrailSize = null!;

    /// <summary>
    /// Leapling leap tuning followed by the Sporecap burst; each description says whether only the
    /// host's value matters.
    /// </summary>
    public static ConfigEntry<bool> LeapEnabled = null!;
    public static ConfigEntry<float> LeapCooldown = null!;
    public static ConfigEntry<float> LeapMinDistance = null!;
    public static ConfigEntry<float> LeapMaxDistance = null!;
    public static ConfigEntry<bool> BurstEnabled = null!;
    public static ConfigEntry<float> BurstTriggerRange = null!;
    public static ConfigEntry<float> BurstDamageMultiplier = null!;

    /// <summary>
    /// Binds every entry. A value already in the config file takes precedence over the default
    /// given here, and BepInEx keeps entries with an AcceptableValueRange within that range.
    /// </summary>
    public static void Init(ConfigFile cfg)
    {
        // The donor name only feeds the description texts. Only the Shellsnail passes a scale; the
        // others keep the default of 1.
        Shellsnail = MonsterConfig.Bind(cfg, "Shellsnail", donor: "Snipjaw", share: 0.03f, fromWave: 4, hp: 3f, dmg: 1.5f, speed: 0.6f, xp: 2.5f, scale: 0.75f);
        Leapling = MonsterConfig.Bind(cfg, "Leapling", donor: "Crabling", share: 0.02f, fromWave: 2, hp: 0.6f, dmg: 1f, speed: 1f, xp: 1f);
        Urchin = MonsterConfig.Bind(cfg, "Urchin", donor: "Spitter", share: 0.025f, fromWave: 3, hp: 1.2f, dmg: 1f, speed: 1f, xp: 1.5f);
        Sporecap = MonsterConfig.Bind(cfg, "Sporecap", donor: "Stinkbug", share: 0.03f, fromWave: 2, hp: 0.5f, dmg: 1f, speed: 0.5f, xp: 0.5f);

        UrchinShards = cfg.Bind("Urchin", "ClusterShards", 6,
            new ConfigDescription("The Spine Urchin's cluster spike splits into this many small spines, in a ring. Every co-op player should use the same value.", new AcceptableValueRange<int>(3, 12)));
        UrchinSplitAfter = cfg.Bind("Urchin", "SplitAfterSeconds", 0.55f,
            new ConfigDescription("How long the big spine flies before it splits. Every co-op player should use the same value.", new AcceptableValueRange<float>(0.2f, 2f)));
        LeaplingPackSize = cfg.Bind("Leapling", "PackSize", 5,
            new ConfigDescription("Leaplings arrive in packs: when the wave picks one, this many spawn together. Host only.", new AcceptableValueRange<int>(1, 12)));

        TrailEnabled = cfg.Bind("Shellsnail", "Trail", true, "The Shellsnail leaves a damaging trail behind it (the game's own jellyfish trail). Every co-op player should use the same settings.");
        TrailSeconds = cfg.Bind("Shellsnail", "TrailSeconds", 3f, new ConfigDescription("How long each bit of the trail stays on the ground.", new AcceptableValueRange<float>(0.5f, 15f)));
        TrailDamageMultiplier = cfg.Bind("Shellsnail", "TrailDamageMultiplier", 1f, new ConfigDescription("Trail damage per tick as a multiple of the jellyfish trail's (the game then scales it for difficulty as usual).", new AcceptableValueRange<float>(0f, 10f)));
        TrailSize = cfg.Bind("Shellsnail", "TrailSize", 0.6f, new ConfigDescription("Size of the trail bits (and their damage area) as a multiple of the jellyfish trail's.", new AcceptableValueRange<float>(0.2f, 3f)));

        LeapEnabled = cfg.Bind("Leapling", "Leap", true, "Now and then a Leapling charges up (blinks red, swells and trembles), then leaps in one high arc (over other mobs, up to 7 m) to land just short of a player. Host only.");
        LeapCooldown = cfg.Bind("Leapling", "LeapCooldown", 6f, new ConfigDescription("Average seconds between one Leapling's leaps (each waits 75-125 % of this).", new AcceptableValueRange<float>(1f, 60f)));
        LeapMinDistance = cfg.Bind("Leapling", "LeapMinDistance", 3.5f, new ConfigDescription("Only leaps at a player at least this far away (m).", new AcceptableValueRange<float>(0f, 30f)));
        LeapMaxDistance = cfg.Bind("Leapling", "LeapMaxDistance", 10f, new ConfigDescription("... and at most this far away (m).", new AcceptableValueRange<float>(1f, 40f)));

        BurstEnabled = cfg.Bind("Sporecap", "Burst", true, "A Sporecap that gets close to a player swells and flashes for a moment, then bursts (the exploding tick's blast) and leaves its spore cloud. Killed before that, it only leaves the cloud. Every co-op player should use the same settings.");
        BurstTriggerRange = cfg.Bind("Sporecap", "BurstTriggerRange", 2.2f, new ConfigDescription("Starts its wind-up when a player is this close (m). Host only.", new AcceptableValueRange<float>(0.5f, 8f)));
        BurstDamageMultiplier = cfg.Bind("Sporecap", "BurstDamageMultiplier", 1f, new ConfigDescription("Blast damage on players as a multiple of the exploding tick's.", new AcceptableValueRange<float>(0f, 10f)));

        DebugHotkey = cfg.Bind("Debug", "Hotkey", false, "For testing: Ctrl+Shift+M spawns one of each monster (a Leapling pack) a few metres from you (host only).");
    }

    /// <summary>
    /// Compares definitions by reference against three of them; anything else, Leapling included,
    /// gets the Leapling group, so a definition without its own branch here shares the Leapling
    /// settings.
    /// </summary>
    public static MonsterConfig For(MonsterDef def)
    {
        if (def == Monsters.Shellsnail) return Shellsnail;
        if (def == Monsters.Urchin) return Urchin;
        if (def == Monsters.Sporecap) return Sporecap;
        return Leapling;
    }
}

/// <summary>
/// One monster's eight shared entries, all in that monster's config section; the same key names
/// repeat in every section and differ only by section.
/// </summary>
internal sealed class MonsterConfig
{
    public ConfigEntry<bool> Enabled = null!;
    public ConfigEntry<float> SpawnShare = null!;
    public ConfigEntry<int> FromWave = null!;
    public ConfigEntry<float> HealthMultiplier = null!;
    public ConfigEntry<float> DamageMultiplier = null!;
    public ConfigEntry<float> SpeedMultiplier = null!;
    public ConfigEntry<float> ExperienceMultiplier = null!;
    public ConfigEntry<float> VisualScale = null!;

    /// <summary>
    /// Builds a group for one section, using the section name in the texts and the donor as the
    /// base each multiplier refers to. For example, section "Urchin" with share 0.025 creates key
    /// SpawnShare in section Urchin with default 0.025 and range 0 to 0.5, about one pick in forty.
    /// </summary>
    public static MonsterConfig Bind(ConfigFile cfg, string section, string donor,
        float share, int fromWave, float hp, float dmg, float speed, float xp, float scale = 1f)
    {
        // Every entry is bound during construction, so a returned group is complete.
        return new MonsterConfig
        {
            Enabled = cfg.Bind(section, "Enabled", true, $"Add the {section} to the waves. Every co-op player needs the mod either way."),
            SpawnShare = cfg.Bind(section, "SpawnShare", share,
                new ConfigDescription("Share of the wave's random enemy picks (0.05 = one pick in twenty). Host only.", new AcceptableValueRange<float>(0f, 0.5f))),
            FromWave = cfg.Bind(section, "FromWave", fromWave,
                new ConfigDescription("First wave (1-20) it can appear in. Host only.", new AcceptableValueRange<int>(1, 20))),
            HealthMultiplier = cfg.Bind(section, "HealthMultiplier", hp,
                new ConfigDescription($"Max health as a multiple of the {donor}'s (the game then scales it for difficulty, world and wave as usual).", new AcceptableValueRange<float>(0.05f, 20f))),
            DamageMultiplier = cfg.Bind(section, "DamageMultiplier", dmg,
                new ConfigDescription($"Contact damage as a multiple of the {donor}'s.", new AcceptableValueRange<float>(0f, 10f))),
            SpeedMultiplier = cfg.Bind(section, "SpeedMultiplier", speed,
                new ConfigDescription($"Move speed as a multiple of the {donor}'s.", new AcceptableValueRange<float>(0.1f, 4f))),
            ExperienceMultiplier = cfg.Bind(section, "ExperienceMultiplier", xp,
                new ConfigDescription($"Experience dropped as a multiple of the {donor}'s (at least one orb).", new AcceptableValueRange<float>(0f, 20f))),
            VisualScale = cfg.Bind(section, "VisualScale", scale,
                new ConfigDescription("Size of the model and its hitbox. Restart the game after changing; every co-op player should use the same value.", new AcceptableValueRange<float>(0.3f, 3f))),
        };
    }
}
