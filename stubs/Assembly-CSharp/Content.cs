// Stand-in for the game's content assets: enemy types, items, levels and terminal entries.
using System.Collections.Generic;
using UnityEngine;

public class EnemyType : ScriptableObject
{
    public string enemyName;
    public GameObject enemyPrefab;
    public bool isOutsideEnemy;
    public int MaxCount = 1;
    public int numberSpawned;
}

public class Item : ScriptableObject
{
    public string itemName;
    public GameObject spawnPrefab;
    public bool isScrap;
    public int minValue;
    public int maxValue;
    public AudioClip dropSFX;
    public AudioClip pocketSFX;
    public float verticalOffset;
    public Vector3 restingRotation;
    public float floorYOffset;
    public string[] toolTips = new string[0];
    public Mesh[] meshVariants = new Mesh[0];
    public Material[] materialVariants = new Material[0];
}

public class AllItemsList : ScriptableObject
{
    public List<Item> itemsList = new List<Item>();
}

// A vent an inside enemy crawls out of.
public class EnemyVent : MonoBehaviour
{
    public bool occupied;
    public EnemyType enemyType;
}

// The day's clock and the moon's weather, whose effects are indexed by the weather's value.
public class TimeOfDay : MonoBehaviour
{
    public static TimeOfDay Instance { get; private set; }

    public float currentDayTime;
    public float globalTime;
    public bool currentDayTimeStarted;
    public bool movingGlobalTimeForward;
    public LevelWeatherType currentLevelWeather = LevelWeatherType.None;
    public WeatherEffect[] effects = new WeatherEffect[0];

    private void Awake()
    {
        Instance = this;
    }
}

[System.Serializable]
public class WeatherEffect
{
    public string name;
    public bool effectEnabled;
    public GameObject effectPermanentObject;
}

public enum LevelWeatherType
{
    None = -1,
    DustClouds,
    Rainy,
    Stormy,
    Foggy,
    Flooded,
    Eclipsed,
}

/// <summary>
/// Terminal nodes and keywords carry no fields in this stub, unlike the game's, where a node holds
/// the text the terminal shows and a keyword holds the word typed to reach it.
/// </summary>
public class TerminalNode : ScriptableObject { }

public class TerminalKeyword : ScriptableObject { }

public class SelectableLevel : ScriptableObject
{
    public string PlanetName;
    public int levelID;
    public string sceneName;
    public LevelWeatherType currentWeather = LevelWeatherType.None;
    public bool planetHasTime = true;
    public bool spawnEnemiesAndScrap = true;
    public bool levelIncludesSnowFootprints;
    public int moldSpreadIterations;
    public int moldStartPosition;
    public List<SpawnableEnemyWithRarity> Enemies = new List<SpawnableEnemyWithRarity>();
    public List<SpawnableEnemyWithRarity> OutsideEnemies = new List<SpawnableEnemyWithRarity>();
    public List<SpawnableItemWithRarity> spawnableScrap = new List<SpawnableItemWithRarity>();
}

public class SpawnableEnemyWithRarity
{
    public EnemyType enemyType;
    public int rarity;
}

public class SpawnableItemWithRarity
{
    public Item spawnableItem;
    public int rarity;
}

// The ship's unlockables (suits, furniture, decor), each with its store entry.
public class UnlockablesList
{
    public List<UnlockableItem> unlockables = new List<UnlockableItem>();
}

public class UnlockableItem
{
    public string unlockableName;
    public TerminalNode shopSelectionNode;
}
