// Stand-in for the game's pause menu.
using UnityEngine;

public class QuickMenuManager : MonoBehaviour
{
    public bool isMenuOpen;
}
