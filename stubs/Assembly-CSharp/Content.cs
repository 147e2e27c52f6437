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

public class TimeOfDay : MonoBehaviour
{
    public float currentDayTime;
}

public class TerminalNode : ScriptableObject { }

public class TerminalKeyword : ScriptableObject { }

public class SelectableLevel : ScriptableObject
{
    public string PlanetName;
    public int levelID;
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
