// Stand-in for Rewired, the game's input system, as far as the plugin reads it: the players'
// action buttons by name and the action map. No controller or keyboard is attached, so every
// button reads released.
namespace Rewired
{
    public static class ReInput
    {
        public static readonly PlayerHelper players = new PlayerHelper();
        public static readonly MappingHelper mapping = new MappingHelper();
    }

    public sealed class PlayerHelper
    {
        private readonly List<Player> _players = new List<Player> { new Player(0, "Player0") };

        public Player GetPlayer(int playerId)
        {
            if (playerId < 0 || playerId >= _players.Count)
                throw new ArgumentOutOfRangeException(nameof(playerId), $"Rewired: no player with id {playerId}.");
            return _players[playerId];
        }
    }

    public sealed class MappingHelper
    {
        internal static readonly string[] Actions = { "Move Horizontal", "Move Vertical", "Jump", "Slide", "Interact", "Pause" };

        // -1 for an action that is not in the map.
        public int GetActionId(string actionName) => Array.IndexOf(Actions, actionName);
    }

    public sealed class Player
    {
        private readonly HashSet<int> _held = new HashSet<int>();

        internal Player(int id, string name)
        {
            this.id = id;
            this.name = name;
        }

        public int id { get; }

        public string name { get; }

        public bool GetButton(string actionName) => _held.Contains(ReInput.mapping.GetActionId(actionName));
    }
}
