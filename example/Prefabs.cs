// The prefab's part. The bundles here are blank placeholders, so the host fills in each prefab, as it is
// loaded, with the child objects and components that the parts' code looks up in the real art.
using System.Collections.Generic;
using System.Linq;
using Omshaq;
using Shaqible;
using Zenvatro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Rendering.HighDefinition;

/// <summary>
/// Register hooks a builder onto each asset name. Each builder grows the loaded asset's prefab in
/// code out of named empty children (Child, Bone), numbered blank clips (Clip, Clips) and pale blue
/// HDRP/Lit materials (Glowing), then sets them on the fields of the part's components.
/// </summary>
internal static class Prefabs
{
    /// <summary>
    /// Property ids for two HDRP colour slots. Glowing writes its colour into whichever id it is
    /// given, so Emission gives an emissive tint and Unlit an unlit one, on the same HDRP/Lit
    /// shader either way.
    /// </summary>
    private static readonly int Emission = Shader.PropertyToID("_EmissiveColor");
    private static readonly int Unlit = Shader.PropertyToID("_UnlitColor");

    public static void Register()
    {
        // Each handler casts the asset to the type its name is expected to hold, so an asset of
        // another type under one of these names throws InvalidCastException in the cast. Both
        // syringe items share one builder, and only Zenvatro is handed the bundle, so it can load
        // those two items for itself.
        AssetBundle.OnLoad("LastWordsSpirit", (asset, bundle) => Spirit((GameObject)asset));
        AssetBundle.OnLoad("Omshaq", (asset, bundle) => OmshaqEnemy((EnemyType)asset));
        AssetBundle.OnLoad("Zenvatro", (asset, bundle) => ZenvatroEnemy((EnemyType)asset, bundle));
        AssetBundle.OnLoad("RetaSyringe", (asset, bundle) => Syringe((Item)asset));
        AssetBundle.OnLoad("GhkSyringe", (asset, bundle) => Syringe((Item)asset));
        AssetBundle.OnLoad("Shaqible", (asset, bundle) => ShaqibleScrap((Item)asset));
    }

    // Omshaq: the enemy with its rig, voices, blood and the nuke he bursts into.
    private static void OmshaqEnemy(EnemyType type)
    {
        // Enemy makes the networked root and sets the type's name and prefab on it. The voice and
        // SFX sources sit on separate children of that root.
        var ai = Enemy<OmshaqAI>(type, "Omshaq");
        GameObject root = ai.gameObject;
        ai.creatureVoice = Child(root, "CreatureVoice").AddComponent<AudioSource>();
        ai.creatureSFX = Child(root, "CreatureSFX").AddComponent<AudioSource>();

        GameObject model = Child(root, "OmshaqModel");
        ai.creatureAnimator = model.AddComponent<Animator>();
        model.AddComponent<OmshaqAnimationEvents>().mainScript = ai;
        // Bone places each child by (up, forward, side) from its parent, so positions add up along
        // the chain. Hips sits 1.1 above the model, Spine02 at 1.6 and Chest at 2.0, and the hand,
        // face and eye points hang off Chest at that height plus their own offsets.
        Transform hips = Bone(model.transform, "Hips", 1.1f);
        Transform spine = Bone(hips, "Spine02", 0.5f);
        Transform chest = Bone(spine, "Chest", 0.4f);
        ai.holdPoint = Bone(chest, "HoldPoint", 0f, 0.6f);
        ai.facePoint = Bone(chest, "Face", 0.6f, 0.3f);
        ai.leftHand = Bone(chest, "LeftHand", 0.1f, 0.5f, -0.3f);
        ai.rightHand = Bone(chest, "RightHand", 0.1f, 0.5f, 0.3f);
        ai.eye = Bone(chest, "Eye", 0.7f, 0.2f);
        // The order of this list is the skinned mesh's bone index order and must match LegsMesh's
        // weights. Hips is 0, LeftUpLeg, LeftLeg, LeftFoot and LeftToeBase are 1 to 4, and the
        // Right chain is 5 to 8.
        var bones = new List<Transform> { hips };
        foreach (string side in new[] { "Left", "Right" })
        {
            // The upper legs sit 0.25 to either side of the hips and 0.1 below them. Each joint
            // below is 0.5 and then 0.45 lower, and the toe is 0.15 forward of the foot.
            Transform upLeg = Bone(hips, side + "UpLeg", -0.1f, 0f, side == "Left" ? -0.25f : 0.25f);
            Transform leg = Bone(upLeg, side + "Leg", -0.5f);
            Transform foot = Bone(leg, side + "Foot", -0.45f);
            bones.AddRange(new[] { upLeg, leg, foot, Bone(foot, side + "ToeBase", 0f, 0.15f) });
        }
        var body = Child(model, "Body").AddComponent<SkinnedMeshRenderer>();
        body.bones = bones.ToArray();
        body.sharedMesh = LegsMesh();
        // The body's single material glows through the emissive colour; remainsMaterial below is a
        // second, separate instance.
        body.sharedMaterials = new[] { Glowing(Emission) };
        ai.skinnedMeshRenderers = new[] { body };
        ai.mouthRenderers = new Renderer[] { Child(model, "Teeth").AddComponent<MeshRenderer>() };
        ai.bloodBurst = Child(model, "BloodBurst").AddComponent<ParticleSystem>();
        ai.bloodDrip = Child(model, "BloodDrip").AddComponent<ParticleSystem>();

        // Clips numbers from 1, so these are Stomp1 and Stomp2, Chew1 to Chew3, and LastWords1 to
        // LastWords3.
        ai.stompClips = Clips("Stomp", 2);
        ai.chewClips = Clips("Chew", 3);
        ai.deathLineClips = Clips("LastWords", 3);
        ai.landClip = Clip("Land");
        ai.slamClip = Clip("Slam");
        ai.crunchClip = Clip("Crunch");
        ai.jumpGruntClip = Clip("JumpGrunt");
        ai.growlClip = Clip("Growl");
        ai.whooshClip = Clip("Whoosh");
        ai.farRumbleClip = Clip("FarRumble");
        ai.idleWalkingClip = Clip("IdleWalking");
        ai.giggleClip = Clip("Giggle");
        ai.caughtClip = Clip("Caught");
        ai.psshClip = Clip("Pssh");
        ai.biteClip = Clip("Bite");
        ai.splatterClip = Clip("Splatter");
        ai.gulpClip = Clip("Gulp");
        ai.deathThudClip = Clip("DeathThud");
        ai.deathSwellClip = Clip("DeathSwell");
        ai.remainsMaterial = Glowing(Emission);
        // A fresh nuke prefab is built each time the Omshaq type loads, and it is kept on the AI.
        ai.nukePrefab = OmshaqNukePrefab();
    }

    // Zenvatro: a head on a tongue rig, with three syringes strung through it and the burst they fly out of.
    private static void ZenvatroEnemy(EnemyType type, AssetBundle bundle)
    {
        var ai = Enemy<ZenvatroAI>(type, "Zenvatro");
        GameObject root = ai.gameObject;
        ai.creatureSFX = Child(root, "CreatureSFX").AddComponent<AudioSource>();
        Child(root, "ScanNode").AddComponent<ScanNodeProperties>().headerText = "Zenvatro";

        GameObject model = Child(root, "ZenvatroModel");
        ai.modelRoot = model.transform;
        ai.creatureAnimator = model.AddComponent<Animator>();
        ai.face = Child(model, "Head").AddComponent<SkinnedMeshRenderer>();
        // The face mesh is a new empty mesh that carries only a blend shape named Grin, at index
        // 0.
        ai.face.sharedMesh = new Mesh();
        ai.face.sharedMesh.AddBlendShapeFrame("Grin", 100f, null, null, null);
        // Slot 0 takes an unnamed glowing material and slot 1 the one named Zenvatro_Skin; both
        // glow with the same emissive colour.
        Material skin = Glowing(Emission);
        skin.name = "Zenvatro_Skin";
        ai.face.sharedMaterials = new[] { Glowing(Emission), skin };
        ai.facePoint = Bone(model.transform, "FacePoint", 0f, 1.2f);
        // eye and facePoint are the same transform, so the AI's sight comes from the point 1.2
        // forward of the model root.
        ai.eye = ai.facePoint;
        foreach (string syringe in new[] { "Syringe_RETA_L", "Syringe_GHKCu_Top", "Syringe_RETA_R" })
        {
            GameObject part = Child(model, syringe);
            part.AddComponent<MeshRenderer>();
            // The syringe meshes have no vertices, only set bounds. Centred 0.15 forward with a
            // length of 0.3, they run from the part's origin to 0.3 forward and are 0.05 thick.
            part.AddComponent<MeshFilter>().sharedMesh = new Mesh { bounds = new Bounds(new Vector3(0f, 0f, 0.15f), new Vector3(0.05f, 0.05f, 0.3f)) };
        }

        GameObject tongue = Child(model, "Tongue");
        Transform bone = tongue.transform;
        // Each segment is the child of the one before and 0.15 forward of it. Tongue_01 to
        // Tongue_08 (the :00 format pads to two digits) therefore form one chain whose tip is 1.2
        // forward of Tongue.
        for (int i = 1; i <= 8; i++)
        {
            bone = Bone(bone, $"Tongue_{i:00}", 0f, 0.15f);
        }
        // TongueOver hangs directly off Tongue, outside the segment chain, at 0.1 up and 0.6
        // forward.
        Bone(tongue.transform, "TongueOver", 0.1f, 0.6f);
        // The bones are made before TongueRig is added, so they already exist as children when it
        // is added.
        ai.tongue = tongue.AddComponent<TongueRig>();

        GameObject voice = Child(model, "Voice");
        ai.voice = voice.AddComponent<ZenvatroVoice>();
        // One clip is made per member of ZenvatroVoice.Line and named after it. Enum.GetNames
        // lists members in the order of their values, so clip i lines up with the i-th value.
        ai.voice.clips = System.Enum.GetNames(typeof(ZenvatroVoice.Line)).Select(Clip).ToArray();
        ai.voice.near = Child(voice, "Near").AddComponent<AudioSource>();
        ai.voice.far = Child(voice, "Far").AddComponent<AudioSource>();
        // The jaw is a bone of the model, not a child of the Voice object.
        ai.voice.jaw = Bone(model.transform, "Jaw", -0.2f, 0.8f);

        ai.biteClip = Clip("Bite");
        ai.tongueWrapClip = Clip("TongueWrap");
        ai.deathThudChin = Clip("DeathThudChin");
        ai.deathThudSide = Clip("DeathThudSide");
        ai.burstRumble = Clip("BurstRumble");
        ai.burstTemplate = ZenvatroBurstPrefab();
        // The two syringe items are loaded by name from the same bundle the Zenvatro type came
        // from.
        ai.retaSyringe = bundle.LoadAsset<Item>("RetaSyringe");
        ai.ghkSyringe = bundle.LoadAsset<Item>("GhkSyringe");
    }

    private static GameObject ZenvatroBurstPrefab()
    {
        GameObject template = AssetBundle.NewPrefab("ZenvatroBurst");
        // The template is inactive, so the components added to it below do not run Awake here.
        // Every copy made from it starts inactive until it is switched on.
        template.SetActive(false);
        var burst = template.AddComponent<ZenvatroBurst>();
        burst.flash = Child(template, "Flash").AddComponent<Light>();
        burst.sound = template.AddComponent<AudioSource>();
        burst.sound.clip = Clip("Burst");
        burst.splat = Child(template, "Splat");
        burst.splat.AddComponent<DecalProjector>();
        // The splat object is also set inactive on its own, apart from the template.
        burst.splat.SetActive(false);
        // There are two impact sources, with FleshSlap1 and FleshSlap2 as the clips for them.
        burst.impactVoices = new[] { Child(template, "Slap1").AddComponent<AudioSource>(), Child(template, "Slap2").AddComponent<AudioSource>() };
        burst.fleshSlaps = Clips("FleshSlap", 2);
        GameObject spit = Child(template, "Spit");
        spit.AddComponent<ParticleSystem>();
        // The spit particles' impact handler gets a reference back to the burst.
        spit.AddComponent<ZenvatroFleshImpacts>().burst = burst;
        return template;
    }

    // A syringe dropped by Zenvatro: the item's prefab with its clinks.
    private static void Syringe(Item item)
    {
        // The item takes its display name from the asset's name, so RetaSyringe and GhkSyringe
        // stay distinct. The spawn prefab and the scan header use that name too.
        item.itemName = item.name;
        item.isScrap = true;
        item.verticalOffset = 0.05f;
        // A 90 degree turn about z lays the syringe on its side when it rests.
        item.restingRotation = new Vector3(0f, 0f, 90f);
        item.spawnPrefab = AssetBundle.NewPrefab(item.name);
        item.spawnPrefab.AddComponent<NetworkObject>();
        item.spawnPrefab.AddComponent<AudioSource>();
        var syringe = item.spawnPrefab.AddComponent<SyringeItem>();
        syringe.itemProperties = item;
        // These clips are HardClink1 to HardClink3 and SoftClink1 to SoftClink2.
        syringe.hardClinks = Clips("HardClink", 3);
        syringe.softClinks = Clips("SoftClink", 2);
        Child(item.spawnPrefab, "ScanNode").AddComponent<ScanNodeProperties>().headerText = item.name;
    }

    // The Shaqible: the item's prefab with the item's behaviour.
    private static void ShaqibleScrap(Item item)
    {
        // Unlike the syringes, the name here is fixed, whatever the asset is called.
        item.itemName = "Shaqible";
        item.isScrap = true;
        item.spawnPrefab = AssetBundle.NewPrefab("Shaqible");
        item.spawnPrefab.AddComponent<NetworkObject>();
        item.spawnPrefab.AddComponent<AudioSource>();
        item.spawnPrefab.AddComponent<ShaqibleItem>().itemProperties = item;
        Child(item.spawnPrefab, "ScanNode").AddComponent<ScanNodeProperties>().headerText = "Shaqible";
    }

    private static GameObject OmshaqNukePrefab()
    {
        GameObject nuke = AssetBundle.NewPrefab("OmshaqNuke");
        GameObject flash = Child(nuke, "Flash");
        flash.AddComponent<Light>();
        // This HDRP intensity of 100000 compares with 40 for the spirit's glow.
        flash.AddComponent<HDAdditionalLightData>().intensity = 100000f;
        string[] parts = { "Core", "Fireball", "Shockwave", "Mist", "SmokeColumn", "SmokeCap" };
        for (int i = 0; i < parts.Length; i++)
        {
            // The first three parts (Core, Fireball, Shockwave) get the emissive colour, and Mist,
            // SmokeColumn and SmokeCap get the unlit one.
            Child(nuke, parts[i]).AddComponent<MeshRenderer>().sharedMaterial = Glowing(i < 3 ? Emission : Unlit);
        }
        // These four sources are given no clip.
        foreach (string source in new[] { "Boom", "Burst", "Rain", "LegSplat" })
        {
            Child(nuke, source).AddComponent<AudioSource>();
        }
        GameObject slaps = Child(nuke, "Slaps");
        // Each slap gets its own child, Slap1 to Slap3, named after its clip, with that clip set
        // on its source.
        foreach (AudioClip slap in Clips("Slap", 3))
        {
            Child(slaps, slap.name).AddComponent<AudioSource>().clip = slap;
        }
        // Everything under Gore starts inactive except the Gore object itself.
        GameObject gore = Child(nuke, "Gore");
        Child(gore, "BloodSplat").AddComponent<DecalProjector>().gameObject.SetActive(false);
        for (int i = 1; i <= 3; i++)
        {
            Child(gore, "Chunk" + i).AddComponent<Rigidbody>().gameObject.SetActive(false);
            var stump = Child(gore, "Stump" + i).AddComponent<MeshFilter>();
            // The mesh has three vertices and no triangles; RecalculateBounds then gives bounds
            // from (0,0,0) to (1,0,1).
            stump.sharedMesh = new Mesh { vertices = new[] { Vector3.zero, Vector3.right, Vector3.forward } };
            stump.sharedMesh.RecalculateBounds();
            stump.gameObject.SetActive(false);
        }
        Child(nuke, "Meat").AddComponent<ParticleSystem>();
        return nuke;
    }

    // Two legs of three stacked quads each, weighted to their side's leg bones (bone 1 + 4 * side).
    private static Mesh LegsMesh()
    {
        var vertices = new List<Vector3>();
        var weights = new List<BoneWeight>();
        var triangles = new List<int>();
        for (int side = 0; side < 2; side++)
        {
            float x = side == 0 ? -0.25f : 0.25f;
            // Each side has four rows, 0.3 apart from y 0 to 0.9, with two vertices in each row
            // 0.1 either side of the leg's x. Each side therefore adds 8 vertices, and side 1
            // starts at index 8.
            for (int row = 0; row <= 3; row++)
            {
                vertices.Add(new Vector3(x - 0.1f, row * 0.3f, 0f));
                vertices.Add(new Vector3(x + 0.1f, row * 0.3f, 0f));
                // (3 - row) / 2 is integer division: rows 0 and 1 give 1, and rows 2 and 3 give 0.
                // On the left, the lower two rows go to bone 2 (LeftLeg) and the upper two to bone
                // 1 (LeftUpLeg); on the right they go to bones 6 and 5. Only boneIndex0 is set.
                weights.Add(new BoneWeight { boneIndex0 = 1 + 4 * side + (3 - row) / 2 });
                weights.Add(new BoneWeight { boneIndex0 = 1 + 4 * side + (3 - row) / 2 });
            }
            int first = side * 8;
            for (int row = 0; row < 3; row++)
            {
                int a = first + row * 2;
                // Each row makes one quad with the row above it. For row 0 on the left, that is
                // triangles (0, 2, 1) and (1, 2, 3).
                triangles.AddRange(new[] { a, a + 2, a + 1, a + 1, a + 2, a + 3 });
            }
        }
        // Every normal faces +z.
        var mesh = new Mesh { vertices = vertices.ToArray(), normals = vertices.Select(v => Vector3.forward).ToArray(), boneWeights = weights.ToArray() };
        mesh.SetTriangles(triangles, 0);
        // The blend shapes GrinWide and EyesWide get indices 0 and 1.
        mesh.AddBlendShapeFrame("GrinWide", 100f, null, null, null);
        mesh.AddBlendShapeFrame("EyesWide", 100f, null, null, null);
        mesh.RecalculateBounds();
        return mesh;
    }

    /// <summary>
    /// The arguments come in the order up, forward, side, but the position is (side, up, forward):
    /// x is side, y is up and z is forward, in the parent's space.
    /// </summary>
    private static Transform Bone(Transform parent, string name, float up, float forward = 0f, float side = 0f)
    {
        Transform bone = Child(parent.gameObject, name).transform;
        bone.localPosition = new Vector3(side, up, forward);
        return bone;
    }

    private static AudioClip Clip(string name) => new AudioClip { name = name };

    /// <summary>
    /// Names run from 1 to count, so Clips("Chew", 3) gives Chew1, Chew2 and Chew3. A count of 0
    /// gives an empty array.
    /// </summary>
    private static AudioClip[] Clips(string name, int count) => Enumerable.Range(1, count).Select(i => Clip(name + i)).ToArray();

    // LastWords' glow: a light, a soul of sprites, and a thread down to the body.
    private static void Spirit(GameObject spirit)
    {
        // Wisp and Halo sit under Soul, and Thread sits directly under the spirit. Each of the
        // three gets a sprite renderer with its own glowing material.
        GameObject glow = Child(spirit, "Glow");
        glow.AddComponent<Light>();
        glow.AddComponent<HDAdditionalLightData>().intensity = 40f;
        GameObject soul = Child(spirit, "Soul");
        Glowing(Child(soul, "Wisp"));
        Glowing(Child(soul, "Halo"));
        Glowing(Child(spirit, "Thread"));
    }

    // An enemy's networked root, standing still until its AI moves it.
    private static T Enemy<T>(EnemyType type, string name) where T : EnemyAI
    {
        // The type is pointed at this root as its prefab before any component is added.
        type.enemyName = name;
        GameObject root = AssetBundle.NewPrefab(name);
        type.enemyPrefab = root;
        root.AddComponent<NetworkObject>();
        var ai = root.AddComponent<T>();
        ai.enemyType = type;
        ai.agent = root.AddComponent<NavMeshAgent>();
        ai.agent.speed = 0f;
        return ai;
    }

    private static GameObject Child(GameObject parent, string name)
    {
        var child = new GameObject(name);
        // worldPositionStays false keeps the child's local position at zero, so it starts at its
        // parent's origin.
        child.transform.SetParent(parent.transform, false);
        return child;
    }

    /// <summary>
    /// Each sprite gets its own material from the emission-coloured Glowing.
    /// </summary>
    private static void Glowing(GameObject sprite) => sprite.AddComponent<SpriteRenderer>().sharedMaterial = Glowing(Emission);

    private static Material Glowing(int property)
    {
        // Each call makes a new material, so no two renderers here share one. The colour (0.6,
        // 0.8, 1) is set on whichever property is passed.
        var material = new Material(Shader.Find("HDRP/Lit"));
        material.SetColor(property, new Color(0.6f, 0.8f, 1f));
        return material;
    }
}
