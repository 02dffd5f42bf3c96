/*
 * Keeps the best-ranked actors of one pass in a fixed-capacity sorted list. Begin resets it with
 * the player and floor positions, each Offer inserts one actor, and Count and the indexer then
 * read the result. Actors that KillFloor marks as below the floor rank first, then nearer ones on
 * the XZ plane, then lower Id.
 */
namespace MegabonkLevels;

public readonly record struct ActorPosition(uint Id, float X, float Y, float Z);

public sealed class NearbyEnemySelector
{
    private readonly ActorPosition[] _actors;
    private readonly float[] _distanceSquared;
    private readonly bool[] _belowFloor;
    private float _playerX, _playerZ, _floorY;

    public NearbyEnemySelector(int capacity)
    {
        _actors = new ActorPosition[capacity];
        _distanceSquared = new float[capacity];
        _belowFloor = new bool[capacity];
    }

    public int Count { get; private set; }

    public ActorPosition this[int index] => _actors[index];

    public void Begin(float playerX, float playerZ, float floorY)
    {
        _playerX = playerX;
        _playerZ = playerZ;
        _floorY = floorY;
        Count = 0;
    }

    public void Offer(in ActorPosition actor)
    {
        var dx = actor.X - _playerX; var dz = actor.Z - _playerZ;
        // Height is left out, so an offset of 3 in X and 4 in Z gives 25.
        var distance = dx * dx + dz * dz;
        var below = KillFloor.ShouldKill(actor.Y, _floorY);
        var index = Count;
        while (index > 0 && Ranks(actor.Id, below, distance, index - 1)) index--;
        // When the list is full, an actor that ranks after every member is dropped.
        if (index >= _actors.Length) return;
        // Shift up to the capacity minus one slots: the farthest member is discarded.
        for (var i = (Count < _actors.Length ? Count : _actors.Length - 1); i > index; i--)
        {
            _actors[i] = _actors[i - 1]; _distanceSquared[i] = _distanceSquared[i - 1]; _belowFloor[i] = _belowFloor[i - 1];
        }
        _actors[index] = actor; _distanceSquared[index] = distance; _belowFloor[index] = below;
        if (Count < _actors.Length) Count++;
    }

    private bool Ranks(uint id, bool below, float distance, int index) =>
        below != _belowFloor[index] ? below :
        distance != _distanceSquared[index] ? distance < _distanceSquared[index] :
        id < _actors[index].Id;
}
