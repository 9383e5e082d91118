// Stand-in for the game's Interactable interface: something a player can use (a cart, a crafting station).
public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
}
