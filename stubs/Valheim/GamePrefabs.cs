// Stand-in for the game's prefabs, made in code as templates under one inactive root: the player (a humanoid
// rig with a skinned body), a hostile creature, a training dummy, a cart, an armour stand, items, crafting
// stations and the unarmed hit sound. Also spawns the local player with the client's camera and HUD.
using System.Collections.Generic;
using UnityEngine;

public static class GamePrefabs
{
    private static readonly string[] Materials =
    {
        "DeerHide", "LeatherScraps", "Resin", "Bronze", "TrollHide", "Chitin", "SerpentScale", "FineWood", "Iron",
        "ElderBark", "Guck", "Silver", "WolfPelt", "WolfFang", "BlackMetal", "LoxPelt", "Needle", "Carapace",
        "Mandible", "Eitr", "Flametal", "AskHide", "MorgenHeart", "Gold", "Frostwood", "FrostCore", "BoneFragments",
        "Thistle", "LinenThread"
    };

    public static List<GameObject> Create()
    {
        Transform root = NewRoot();
        var prefabs = new List<GameObject>();
        GameObject hitSound = Prefab(root, "sfx_unarmed_hit", "Default");
        prefabs.Add(hitSound);
        ItemDrop unarmed = Weapon(root, "PlayerUnarmed", ItemDrop.ItemData.ItemType.OneHandedWeapon, 5f, "unarmed_attack", 2, hitSound);
        ItemDrop bite = Weapon(root, "Greydwarf_attack", ItemDrop.ItemData.ItemType.OneHandedWeapon, 10f, "attack", 0, null);
        bite.m_itemData.m_shared.m_damages.m_blunt = 0f;
        bite.m_itemData.m_shared.m_damages.m_slash = 10f;
        bite.m_itemData.m_shared.m_skillType = Skills.SkillType.Swords;
        bite.m_itemData.m_shared.m_attack.m_attackRange = 2f;
        ItemDrop claw = Weapon(root, "FistFenrirClaw", ItemDrop.ItemData.ItemType.TwoHandedWeapon, 30f, "unarmed_attack", 2, hitSound);
        claw.m_itemData.m_shared.m_useDurability = true;
        claw.m_itemData.m_shared.m_maxDurability = 200f;
        claw.m_itemData.m_shared.m_secondaryAttack.m_attackAnimation = "unarmed_kick";
        claw.m_itemData.m_shared.m_secondaryAttack.m_attackStamina = 20f;
        claw.m_itemData.m_shared.m_secondaryAttack.m_damageMultiplier = 2f;
        Transform model = Child(claw.transform, "attach", Vector3.zero);
        Child(model, "claw_left", Vector3.right * -0.1f).gameObject.AddComponent<MeshRenderer>();
        Child(model, "claw_right", Vector3.right * 0.1f).gameObject.AddComponent<MeshRenderer>();
        prefabs.Add(unarmed.gameObject);
        prefabs.Add(bite.gameObject);
        prefabs.Add(claw.gameObject);
        prefabs.Add(Armor(root, "HelmetTrollLeather", ItemDrop.ItemData.ItemType.Helmet, 6f));
        prefabs.Add(Armor(root, "ArmorTrollLeatherChest", ItemDrop.ItemData.ItemType.Chest, 6f));
        prefabs.Add(Armor(root, "ArmorTrollLeatherLegs", ItemDrop.ItemData.ItemType.Legs, 6f));
        foreach (string name in Materials) prefabs.Add(Item(root, name, ItemDrop.ItemData.ItemType.Material).gameObject);
        prefabs.Add(PlayerPrefab(root, unarmed));
        prefabs.Add(Creature(root, bite.gameObject));
        prefabs.Add(Dummy(root));
        prefabs.Add(Cart(root));
        prefabs.Add(Stand(root));
        prefabs.Add(Station(root, "piece_workbench"));
        prefabs.Add(Station(root, "forge"));
        prefabs.Add(Station(root, "blackforge"));
        return prefabs;
    }

    // A player model on its own template root, for the start menu's character preview.
    public static GameObject CreatePlayerModel()
    {
        Transform root = NewRoot();
        return PlayerPrefab(root, Weapon(root, "PlayerUnarmed", ItemDrop.ItemData.ItemType.OneHandedWeapon, 5f, "unarmed_attack", 2, null));
    }

    // The local player, with the client's camera, message HUD and inventory window made if missing.
    public static Player SpawnPlayer(Vector3 position)
    {
        if (!GameCamera.instance) new GameObject("GameCamera").AddComponent<GameCamera>();
        if (!MessageHud.instance) new GameObject("MessageHud").AddComponent<MessageHud>();
        if (!InventoryGui.instance) new GameObject("InventoryGui").AddComponent<InventoryGui>();
        GameObject go = Object.Instantiate(ZNetScene.instance.GetPrefab("Player"), position, Quaternion.identity);
        Player player = go.GetComponent<Player>();
        Player.m_localPlayer = player;
        return player;
    }

    private static Transform NewRoot()
    {
        var root = new GameObject("_GamePrefabs");
        root.SetActive(false);
        return root.transform;
    }

    private static GameObject Prefab(Transform root, string name, string layer)
    {
        var go = new GameObject(name);
        go.layer = LayerMask.NameToLayer(layer);
        go.transform.SetParent(root, false);
        return go;
    }

    private static Transform Child(Transform parent, string name, Vector3 localPosition)
    {
        Transform child = new GameObject(name).transform;
        child.SetParent(parent, false);
        child.localPosition = localPosition;
        return child;
    }

    private static ItemDrop Item(Transform root, string name, ItemDrop.ItemData.ItemType type)
    {
        GameObject go = Prefab(root, name, "item");
        ItemDrop drop = go.AddComponent<ItemDrop>();
        drop.m_itemData.m_shared.m_name = "$item_" + name.ToLowerInvariant();
        drop.m_itemData.m_shared.m_description = "$item_" + name.ToLowerInvariant() + "_description";
        drop.m_itemData.m_shared.m_itemType = type;
        drop.m_itemData.m_dropPrefab = go;
        return drop;
    }

    private static ItemDrop Weapon(Transform root, string name, ItemDrop.ItemData.ItemType type, float blunt, string animation, int chain, GameObject hitSound)
    {
        ItemDrop drop = Item(root, name, type);
        ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
        shared.m_skillType = Skills.SkillType.Unarmed;
        shared.m_damages.m_blunt = blunt;
        shared.m_attack.m_attackAnimation = animation;
        shared.m_attack.m_attackChainLevels = chain;
        if (hitSound) shared.m_hitEffect.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = hitSound } };
        return drop;
    }

    private static GameObject Armor(Transform root, string name, ItemDrop.ItemData.ItemType type, float armor)
    {
        ItemDrop drop = Item(root, name, type);
        drop.m_itemData.m_shared.m_armor = armor;
        drop.m_itemData.m_shared.m_useDurability = true;
        Child(drop.transform, "attach", Vector3.zero).gameObject.AddComponent<SkinnedMeshRenderer>();
        return drop.gameObject;
    }

    // A networked body on the "character" layer: ZNetView first, so the character's Awake finds its ZDO.
    private static GameObject Body(Transform root, string name, float height)
    {
        GameObject go = Prefab(root, name, "character");
        go.AddComponent<ZNetView>();
        go.AddComponent<Rigidbody>();
        CapsuleCollider collider = go.AddComponent<CapsuleCollider>();
        collider.center = Vector3.up * (height / 2f);
        collider.height = height;
        collider.radius = 0.4f;
        go.AddComponent<ZSyncAnimation>();
        return go;
    }

    private static GameObject PlayerPrefab(Transform root, ItemDrop unarmed)
    {
        GameObject go = Body(root, "Player", 1.8f);
        go.AddComponent<VisEquipment>();
        Animator animator = Rig(go.transform, "player_maleAvatar");
        animator.runtimeAnimatorController = PlayerController();
        animator.gameObject.AddComponent<CharacterAnimEvent>();
        Player player = go.AddComponent<Player>();
        player.m_faction = Character.Faction.Players;
        player.m_eye = Child(go.transform, "EyePos", new Vector3(0f, 1.7f, 0.1f));
        player.m_unarmedWeapon = unarmed;
        return go;
    }

    private static GameObject Creature(Transform root, GameObject weapon)
    {
        GameObject go = Body(root, "Greydwarf", 1.6f);
        Transform visual = Child(go.transform, "Visual", Vector3.zero);
        visual.gameObject.AddComponent<Animator>();
        visual.gameObject.AddComponent<CharacterAnimEvent>();
        Humanoid creature = go.AddComponent<Humanoid>();
        creature.m_health = 60f;
        creature.m_eye = Child(go.transform, "EyePos", new Vector3(0f, 1.4f, 0.1f));
        creature.m_defaultItems = new[] { weapon };
        go.AddComponent<MonsterAI>();
        return go;
    }

    private static GameObject Dummy(Transform root)
    {
        GameObject go = Body(root, "TrainingDummy", 1.8f);
        Character dummy = go.AddComponent<Character>();
        dummy.m_faction = Character.Faction.TrainingDummy;
        dummy.m_health = 100000f;
        dummy.m_staggerDamageFactor = 0f;
        return go;
    }

    private static GameObject Cart(Transform root)
    {
        GameObject go = Prefab(root, "Cart", "piece");
        go.AddComponent<ZNetView>();
        go.AddComponent<Rigidbody>();
        go.AddComponent<BoxCollider>().size = new Vector3(1.5f, 1f, 2f);
        go.AddComponent<Vagon>();
        return go;
    }

    private static GameObject Stand(Transform root)
    {
        GameObject go = Prefab(root, "ArmorStand", "piece");
        go.AddComponent<ZNetView>();
        go.AddComponent<BoxCollider>().size = new Vector3(1f, 2f, 1f);
        Transform pose = Child(go.transform, "pose", Vector3.zero);
        Rig(pose, "ArmorStandAvatar");
        ArmorStand stand = go.AddComponent<ArmorStand>();
        stand.m_visEquipment = pose.gameObject.AddComponent<VisEquipment>();
        stand.m_slots.Add(Slot(VisEquipment.VisSlot.Helmet, ItemDrop.ItemData.ItemType.Helmet));
        stand.m_slots.Add(Slot(VisEquipment.VisSlot.Chest, ItemDrop.ItemData.ItemType.Chest));
        stand.m_slots.Add(Slot(VisEquipment.VisSlot.Legs, ItemDrop.ItemData.ItemType.Legs));
        stand.m_slots.Add(Slot(VisEquipment.VisSlot.HandRight, ItemDrop.ItemData.ItemType.OneHandedWeapon, ItemDrop.ItemData.ItemType.TwoHandedWeapon));
        stand.m_slots.Add(Slot(VisEquipment.VisSlot.HandLeft, ItemDrop.ItemData.ItemType.Shield));
        return go;
    }

    private static ArmorStand.ArmorStandSlot Slot(VisEquipment.VisSlot visual, params ItemDrop.ItemData.ItemType[] types)
    {
        var slot = new ArmorStand.ArmorStandSlot { m_slot = visual };
        slot.m_supportedTypes.AddRange(types);
        return slot;
    }

    private static GameObject Station(Transform root, string name)
    {
        GameObject go = Prefab(root, name, "piece");
        go.AddComponent<ZNetView>();
        go.AddComponent<BoxCollider>().size = new Vector3(2f, 1f, 1f);
        go.AddComponent<CraftingStation>();
        return go;
    }

    // The attack triggers the player's controller plays, each with its clip.
    private static RuntimeAnimatorController PlayerController()
    {
        var controller = new RuntimeAnimatorController { name = "player_controller" };
        controller.states["unarmed_attack0"] = new AnimationClip { name = "Punchstep 1", length = 0.8f, isHumanMotion = true };
        controller.states["unarmed_attack1"] = new AnimationClip { name = "Punchstep 2", length = 0.8f, isHumanMotion = true };
        controller.states["unarmed_kick"] = new AnimationClip { name = "Kickstep", length = 1.1f, isHumanMotion = true };
        return controller;
    }

    // A humanoid rig facing +z with its feet on the ground: bones from the hips down to the toes and up to the
    // head, a skinned body that weights them (bind poses taken as built) and an avatar naming each bone.
    private static Animator Rig(Transform parent, string avatarName)
    {
        Transform visual = Child(parent, "Visual", Vector3.zero);
        var human = new List<HumanBone>();
        var bones = new List<Transform>();
        Transform Bone(Transform boneParent, string name, HumanBodyBones body, Vector3 position)
        {
            Transform bone = Child(boneParent, name, Vector3.zero);
            bone.position = visual.TransformPoint(position);
            human.Add(new HumanBone { humanName = body.ToString(), boneName = name });
            bones.Add(bone);
            return bone;
        }
        Transform hips = Bone(visual, "Hips", HumanBodyBones.Hips, new Vector3(0f, 1f, 0f));
        Transform spine = Bone(hips, "Spine", HumanBodyBones.Spine, new Vector3(0f, 1.2f, 0f));
        Transform chest = Bone(spine, "Chest", HumanBodyBones.Chest, new Vector3(0f, 1.4f, 0f));
        Transform neck = Bone(chest, "Neck", HumanBodyBones.Neck, new Vector3(0f, 1.55f, 0f));
        Bone(neck, "Head", HumanBodyBones.Head, new Vector3(0f, 1.65f, 0f));
        foreach (bool left in new[] { true, false })
        {
            string side = left ? "Left" : "Right";
            float x = left ? -0.1f : 0.1f;
            Transform upper = Bone(hips, side + "UpLeg", left ? HumanBodyBones.LeftUpperLeg : HumanBodyBones.RightUpperLeg, new Vector3(x, 0.95f, 0f));
            Transform lower = Bone(upper, side + "Leg", left ? HumanBodyBones.LeftLowerLeg : HumanBodyBones.RightLowerLeg, new Vector3(x, 0.52f, 0f));
            Transform foot = Bone(lower, side + "Foot", left ? HumanBodyBones.LeftFoot : HumanBodyBones.RightFoot, new Vector3(x, 0.1f, 0f));
            Bone(foot, side + "ToeBase", left ? HumanBodyBones.LeftToes : HumanBodyBones.RightToes, new Vector3(x, 0.03f, 0.12f));
        }
        SkinnedMeshRenderer body = Child(visual, "body", Vector3.zero).gameObject.AddComponent<SkinnedMeshRenderer>();
        var bindposes = new Matrix4x4[bones.Count];
        var skeleton = new List<SkeletonBone>();
        for (int i = 0; i < bones.Count; i++)
        {
            bindposes[i] = bones[i].worldToLocalMatrix * body.transform.localToWorldMatrix;
            skeleton.Add(new SkeletonBone { name = bones[i].name, position = bones[i].localPosition, rotation = bones[i].localRotation, scale = bones[i].localScale });
        }
        body.bones = bones.ToArray();
        body.rootBone = hips;
        body.sharedMesh = new Mesh { name = "body", bindposes = bindposes, bounds = new Bounds(new Vector3(0f, 0.9f, 0f), new Vector3(0.6f, 1.8f, 0.4f)) };
        Animator animator = visual.gameObject.AddComponent<Animator>();
        Avatar avatar = AvatarBuilder.BuildHumanAvatar(visual.gameObject, new HumanDescription { human = human.ToArray(), skeleton = skeleton.ToArray() });
        avatar.name = avatarName;
        animator.avatar = avatar;
        return animator;
    }
}
