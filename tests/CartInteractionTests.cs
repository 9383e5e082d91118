/*
 * Two xUnit tests each start a full game host, spawn a player and run real frames, then check the
 * player through its public API. The first test walks the player forward for 60 frames at a time
 * and compares each distance with a baseline walk. It measures the cart-pull speed bonus from the
 * boots, how the CartPullPassive.Speed setting changes it, and what happens when a weapon replaces
 * the boots or the cart is detached. The second test uses a workbench to check that crafting puts
 * weapons on the back but leaves the boots in hand. It also checks that a direct HideHandItems
 * call puts the boots away too. Each test disposes its host through using, so its game ends with
 * the test.
 */
using MixKickingFightingStyle;
using UnityEngine;
using Xunit;

namespace Tests;

public class CartInteractionTests
{
    private static TestHost Start()
    {
        var host = new TestHost().Load().StartGame();
        host.SpawnPlayer();
        TestHost.Frames(2);
        return host;
    }

    private static ItemDrop.ItemData Equip(Player player, string prefabName)
    {
        ItemDrop.ItemData item = TestHost.Item(prefabName);
        // The test fails right here if the player refuses the item, not at a later, less clear
        // assertion.
        Assert.True(player.EquipItem(item));
        return item;
    }

    /// <summary>Distance covered in one second of walking forward, with the controls pressed each frame as the game does.</summary>
    private static float WalkOneSecond(Player player)
    {
        Vector3 start = player.transform.position;
        // The loop counts 60 frames as one second and sends SetControls every frame. The baseline
        // and the later walks use the same loop, so only their ratio matters.
        for (int frame = 0; frame < 60; frame++)
        {
            player.SetControls(Vector3.forward, false, false, false, false, false, false, false, false, false, false, false);
            TestHost.Frames(1);
        }
        // Zero input after the loop, so the next measurement does not start with the last move
        // direction still applied.
        player.SetControls(Vector3.zero, false, false, false, false, false, false, false, false, false, false, false);
        Vector3 moved = player.transform.position - start;
        // Height changes are dropped, so only horizontal distance counts.
        moved.y = 0f;
        return moved.magnitude;
    }

    [Fact]
    public void CartBonusFollowsSettingWeaponAndDetach()
    {
        using var host = Start();
        Player player = host.Player;
        ItemDrop.ItemData boots = Equip(player, "MKS_MeadowsBoots");
        float alone = WalkOneSecond(player);
        // The bare walk must cover 4 units in the 60 frames, to three decimals. Every later walk
        // is divided by this number.
        Assert.Equal(4f, alone, 3);

        // The cart is spawned 2 units behind the player, which equals the Vagon stub's hitch
        // distance. The cart therefore starts exactly at its limit and is not pulled on attach.
        var cart = host.Spawn("Cart", player.transform.position - Vector3.forward * 2f).GetComponent<Vagon>();
        Assert.True(player.Interact(cart.gameObject, false, false));
        Assert.True(cart.IsAttached(player));
        // The default bonus is a 1.25 ratio, e.g. 4 units becomes 5. The boots' tooltip must show
        // the same +25% under the Hauler's Stride name.
        Assert.Equal(1.25f, WalkOneSecond(player) / alone, 3);
        Assert.Contains("Hauler's Stride", boots.GetTooltip());
        Assert.Contains("+25%", boots.GetTooltip());

        CartPullPassive.Speed.Value = 2f;
        // Setting the value to 2 doubles the walk, e.g. 4 units becomes 8.
        Assert.Equal(2f, WalkOneSecond(player) / alone, 3);

        Equip(player, "FistFenrirClaw");
        // The claw replaces the boots in the right hand, and the bonus disappears even though the
        // cart stays attached.
        Assert.Equal(1f, WalkOneSecond(player) / alone, 3);

        Equip(player, "MKS_MeadowsBoots");
        // Putting the boots back restores the 2x ratio. The bonus depends on the boots being held,
        // not on anything the earlier equip left behind.
        Assert.Equal(2f, WalkOneSecond(player) / alone, 3);
        cart.Detach();
        Assert.False(cart.IsAttached(player));
        // After detaching, the ratio is back to 1, even with the boots held.
        Assert.Equal(1f, WalkOneSecond(player) / alone, 3);
    }

    [Fact]
    public void CraftingStationKeepsBootsButHidesOtherWeapons()
    {
        using var host = Start();
        Player player = host.Player;
        var visible = player.GetComponentInChildren<VisEquipment>();
        GameObject station = host.Spawn("piece_workbench", player.transform.position + Vector3.forward * 1.5f);

        ItemDrop.ItemData boots = Equip(player, "MKS_MeadowsBoots");
        // Interacting with the workbench opens the inventory GUI and records it as the current
        // station.
        Assert.True(player.Interact(station, false, false));
        Assert.True(InventoryGui.instance.IsVisible());
        Assert.NotNull(player.GetCurrentCraftingStation());
        // The boots stay equipped and shown in the right-hand slot while the station is in use.
        Assert.Same(boots, player.GetRightItem());
        Assert.True(boots.m_equipped);
        Assert.Equal("MKS_MeadowsBoots".GetStableHashCode(), visible.GetItemHash(VisEquipment.VisSlot.HandRight));
        InventoryGui.instance.Hide();

        ItemDrop.ItemData claw = Equip(player, "FistFenrirClaw");
        Assert.True(player.Interact(station, false, false));
        // The claw is unequipped and its hash moves from the right-hand slot (0, empty) to the
        // back-right slot.
        Assert.Null(player.GetRightItem());
        Assert.False(claw.m_equipped);
        Assert.Equal(0, visible.GetItemHash(VisEquipment.VisSlot.HandRight));
        Assert.Equal("FistFenrirClaw".GetStableHashCode(), visible.GetItemHash(VisEquipment.VisSlot.BackRight));
        InventoryGui.instance.Hide();
        // Closing the GUI brings the claw back into the right hand.
        Assert.Same(claw, player.GetRightItem());

        boots = Equip(player, "MKS_MeadowsBoots");
        // A direct HideHandItems puts even the boots away. They stay in hand only when the player
        // uses the station.
        Assert.True(player.HideHandItems());
        Assert.Null(player.GetRightItem());
        Assert.False(boots.m_equipped);
        Assert.Equal(0, visible.GetItemHash(VisEquipment.VisSlot.HandRight));
    }
}
