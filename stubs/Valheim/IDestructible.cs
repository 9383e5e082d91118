// Stand-in for the game's IDestructible interface: anything that can take a hit.
public interface IDestructible
{
    void Damage(HitData hit);
}
