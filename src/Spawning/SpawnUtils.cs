/*
 * Builds the wave dictionaries that describe boss, bot and zombie spawns, plus the random helpers
 * they rely on. BuildBotWaves and BuildZombie split a raid's time window into evenly stepped spawn
 * times. They keep emitting waves, each one bot plus an optional group, until the requested total
 * is used up. Bot wave difficulty comes from GetDifficulty and zombie types from
 * GetRandomZombieType. All randomness comes from the shared Random instance.
 */
namespace Moar.Server.Spawning;

/// <summary>
/// Spawn helpers: difficulty rolls, list shuffling, and boss, bot and zombie wave builders.
/// </summary>
public static class SpawnUtils
{
    /// <summary>
    /// Adds a roll in [0, 1) to diff and buckets the sum, so diff shifts the odds. With diff 0.5
    /// the sum lies in [0.5, 1.5), giving easy below 0.55, normal below 1.4, hard above, and never
    /// impossible.
    /// </summary>
    public static string GetDifficulty(double diff)
    {
        var num = Random.Shared.NextDouble() + diff;

        return num switch
        {
            < 0.55 => "easy",
            < 1.4 => "normal",
            < 1.85 => "hard",
            _ => "impossible",
        };
    }

    public static string GetRandomDifficulty(double num = 1.5)
    {
        // Scales a roll to [0, num) and rounds to one decimal, so the default 1.5 yields 0.0 to
        // 1.5 in steps of 0.1; GetDifficulty then adds a second roll on top.
        var randomNumber = Math.Round(Random.Shared.NextDouble() * num * 10) / 10.0;
        return GetDifficulty(randomNumber);
    }

    /// <summary>
    /// Rounding (Length - 1) times a roll gives the first and last entries half the weight of inner
    /// ones; with three types the odds are 25, 50 and 25 percent.
    /// </summary>
    public static string GetRandomZombieType() =>
        MoarConstants.ZombieTypesCaps[(int)Math.Round((MoarConstants.ZombieTypesCaps.Length - 1) * Random.Shared.NextDouble())];

    /// <summary>
    /// Fisher-Yates shuffle done in place on the same list, which is returned. Next gets the count
    /// before the decrement, so an item may swap with itself, and lists of zero or one item are
    /// untouched.
    /// </summary>
    public static List<T> Shuffle<T>(List<T> list)
    {
        var currentIndex = list.Count;

        while (currentIndex > 1)
        {
            var randomIndex = Random.Shared.Next(currentIndex--);

            (list[currentIndex], list[randomIndex]) = (list[randomIndex], list[currentIndex]);
        }

        return list;
    }

    /// <summary>
    /// Swaps only every shuffleStep-th index of the first half with a random index from the second
    /// half, leaving most of the order intact. With 10 items and step 3, only index 2 qualifies,
    /// and it swaps with one of indexes 5 to 9.
    /// </summary>
    public static List<T> LooselyShuffle<T>(List<T> arr, int shuffleStep = 3)
    {
        var arrLength = arr.Count;

        for (var i = shuffleStep - 1; i < arrLength / 2; i += shuffleStep)
        {
            var randomIndex = (arrLength / 2) + Random.Shared.Next(arrLength - (arrLength / 2));
            (arr[i], arr[randomIndex]) = (arr[randomIndex], arr[i]);
        }

        return arr;
    }

    public static T GetRandomInArray<T>(List<T> arr) => arr[Random.Shared.Next(arr.Count)];

    public static string GetBotSide(string spawnType) => spawnType switch
    {
        "pmcBEAR" => "Bear",
        "pmcUSEC" => "Usec",
        _ => "Savage",
    };

    /// <summary>
    /// BuildBossBasedWave(bossChance, bossEscortAmount, bossEscortType, bossName, bossZone, raidTime?)
    /// </summary>
    public static Dictionary<string, object?> BuildBossBasedWave(
        int bossChance,
        string bossEscortAmount,
        string bossEscortType,
        string bossName,
        string bossZone,
        int? raidTime = null)
    {
        // Difficulty is always normal, IgnoreMaxBots is on and ForceSpawn is off. Time is a
        // rounded roll in [0, raidTime × 5], so raidTime 40 gives 0 to 200, and a null raidTime
        // gives -1.
        return new Dictionary<string, object?>
        {
            ["BossChance"] = bossChance,
            ["BossDifficult"] = "normal",
            ["BossEscortAmount"] = bossEscortAmount,
            ["BossEscortDifficult"] = "normal",
            ["BossEscortType"] = bossEscortType,
            ["BossName"] = bossName,
            ["BossPlayer"] = false,
            ["BossZone"] = bossZone,
            ["Delay"] = 0,
            ["ForceSpawn"] = false,
            ["IgnoreMaxBots"] = true,
            ["RandomTimeSpawn"] = false,
            ["Time"] = raidTime != null ? (int)Math.Round(Random.Shared.NextDouble() * (raidTime.Value * 5)) : -1,
            ["Supports"] = null,
            ["TriggerId"] = "",
            ["TriggerName"] = "",
            ["SpawnMode"] = new List<string> { "regular", "pve" },
        };
    }

    /// <summary>
    /// Emits waves in time order until botTotal bots are consumed. Each wave is one bot of botType
    /// with an escort count, placed in a boss zone chosen by how far the placement has progressed.
    /// </summary>
    public static List<Dictionary<string, object?>> BuildBotWaves(
        int botTotal,
        int escapeTimeLimit,
        int maxGroup,
        double groupChance,
        List<string> bossZones,
        double difficulty,
        string botType,
        bool forceSpawn,
        double botDistribution,
        int spawnDelay = 0)
    {
        if (botTotal <= 0)
        {
            return new List<Dictionary<string, object?>>();
        }

        // A botDistribution above 1 pushes the first spawn later, and one below 1 squeezes all
        // spawns into an earlier part of the raid. Exactly 1 starts at spawnDelay and uses the
        // rest of the raid.
        var isDelayDistribution = botDistribution > 1.0;
        var isAcceleratedSpawn = botDistribution < 1.0;
        // Zones are handed out in order as bots are placed: 3 zones for 12 bots gives 0.25, so the
        // zone index advances after every 4 bots.
        var bossZonePercent = bossZones.Count > 0 ? bossZones.Count / (double)botTotal : 0.0;
        var isMarksman = botType == "marksman";

        var waveSpawn = new List<Dictionary<string, object?>>();
        var botsLeft = botTotal;
        // With escapeTimeLimit 2400, distribution 1.2 starts at 480 and leaves a 1920 window.
        // Distribution 0.5 starts at spawnDelay with a 1200 window that spawnDelay does not
        // shorten.
        var spawnTime = isDelayDistribution
            ? (int)Math.Round((botDistribution - 1.0) * escapeTimeLimit)
            : spawnDelay;

        escapeTimeLimit = isAcceleratedSpawn
            ? (int)Math.Round(escapeTimeLimit * botDistribution)
            : escapeTimeLimit - spawnTime;

        var randomSpawnTime = botTotal > 0
            ? (int)Math.Round(escapeTimeLimit / (double)botTotal)
            : 1;

        if (maxGroup < 1)
        {
            maxGroup = 1;
        }

        var pveModeProfiles = new HashSet<string> { "pmcBEAR", "pmcUSEC" };
        var isPveOnly = pveModeProfiles.Contains(botType);

        while (botTotal > 0)
        {
            var groupSize = (groupChance > Random.Shared.NextDouble()
                ? (int)Math.Round(maxGroup * Random.Shared.NextDouble())
                : 0);

            // A group that would need more bots than remain is dropped to zero, so non-marksman
            // waves never add up to more than botTotal.
            if (groupSize < 0 || (groupSize > 0 && groupSize + 1 > botsLeft))
            {
                groupSize = 0;
            }

            // Marksman waves still carry the rolled escort count, but the timing and the bot tally
            // below treat each one as a single bot.
            var maxPossibleGroupSize = isMarksman ? 1 : groupSize + 1;

            var botsPlacedSoFar = botTotal - botsLeft;
            var chosenBossZone = (int)Math.Floor(bossZonePercent * botsPlacedSoFar);

            var chosenDifficulty = GetDifficulty(difficulty);

            waveSpawn.Add(new Dictionary<string, object?>
            {
                ["BossChance"] = 100,
                ["BossDifficult"] = chosenDifficulty,
                ["BossEscortAmount"] = groupSize.ToString(),
                ["BossEscortDifficult"] = chosenDifficulty,
                ["BossEscortType"] = botType,
                ["BossName"] = botType,
                ["BossPlayer"] = false,
                ["BossZone"] = (chosenBossZone >= 0 && chosenBossZone < bossZones.Count) ? bossZones[chosenBossZone] : "",
                ["ForceSpawn"] = forceSpawn,
                ["IgnoreMaxBots"] = forceSpawn,
                ["RandomTimeSpawn"] = false,
                ["Time"] = spawnTime,
                ["Supports"] = null,
                ["TriggerId"] = "",
                ["TriggerName"] = "",
                ["SpawnMode"] = isPveOnly
                    ? new List<string> { "pve" }
                    : new List<string> { "regular", "pve" },
            });

            // The next wave waits one step per bot just placed; with a step of 192, a pair moves
            // spawnTime on by 384.
            spawnTime += maxPossibleGroupSize * randomSpawnTime;
            botsLeft -= 1 + (isMarksman ? 0 : groupSize);

            if (botsLeft <= 0)
            {
                break;
            }
        }

        return waveSpawn;
    }

    /// <summary>
    /// Uses the same time-window logic as BuildBotWaves but has no spawnDelay. Each wave is one
    /// random zombie type, and its extra members go in Supports as single-count escorts of their
    /// own random types.
    /// </summary>
    public static List<Dictionary<string, object?>> BuildZombie(int botTotal, int escapeTimeLimit, double botDistribution, int bossChance = 100)
    {
        if (botTotal <= 0)
        {
            return new List<Dictionary<string, object?>>();
        }

        var isDelayDistribution = botDistribution > 1.0;
        var isAcceleratedSpawn = botDistribution < 1.0;

        var spawnTime = isDelayDistribution
            ? (int)Math.Round((botDistribution - 1.0) * escapeTimeLimit)
            : 0;

        escapeTimeLimit = isAcceleratedSpawn
            ? (int)Math.Round(escapeTimeLimit * botDistribution)
            : escapeTimeLimit - spawnTime;

        var randomSpawnTime = botTotal > 0
            ? (int)Math.Round(escapeTimeLimit / (double)botTotal)
            : 1;

        var waveSpawn = new List<Dictionary<string, object?>>();
        var botsLeft = botTotal;

        while (botTotal > 0)
        {
            const double groupChance = 0.2;

            // A fixed 20% chance gives a group of round(4 × roll), 0 to 4 extra zombies. The size
            // is not capped by botsLeft, so the last wave can bring more zombies than remained.
            var groupSize = (groupChance > Random.Shared.NextDouble()
                ? (int)Math.Round(4 * Random.Shared.NextDouble())
                : 0);

            if (groupSize < 0)
            {
                groupSize = 0;
            }

            var maxPossibleGroupSize = groupSize + 1;
            // Spawn a random single zombie
            var zombieType = GetRandomZombieType();

            var escorts = new List<Dictionary<string, object?>>();
            for (var i = 0; i < groupSize; i++)
            {
                escorts.Add(new Dictionary<string, object?>
                {
                    ["BossEscortType"] = GetRandomZombieType(),
                    ["BossEscortDifficult"] = new List<string> { "normal" },
                    ["BossEscortAmount"] = "1",
                });
            }

            // BossEscortAmount stays 0 because escorts are listed in Supports, which is null when
            // the group is empty.
            waveSpawn.Add(new Dictionary<string, object?>
            {
                ["BossChance"] = bossChance,
                ["BossDifficult"] = "normal",
                ["BossEscortAmount"] = "0",
                ["BossEscortDifficult"] = "normal",
                ["BossEscortType"] = zombieType,
                ["BossName"] = zombieType,
                ["BossPlayer"] = false,
                ["BossZone"] = "",
                ["Delay"] = 0,
                ["IgnoreMaxBots"] = false,
                ["RandomTimeSpawn"] = false,
                ["Time"] = spawnTime,
                ["Supports"] = escorts.Count > 0 ? escorts : null,
                ["TriggerId"] = "",
                ["TriggerName"] = "",
                ["SpawnMode"] = new List<string> { "regular", "pve" },
            });

            spawnTime += maxPossibleGroupSize * randomSpawnTime;
            botsLeft -= 1 + groupSize;

            if (botsLeft <= 0)
            {
                break;
            }
        }

        return waveSpawn;
    }

    /// <summary>
    /// Scales base part health by num, with min equal to max; num 1.2 gives head 42, chest and
    /// stomach 120, arms 84 and legs 96.
    /// </summary>
    public static Dictionary<string, Dictionary<string, int>> GetHealthBodyPartsByPercentage(double num) =>
        new()
        {
            ["Head"] = new Dictionary<string, int> { ["min"] = (int)Math.Round(35 * num), ["max"] = (int)Math.Round(35 * num) },
            ["Chest"] = new Dictionary<string, int> { ["min"] = (int)Math.Round(100 * num), ["max"] = (int)Math.Round(100 * num) },
            ["Stomach"] = new Dictionary<string, int> { ["min"] = (int)Math.Round(100 * num), ["max"] = (int)Math.Round(100 * num) },
            ["LeftArm"] = new Dictionary<string, int> { ["min"] = (int)Math.Round(70 * num), ["max"] = (int)Math.Round(70 * num) },
            ["RightArm"] = new Dictionary<string, int> { ["min"] = (int)Math.Round(70 * num), ["max"] = (int)Math.Round(70 * num) },
            ["LeftLeg"] = new Dictionary<string, int> { ["min"] = (int)Math.Round(80 * num), ["max"] = (int)Math.Round(80 * num) },
            ["RightLeg"] = new Dictionary<string, int> { ["min"] = (int)Math.Round(80 * num), ["max"] = (int)Math.Round(80 * num) },
        };
}
