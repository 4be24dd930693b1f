/*
 * Describes the modded monsters, each tied to a vanilla donor type. A prefab name and a 32-bit
 * FNV-1a hash are derived from each monster's Name, so changing a Name changes its hash. Ids also
 * offers a collision-avoiding hash pick. MonsterStats scales donor stats by multipliers and clamps
 * the results.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace SpellBrigadeMonsters.Core;

public sealed class MonsterDef
{
    public string Name { get; init; } = "";
    public int EnemyType { get; init; }
    public int DonorType { get; init; }

    /// <summary>Asset path and GameObject name of the asset root.</summary>
    public string PrefabName => "Enemy_" + Name;

    /// <summary>Naming seed for the prefab hash.</summary>
    public string HashSeed => "com.zalrifen.spellbrigademonsters/" + PrefabName;

    /// <summary>Prefab hash: FNV-1a of HashSeed.</summary>
    public uint PrefabHash => Ids.Fnv1a(HashSeed);
}

public static class Monsters
{
    // Vanilla types: Crabling 0, Snipjaw 3, Spitter 8, Stinkbug 20.
    public const int Crabling = 0, Snipjaw = 3, Spitter = 8, Stinkbug = 20;
    /// <summary>
    /// IsModded treats any type at or above 1000 as modded, and the four defs use 1000 to 1003, so
    /// a def given a type below 1000 would be classed as vanilla.
    /// </summary>
    public const int FirstModdedType = 1000;

    public static bool IsModded(int enemyType) => enemyType >= FirstModdedType;

    public static readonly MonsterDef Shellsnail = new() { Name = "Shellsnail", EnemyType = 1000, DonorType = Snipjaw };
    public static readonly MonsterDef Leapling = new() { Name = "Leapling", EnemyType = 1001, DonorType = Crabling };
    public static readonly MonsterDef Urchin = new() { Name = "Urchin", EnemyType = 1002, DonorType = Spitter };
    public static readonly MonsterDef Sporecap = new() { Name = "Sporecap", EnemyType = 1003, DonorType = Stinkbug };

    public static readonly MonsterDef[] All = { Shellsnail, Leapling, Urchin, Sporecap };
}

public static class Ids
{
    /// <summary>FNV-1a (32-bit) of a string's UTF-8 bytes.</summary>
    public static uint Fnv1a(string s)
    {
        // 2166136261 and 16777619 are the standard 32-bit FNV offset basis and prime; the multiply
        // wraps modulo 2^32 in the default unchecked context.
        uint h = 2166136261;
        foreach (var b in Encoding.UTF8.GetBytes(s))
        {
            h = (h ^ b) * 16777619;
        }
        return h;
    }

    /// <summary>First free hash for a seed, perturbing the naming seed on collision. 0 is never assigned.</summary>
    public static uint PickFreeHash(string seed, ICollection<uint> taken)
    {
        uint h = Fnv1a(seed);
        // If the plain seed hashes to 0 or to a taken value, it tries seed + "#1", then "#2", and
        // so on until a hash is nonzero and free. The result is not added to taken.
        for (int i = 1; h == 0 || taken.Contains(h); i++)
        {
            h = Fnv1a(seed + "#" + i);
        }
        return h;
    }
}

public readonly struct MonsterStats
{
    public float MaxHealth { get; init; }
    public float ContactDamage { get; init; }
    public float Speed { get; init; }
    public float Experience { get; init; }

    public static MonsterStats From(float donorHealth, float donorDamage, float donorSpeed, float donorXp,
        float healthMul, float damageMul, float speedMul, float xpMul)
        => new()
        {
            MaxHealth = Math.Max(1f, donorHealth * healthMul),
            ContactDamage = Math.Max(0f, donorDamage * damageMul),
            Speed = Math.Max(0.1f, donorSpeed * speedMul),
            Experience = Math.Max(1f, MathF.Round(donorXp * xpMul, MidpointRounding.AwayFromZero))
        };
}
