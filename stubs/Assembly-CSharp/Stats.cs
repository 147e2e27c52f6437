// Stand-in for the game's round statistics and the ship's radar screen.
using System.Collections.Generic;
using UnityEngine;

public class EndOfGameStats
{
    public PlayerStats[] allPlayerStats = new PlayerStats[0];
}

public class PlayerStats
{
    public List<string> playerNotes = new List<string>();
}

// The radar's targets: each a transform with the name shown for it.
public class TransformAndName
{
    public Transform transform;
    public string name;
    public bool isNonPlayer;

    public TransformAndName(Transform newTransform, string newName, bool nonPlayer = false)
    {
        transform = newTransform;
        name = newName;
        isNonPlayer = nonPlayer;
    }
}

public class ManualCameraRenderer : MonoBehaviour
{
    public List<TransformAndName> radarTargets = new List<TransformAndName>();
}
