// Stand-in for DunGen, the dungeon generator the game builds its facility with. From its seed it lays
// out a floor of tiles, each with an AI node, and an entrance; asynchronously it places as many tiles a
// frame as its frame budget allows.
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace DunGen
{
    public enum GenerationStatus
    {
        NotStarted,
        MainPath,
        Complete,
        Failed,
    }

    public delegate void GenerationStatusDelegate(DungeonGenerator generator, GenerationStatus status);

    public class Tile : MonoBehaviour { }

    public class Dungeon : MonoBehaviour
    {
        internal readonly List<Tile> tiles = new List<Tile>();

        public System.Collections.ObjectModel.ReadOnlyCollection<Tile> AllTiles => tiles.AsReadOnly();
    }

    public class DungeonGenerator
    {
        // The time placing one tile takes out of a frame's budget.
        private const float MillisecondsPerTile = 2f;
        // Where the facility lies, far below the moon's surface.
        public static readonly Vector3 FloorOrigin = new Vector3(0f, -200f, 0f);
        private const float TileSize = 12f;

        internal RuntimeDungeon host;
        private Coroutine running;

        public int Seed;
        public bool GenerateAsynchronously = true;
        public float MaxAsyncFrameMilliseconds = 10f;

        public Dungeon CurrentDungeon { get; private set; }

        public GenerationStatus Status { get; private set; }

        public bool IsGenerating { get; private set; }

        public event GenerationStatusDelegate OnGenerationStatusChanged;

        public bool Generate()
        {
            Clear(true);
            IsGenerating = true;
            SetStatus(GenerationStatus.MainPath);
            IEnumerator build = Build();
            if (GenerateAsynchronously)
            {
                running = host.StartCoroutine(build);
            }
            else
            {
                while (build.MoveNext()) { }
            }
            return true;
        }

        public void Clear(bool stopCoroutines)
        {
            if (stopCoroutines && running != null)
            {
                host.StopCoroutine(running);
                running = null;
            }
            if (CurrentDungeon != null)
            {
                Object.DestroyImmediate(CurrentDungeon.gameObject);
                CurrentDungeon = null;
            }
            IsGenerating = false;
            Status = GenerationStatus.NotStarted;
        }

        /// <summary>
        /// In this stub the layout comes only from the seed: 20 to 30 bare tiles placed by a random
        /// walk, with no rooms or doorways. DunGen itself builds the dungeon from a dungeon flow's
        /// tile prefabs.
        /// </summary>
        private IEnumerator Build()
        {
            var random = new System.Random(Seed);
            CurrentDungeon = new GameObject("Dungeon").AddComponent<Dungeon>();
            CurrentDungeon.transform.position = FloorOrigin;
            int count = random.Next(20, 31);
            int perFrame = Mathf.Max(1, Mathf.FloorToInt(MaxAsyncFrameMilliseconds / MillisecondsPerTile));
            var taken = new HashSet<(int, int)> { (0, 0) };
            var cell = (x: 0, z: 0);
            for (int i = 0; i < count; i++)
            {
                if (i > 0)
                {
                    // A random walk from the last tile keeps the floor connected.
                    do
                    {
                        int step = random.Next(4);
                        cell = (cell.x + (step == 0 ? 1 : step == 1 ? -1 : 0), cell.z + (step == 2 ? 1 : step == 3 ? -1 : 0));
                    } while (taken.Contains(cell) && random.Next(8) != 0);
                    taken.Add(cell);
                }
                var tile = new GameObject($"Tile {i}").AddComponent<Tile>();
                tile.transform.SetParent(CurrentDungeon.transform, false);
                tile.transform.localPosition = new Vector3(cell.x * TileSize, 0f, cell.z * TileSize);
                CurrentDungeon.tiles.Add(tile);
                if (i == 0)
                {
                    // The first tile holds the main entrance's inside door.
                    var door = new GameObject("EntranceTeleportA").AddComponent<EntranceTeleport>();
                    door.transform.SetParent(tile.transform, false);
                    door.entrancePoint = door.transform;
                }
                var node = new GameObject("AINode") { tag = "AINode" };
                node.transform.SetParent(tile.transform, false);
                node.transform.localPosition = new Vector3((float)random.NextDouble() * 4f - 2f, 0f, (float)random.NextDouble() * 4f - 2f);
                if (GenerateAsynchronously && (i + 1) % perFrame == 0)
                {
                    yield return null;
                }
            }
            IsGenerating = false;
            running = null;
            SetStatus(GenerationStatus.Complete);
        }

        private void SetStatus(GenerationStatus status)
        {
            Status = status;
            OnGenerationStatusChanged?.Invoke(this, status);
        }
    }

    public class RuntimeDungeon : MonoBehaviour
    {
        private DungeonGenerator generator;

        public DungeonGenerator Generator
        {
            get
            {
                if (generator == null)
                {
                    generator = new DungeonGenerator { host = this };
                }
                return generator;
            }
        }

        public void Generate() => Generator.Generate();
    }
}
